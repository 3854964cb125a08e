/*
 * Runs a service request through ClientService and returns the XML it writes back; if the call
 * throws, returns a single-message error XML carrying the escaped exception text instead.
 */
using System;
using Norvano.VW.RT.ClientServiceCommunicator;

namespace Norvano.VW.Plf.Web.Core
{
    public class PlfServiceExecutor
    {
        public string ExecuteService(string MTD, string sRouterKey, string SessionToken)
        {
            string outputXml = string.Empty;
            try
            {
                ClientService oClientSvc = new ClientService();
                oClientSvc.ProcessMTDWTR(MTD, sRouterKey, SessionToken, ref outputXml);
            }
            catch (Exception ex)
            {
                outputXml = "<trpi><mi><msg sr=\"ILRT\" cd=\"0\" sv=\"5\" ds=\"" + System.Security.SecurityElement.Escape(ex.Message) + "\" ca=\"\"/></mi></trpi>";
            }
            return outputXml;
        }
    }
}
