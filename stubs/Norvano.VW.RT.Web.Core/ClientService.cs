// Stand-in for the application server's client service communicator (not the server itself): runs the wizard
// services on in-memory tables seeded from ClientServiceData.xml. Request: <trpi u ou r l><p n v/>…<rs><r …/></rs></trpi>;
// answer: <trpi><rs><r …/></rs></trpi>, or the message form <trpi><mi><msg …/></mi></trpi>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Norvano.VW.RT.ClientServiceCommunicator
{
    public class ClientService
    {
        private static readonly XElement Tables = XDocument.Load(typeof(ClientService).Assembly.GetManifestResourceStream("ClientServiceData.xml")).Root;

        public void ProcessMTDWTR(string mtd, string routerKey, string sessionToken, ref string output)
        {
            XElement service = Tables.Elements("service").FirstOrDefault(s => (string)s.Attribute("name") == routerKey);
            if (string.IsNullOrEmpty(sessionToken) || service == null)
            {
                output = new XElement("trpi", new XElement("mi", new XElement("msg", new XAttribute("sr", "ClientService"), new XAttribute("cd", "1"), new XAttribute("sv", "5"),
                    new XAttribute("ds", string.IsNullOrEmpty(sessionToken) ? "Session token is missing" : "Unknown service " + routerKey), new XAttribute("ca", "")))).ToString();
                return;
            }

            XElement request = XElement.Parse(mtd);
            string user = ((string)request.Attribute("u") ?? string.Empty).ToLower();
            lock (Tables)
            {
                IEnumerable<XElement> rows;
                if (service.Attribute("saves") != null)
                {
                    XElement table = Tables.Elements("service").First(s => (string)s.Attribute("name") == (string)service.Attribute("saves"));
                    table.Elements("r").Where(r => (string)r.Attribute("user") == user).Remove();
                    rows = request.Elements("rs").Elements("r").Select(r => new XElement("r", new XAttribute("user", user), r.Attributes().Where(a => a.Name != "user"))).ToList();
                    table.Add(rows);
                }
                else if (service.Attribute("searches") != null)
                {
                    string text = (string)request.Elements("p").Where(p => (string)p.Attribute("n") == "RVWRTQS_SRCHTEXT").Attributes("v").FirstOrDefault() ?? string.Empty;
                    rows = UserRows(Tables.Elements("service").First(s => (string)s.Attribute("name") == (string)service.Attribute("searches")), user)
                        .Where(r => Holds(r, "actname", text) || Holds(r, "ttip", text));
                }
                else
                    rows = UserRows(service, user);
                output = new XElement("trpi", new XElement("rs", rows)).ToString();
            }
        }

        private static IEnumerable<XElement> UserRows(XElement table, string user)
        {
            return table.Elements("r").Where(r => r.Attribute("user") == null || (string)r.Attribute("user") == user);
        }

        private static bool Holds(XElement row, string column, string text)
        {
            return ((string)row.Attribute(column) ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
