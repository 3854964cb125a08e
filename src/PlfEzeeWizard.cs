/*
 * Turns a wizard call into an XML request for an application service, and turns the service's XML
 * answer into JSON. ExecuteWizardRequest builds a trpi document from the login context and the
 * RVWRTQS_ query values. For the two saving content types it also adds rows to save, then runs the
 * named service with the session token. A msg element in the answer yields a [500,'…'] string;
 * otherwise the returned rows are shaped by contentType into menu groups, a favorites list or a
 * plain array.
 */
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norvano.VW.RT.Web.Core;

namespace Norvano.VW.Plf.Web.Core
{
    public class PlfEzeeWizard
    {
        /// <summary>Runs a wizard service for the login user and returns its rows as JSON for the client.</summary>
        public string ExecuteWizardRequest(ISessionManager oSessionManager, IContext ContextObject, string contentType, string serviceName)
        {
            HttpRequest request = HttpContext.Current.Request;

            // request document: login context, the request's RVWRTQS_* values and the rows to save
            XElement mtd = (XElement)CommonFuncs.AddXRooTElement(new XDocument(), "trpi");
            CommonFuncs.AddXAttribute(mtd, "u", (string)ContextObject.GetContextValue("SCT_LOGINUSER") ?? string.Empty);
            CommonFuncs.AddXAttribute(mtd, "ou", (string)ContextObject.GetContextValue("SCT_LOGINOU") ?? string.Empty);
            CommonFuncs.AddXAttribute(mtd, "r", (string)ContextObject.GetContextValue("SCT_LOGINROLE") ?? string.Empty);
            CommonFuncs.AddXAttribute(mtd, "l", (string)ContextObject.GetContextValue("SCT_LOGINLANGID") ?? string.Empty);
            // The null check skips a nameless query entry, such as a bare ?abc, which AllKeys
            // lists as a null key; each RVWRTQS_ key is sent under its full name.
            foreach (string key in request.QueryString.AllKeys.Where(k => k != null && k.StartsWith("RVWRTQS_")))
            {
                XElement param = CommonFuncs.AddXElement(mtd, "p");
                CommonFuncs.AddXAttribute(param, "n", key);
                CommonFuncs.AddXAttribute(param, "v", request.QueryString[key]);
            }

            XElement saveRows = CommonFuncs.AddXElement(mtd, "rs");
            if (contentType == "save_mapped_favorites")
            {
                // Rewinds first, since an earlier read of the body may have left the stream at its
                // end, and ReadToEnd would then return nothing.
                request.InputStream.Position = 0;
                FavoritesCategory favorites = JsonConvert.DeserializeObject<FavoritesCategory>(new StreamReader(request.InputStream).ReadToEnd());
                // An empty or JSON-null body adds no rows, so the service still gets an empty rs;
                // each entry becomes one r element whose attributes are its serialized JSON
                // property names and values.
                if (favorites != null && favorites.FavoritesMap != null)
                    foreach (FavoritesMap favorite in favorites.FavoritesMap)
                        saveRows.Add(new XElement("r", JObject.FromObject(favorite).Properties().Select(p => new XAttribute(p.Name, p.Value.ToString()))));
            }
            else if (contentType == "setdeflaunch")
            {
                XElement launch = CommonFuncs.AddXElement(saveRows, "r");
                CommonFuncs.AddXAttribute(launch, "cmpname", request.QueryString["RVWRTQS_COMPONENT"] ?? string.Empty);
                CommonFuncs.AddXAttribute(launch, "actname", request.QueryString["RVWRTQS_ACTIVITY"] ?? string.Empty);
                CommonFuncs.AddXAttribute(launch, "stilbo", request.QueryString["RVWRTQS_ILBO"] ?? string.Empty);
            }

            string outputXml = new PlfServiceExecutor().ExecuteService(mtd.ToString(), serviceName, (string)ContextObject.GetContextValue("SCT_SESSIONTOKEN"));
            XElement answer = XElement.Parse(outputXml);
            // Any msg element means the service failed; only its ds text is returned and no rows
            // are read.
            XElement message = CommonFuncs.GetXElement(answer, "msg");
            if (message != null)
                return "[500,'" + CommonFuncs.GetAttributeValue(message, "ds") + "']";

            var rows = answer.Elements("rs").Elements("r").Select(r => new JObject(r.Attributes().Select(a => new JProperty(a.Name.LocalName, a.Value)))).ToList();
            switch (contentType)
            {
                case "menumap":
                case "menusearch":
                case "menutag":
                    // Rows are grouped by actcls, with a missing actcls under the empty key:
                    // actcls A, A, B gives group A with two entries and group B with one, each in
                    // row order.
                    return JsonConvert.SerializeObject(new MenuCategory
                    {
                        menuGroup = rows.Select(r => r.ToObject<MenuMap>()).GroupBy(m => m.actcls ?? string.Empty)
                                        .ToDictionary(g => g.Key, g => new MenuGroup { menuMap = g.ToList() })
                    });

                case "favorites":
                case "fetch_mapped_favorites":
                    return JsonConvert.SerializeObject(new FavoritesCategory { FavoritesMap = rows.Select(r => r.ToObject<FavoritesMap>()).ToList() });

                // save_mapped_favorites, setdeflaunch and any other content type return the plain
                // array of row objects.
                default:
                    return JsonConvert.SerializeObject(rows);
            }
        }
    }
}
