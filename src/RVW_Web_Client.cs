/*
 * Serves web client requests. PlfAactionHandler.ProcessRequest clears its response fields and
 * routes extjs or unnamed clients to ProcessRequestExtJs, which dispatches by operation type to
 * session start-up, preferences, instrumentation or file handling. Session start-up builds a
 * $#$-separated status string from the session manager, a per-user startup file, quick launch
 * configuration, a per-request async ID and forced-activity context values. File requests go to
 * PlfFileProcessor, which finds the screen control and then uploads, deletes or downloads a file,
 * or renders a barcode image as base64 GIF. CommonFuncs supplies the segmentation name, which
 * picks per-segment file paths throughout, and small XML helpers.
 */
using System;
using System.Web;
using System.Reflection;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using Norvano.VW.RT.Web.Core;

namespace Norvano.VW.Plf.Web.Core
{
    /// <summary>
    /// Stateless static helpers. Most XML helpers come in pairs, one for XmlDocument and one for
    /// LINQ to XML.
    /// </summary>
    public class CommonFuncs
    {
        /// <summary>
        /// Builds the session manager type by assembly and type name through reflection and calls
        /// GetDeploymentSegmentationName on it. The result's ToString is returned, and a null
        /// result or any failure gives an empty string, never null.
        /// </summary>
        public static string GetSegmentationName()
        {
            object oSession = null;
            string strSegmentationName = String.Empty;
            try {
                // CreateInstance with assembly and type names returns an ObjectHandle, so Unwrap
                // is needed to reach the object. A new instance is made on every call.
                object om = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                Type _type = om.GetType();
                // Late binding means a renamed or missing method throws here rather than at
                // compile time, which lands in the catch and leaves the empty string.
                oSession = _type.InvokeMember("GetDeploymentSegmentationName", BindingFlags.InvokeMethod, null, om, null);
                if (oSession != null)
                    strSegmentationName = oSession.ToString();
            }
            catch (Exception ex) {

                try {
                    oSession = Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Core.SessionManager").Unwrap();
                }
                catch { }
            }
            return strSegmentationName;
        }

        /// <summary>
        /// Appends to the document itself, so it only works while the document has no root element.
        /// XmlDocument throws if a second element is added at the top.
        /// </summary>
        public static XmlElement AddXElement(XmlDocument xDom, string sElement)
        {
            XmlElement eTop = xDom.CreateElement(sElement);
            xDom.AppendChild(eTop);
            return eTop;
        }

        /// <summary>
        /// Same as the one-argument form, but sets the text after appending. InnerText escapes
        /// markup, so a value like a&lt;b is stored as text.
        /// </summary>
        public static XmlElement AddXElement(XmlDocument xDom, string sElement, string sValue)
        {
            XmlElement eTop = xDom.CreateElement(sElement);
            xDom.AppendChild(eTop);
            eTop.InnerText = sValue;
            return eTop;
        }

        /// <summary>
        /// Adds an empty child to the container and returns it for further building. If the
        /// container is an XDocument that already has a root, Add throws.
        /// </summary>
        public static XElement AddXElement(XContainer xElem, string sElement)
        {
            XElement eTop = new XElement(sElement);
            xElem.Add(eTop);
            return eTop;
        }

        /// <summary>
        /// Setting Value after Add replaces any content with one text node. A null value throws
        /// ArgumentNullException from the Value setter.
        /// </summary>
        public static XElement AddXElement(XContainer xElem, string sElement, string sValue)
        {
            XElement eTop = new XElement(sElement);
            xElem.Add(eTop);
            eTop.Value = sValue;
            return eTop;
        }

        /// <summary>
        /// Returns the new root typed as object, so callers must cast it to XmlElement.
        /// </summary>
        public static object AddXRooTElement(XmlDocument xDom, string sElement)
        {
            XmlElement eTop = xDom.CreateElement(sElement);
            xDom.AppendChild(eTop);
            return eTop;
        }

        /// <summary>
        /// The LINQ to XML counterpart. The object returned is the XElement that was added.
        /// </summary>
        public static object AddXRooTElement(XContainer xDoc, string sElement)
        {
            XElement eRoot = new XElement(sElement);
            xDoc.Add(eRoot);
            return eRoot;
        }

        public static void AddXAttribute(XmlElement xElem, string sAttributeName, string sAttributeValue)
        {
            xElem.SetAttribute(sAttributeName, sAttributeValue);
        }

        /// <summary>
        /// Updates the attribute in place when it exists, so the element never gets a duplicate
        /// name; otherwise it adds a new one. A null value throws in either branch.
        /// </summary>
        public static object AddXAttribute(XElement xElem, string sAttributeName, string sAttributeValue)
        {
            XAttribute xAttribute = xElem.Attribute(sAttributeName);
            if (xAttribute == null)
            {
                xAttribute = new XAttribute(sAttributeName, sAttributeValue);
                xElem.Add(xAttribute);
            }
            else
                xAttribute.Value = sAttributeValue;
            return xAttribute;
        }

        /// <summary>
        /// Returns an empty string rather than null when the attribute is absent, so a missing
        /// attribute and an empty one look the same.
        /// </summary>
        public static string GetAttributeValue(XElement xElem, string sAttributeName)
        {
            string sAttributeValue = string.Empty;
            XAttribute xAttribute = xElem.Attribute(sAttributeName);
            if (xAttribute != null)
            {
                sAttributeValue = xAttribute.Value.ToString();
            }
            return sAttributeValue;
        }

        /// <summary>
        /// Searches all descendants in document order, not only direct children, and returns the
        /// first match or null. The Select is an identity projection.
        /// </summary>
        public static XElement GetXElement(XContainer xDoc, string sElementName)
        {
            XElement xOutElem = xDoc.Descendants(sElementName).Select(eItem => eItem).FirstOrDefault();

            return xOutElem;
        }

        /// <summary>
        /// Always writes to the debug output. It also appends to the fixed-path file, but only when
        /// that file already exists, so creating the file turns file logging on. The return value
        /// is always an empty string.
        /// </summary>
        public static string LogMessage(string sContext, string sMessage)
        {
            DefaultTraceListener output = new DefaultTraceListener();
            string sLogConfgPath = @"c:\temp\debug.cfg";
            output.WriteLine(sContext + " : " + sMessage);
            if (File.Exists(sLogConfgPath))
            {
                try
                {
                    StreamWriter vStreamWriter = new StreamWriter(sLogConfgPath, true);
                    vStreamWriter.WriteLine(sContext + " : " + sMessage);
                    vStreamWriter.Close();
                }
                catch (Exception ex)
                {
                    output.WriteLine("LogMesssage : " + ex.Message);
                }
            }
            return "";
        }
    }

    /// <summary>
    /// Keeps the outcome of one request in three fields that ProcessRequest resets first.
    /// Concurrent calls on one instance would overwrite each other's results.
    /// </summary>
    public class PlfAactionHandler
    {
        private DefaultTraceListener output = new DefaultTraceListener();
        private string _responseType = string.Empty;
        private object _responseData = null;
        private string _attachmentName = string.Empty;

        /// <summary>
        /// In this class the configuration reader is used only to look up the startup path setting.
        /// </summary>
        private com.norvano.vw.config.Cwebconfig WConfig = new com.norvano.vw.config.Cwebconfig();

        public string ResponseType
        {
            get { return _responseType; }
            set { _responseType = value; }
        }

        public string AttachmentName
        {
            get { return _attachmentName; }
            set { _attachmentName = value; }
        }

        public object ResponseData
        {
            get { return _responseData; }
            set { _responseData = value; }
        }

        /// <summary>
        /// Returns false for any client type other than empty or extjs in any case, leaving the
        /// cleared state: null data and the text/plain default type.
        /// </summary>
        public bool ProcessRequest(string clientType, string userInterfaceID, string contentType, string requestType, string operationType, string environmentType, string langId, params object[] reserved)
        {
            Clear();
            if (string.IsNullOrEmpty(clientType) || (string.Compare(clientType, "extjs", true) == 0))
            {
                return ProcessRequestExtJs(userInterfaceID, contentType, requestType, operationType, environmentType, langId, reserved);
            }
            else
                return false;
        }

        public object GetResponseContent()
        {
            return _responseData;
        }

        /// <summary>
        /// Falls back to text/plain when no type was set, as for the session and error strings.
        /// </summary>
        public string GetResponseContentType()
        {
            return string.IsNullOrEmpty(_responseType) ? "text/plain" : _responseType;
        }

        public string GetAttachmentName()
        {
            return _attachmentName;
        }

        public void Clear()
        {
            _responseType = string.Empty;
            _responseData = null;
            _attachmentName = string.Empty;
        }

        /// <summary>
        /// The error string is set first so that any branch leaving _responseData unchanged, such
        /// as a rejected preference request, returns it. The session manager comes from session
        /// state and may be null.
        /// </summary>
        public bool ProcessRequestExtJs(string userInterfaceID, string contentType, string requestType, string operationType, string environmentType, string langId, params object[] reserved)
        {
            _responseData = "[500,'Invalid session or unable to process user request, please re-login and try.']";
            ISessionManager oSessionManager = null;

            if (HttpContext.Current.Session["SessionManager"] != null)
                oSessionManager = (ISessionManager)HttpContext.Current.Session["SessionManager"];

            // A missing operation type is treated as a session request.
            if (String.IsNullOrEmpty(operationType)) operationType = "session";

            switch (operationType)
            {
                case "session":
                    _responseData = SessionAndContextInit(
                        oSessionManager
                        , userInterfaceID
                        , contentType
                        , requestType
                        , operationType
                        , environmentType
                        , langId);
                    return true;

                case "preference":
                    // Preferences are served to authenticated users, or to any existing session
                    // when no content type is given.
                    if (IsAuthenticated(oSessionManager) || (oSessionManager != null && String.IsNullOrEmpty(contentType)))
                    {
                        var preferenceCode = String.Empty;
                        if (HttpContext.Current.Request.QueryString["RVWRTQS_CODE"] != null)
                            preferenceCode = HttpContext.Current.Request.QueryString["RVWRTQS_CODE"];
                        
                        var pHandler = new PlfPreferenceHandler();
                        _responseData = pHandler.GetResponse(oSessionManager, contentType, preferenceCode);
                    }
                    // Returns true even when the check fails, in which case the caller gets the
                    // preset error string.
                    return true;
                case "instrument":
                    // Instrumentation checks no session and answers 200 whatever happened while
                    // logging.
                    PlfInstrument.InstrumentData();
                    _responseData = "200";
                    return true;

                case "file":
                    #region file handling
                    // Unauthenticated file requests return true with the preset error string as
                    // data.
                    if (!IsAuthenticated(oSessionManager))
                        return true;

                    String activityName = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_ACT"] != null)
                        activityName = HttpContext.Current.Request.QueryString["RVWRTQS_ACT"];

                    String filterILBOName = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_ILBO"] != null)
                        filterILBOName = HttpContext.Current.Request.QueryString["RVWRTQS_ILBO"];

                    String filterControlName = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_CN"] != null)
                        filterControlName = HttpContext.Current.Request.QueryString["RVWRTQS_CN"];

                    String filterRowNo = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_CROW"] != null)
                        filterRowNo = HttpContext.Current.Request.QueryString["RVWRTQS_CROW"];

                    String activeView = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_SVIEW"] != null)
                        activeView = HttpContext.Current.Request.QueryString["RVWRTQS_SVIEW"];

                    String destView = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_DVIEW"] != null)
                        destView = HttpContext.Current.Request.QueryString["RVWRTQS_DVIEW"];

                    String filterMode = string.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_MODE"] != null)
                        filterMode = HttpContext.Current.Request.QueryString["RVWRTQS_MODE"];

                    String storePath = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_STOREPATH"] != null)
                        storePath = HttpContext.Current.Request.QueryString["RVWRTQS_STOREPATH"];

                    var fileProcessor = new PlfFileProcessor();
                    var responseParams = String.Empty;
                    // transactionCode is passed empty. responseParams comes back as a content
                    // type, optionally followed by a pipe and a file name.
                    _responseData = fileProcessor.GetResponse(
                                          oSessionManager
                                        , userInterfaceID
                                        , contentType
                                        , requestType
                                        , activityName
                                        , filterILBOName
                                        , string.Empty
                                        , filterControlName
                                        , activeView
                                        , filterRowNo
                                        , destView
                                        , filterMode
                                        , storePath
                                        , out responseParams);


                    // Only download, view and barcode replies take headers from responseParams.
                    // For example, application/pdf|a.pdf gives type application/pdf and, for
                    // download only, attachment name a.pdf.
                    if ((requestType == "download" || requestType == "view" || requestType == "barcode") && !String.IsNullOrEmpty(responseParams))
                    {
                        var tokens = responseParams.Split("|".ToCharArray());
                        _responseType = tokens[0];

                        if (requestType == "download")
                            _attachmentName = tokens[1];
                    }

                    // A null result becomes a JSON-like error for upload and delete, and an
                    // array-style error for other request types.
                    if (_responseData == null)
                    {
                        if (requestType == "upload" || requestType == "delete")
                        {
                            _responseData = "{success:'" + "Unable to parse inputfile/ request" + "',code:'500',file:''}";
                        }
                        else
                        {
                            _responseData = "[500,'Unable to process user request or requested meta data is invalid, please try again.']";
                        }
                    }
                    return true;
                    #endregion

                // Unknown operation types fall through to return false, with the preset error
                // string still in _responseData.
                default:
                    break;
            }

            return false;
        }

        /// <summary>
        /// Authenticated means the session has a context whose login user, OU description and role
        /// description are all non-empty strings. A null session manager or context gives false.
        /// </summary>
        private Boolean IsAuthenticated(ISessionManager oSessionManager)
        {

            if (oSessionManager != null)
            {
                var context = oSessionManager.GetContextObject();
                if (context != null)
                {
                    String sUserName = (String)context.GetContextValue("SCT_LOGINUSER");
                    String sOUDesc = (String)context.GetContextValue("SCT_LOGINOUDESC");
                    String sRoleDesc = (String)context.GetContextValue("SCT_LOGINROLEDESC");

                    return (!String.IsNullOrEmpty(sUserName) && !String.IsNullOrEmpty(sOUDesc) && !String.IsNullOrEmpty(sRoleDesc));
                }
            }
            return false;
        }

        /// <summary>
        /// Behaves like CommonFuncs.LogMessage but reuses this instance's trace listener.
        /// </summary>
        public string LogMessage(string sContext, string sMessage)
        {
            string sLogConfgPath = @"c:\temp\debug.cfg";
            output.WriteLine(sContext + " : " + sMessage);
            if (File.Exists(sLogConfgPath))
            {
                try {
                    StreamWriter vStreamWriter = new StreamWriter(sLogConfgPath, true);
                    vStreamWriter.WriteLine(sContext + " : " + sMessage);
                    vStreamWriter.Close();
                }
                catch (Exception ex) {
                    output.WriteLine("LogMesssage : " + ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// Returns the first u child of the root whose n attribute equals userName exactly,
        /// case-sensitive, or null if none does. A null userName matches an empty n.
        /// </summary>
        internal static XmlNode SelectUserNode(XmlElement xRoot, string userName)
        {
            foreach (XmlNode userNode in xRoot.SelectNodes("u"))
            {
                XmlAttribute nameAttribute = userNode.Attributes != null ? userNode.Attributes["n"] : null;
                if (nameAttribute != null && nameAttribute.Value == (userName ?? string.Empty))
                    return userNode;
            }
            return null;
        }

        /// <summary>
        /// For a start request, makes sure a session exists and builds [200] followed by
        /// $#$-separated fields: startup-file flags, a quick launch flag, startup path,
        /// segmentation name, login config text, async flag, async request ID and four
        /// forced-activity values. Other request types go to PlfUserContext when a session exists.
        /// An empty result becomes the standard error string.
        /// </summary>
        private string SessionAndContextInit(ISessionManager oSessionManager, string userInterfaceID, string contentType, string requestType, string operationType, string environmentType, string langId)
        {

            #region web resolver to generate session-id
            String multiReqID;
            string strMessage = string.Empty;

            IContext context = null;
            Boolean isAsyncEnabled = false;
            string strSegmentationName = String.Empty;

            // Rereads the manager from session state, replacing the value passed in.
            if (HttpContext.Current.Session["SessionManager"] != null)
                oSessionManager = (ISessionManager)HttpContext.Current.Session["SessionManager"];

            strSegmentationName = CommonFuncs.GetSegmentationName();
            if (requestType == "start")
            {
                // The startup path comes from app settings and defaults to vwrt when unset.
                var startupPath = WConfig.GetAppSettings("ExtDemoPath");
                if (string.IsNullOrEmpty(startupPath))
                    startupPath = "vwrt";

                XmlDocument xmlDoc = null;
                XmlElement xRoot = null;
                string menuTempPath = string.Empty;

                if (oSessionManager == null)
                {
                    // Running the startup page creates the session manager in session state. Its
                    // output is then cleared from the response so only this reply is sent.
                    HttpContext.Current.Server.Execute("~/ilrt/RVW_Startup.aspx", true);

                    HttpContext.Current.Response.Clear();
                    oSessionManager = (ISessionManager)HttpContext.Current.Session["SessionManager"];
                    context = oSessionManager.GetContextObject();

                    // The requested language is stored on the new context before the rearrange
                    // step uses the broker.
                    context.SetContextValue("SCT_LOGINLANGID", langId);

                    #region rearrange
                    try
                    {
                        // Clears the active UI ID before rearranging. Failures here are ignored,
                        // so start-up still completes.
                        var objectBroker = oSessionManager.GetObjectBroker();
                        context.SetContextValue("SCT_ACTIVEUIID", string.Empty);
                        objectBroker.Rearrange("", "");
                    }
                    catch (Exception e)
                    {
                    }

                    #endregion

                }

                strMessage = "[200]";

                #region reuser FileName

                // When a user is named in the query string, looks for that user's lowercased XML
                // file in APP_DATA, under the segment folder if one is set. If the file exists and
                // both client cookies are sent, it appends off plus the two decrypted values. If
                // the file exists without them it appends on, and if there is no file, off.
                if (HttpContext.Current.Request.QueryString["RVWRTQS_REQUSER"] != null)
                {
                    string startupFileName = String.Empty;
                    if (!String.IsNullOrEmpty(strSegmentationName))
                    {
                        startupFileName = HttpContext.Current.Server.MapPath("~/" + strSegmentationName + "/APP_DATA/" + HttpContext.Current.Request.QueryString["RVWRTQS_REQUSER"].ToLower() + ".xml");
                    }
                    else
                    {
                        startupFileName = HttpContext.Current.Server.MapPath("~/APP_DATA/" + HttpContext.Current.Request.QueryString["RVWRTQS_REQUSER"].ToLower() + ".xml");

                    }
                    if (File.Exists(startupFileName))
                    {
                        if (HttpContext.Current.Request.Cookies["CLIENT_IP"] != null &&
                            HttpContext.Current.Request.Cookies["CLIENT_MAC"] != null)
                        {
                            var security = new PlfSecurityUtility();
                            // Both cookies are re-sent with a ten-year expiry, so each start
                            // renews them.
                            var c_IP = new HttpCookie("CLIENT_IP");
                            c_IP.Value = HttpContext.Current.Request.Cookies["CLIENT_IP"].Value;
                            c_IP.Expires = DateTime.Now.AddYears(10);
                            HttpContext.Current.Response.Cookies.Add(c_IP);

                            var c_MAC = new HttpCookie("CLIENT_MAC");
                            c_MAC.Value = HttpContext.Current.Request.Cookies["CLIENT_MAC"].Value;
                            c_MAC.Expires = DateTime.Now.AddYears(10);
                            HttpContext.Current.Response.Cookies.Add(c_MAC);

                            // With decrypted values A and B, the reply so far becomes
                            // [200]$#$off$#$A$#$B.
                            strMessage += "$#$off$#$"
                                          + security.Decrypt(c_IP.Value, "a,b,c,d,e,f,g")
                                          + "$#$"
                                          + security.Decrypt(c_MAC.Value, "a,b,c,d,e,f,g");

                            security = null;
                        }
                        else
                        {
                            strMessage += "$#$on";
                        }
                    }
                    else
                    {
                        strMessage += "$#$off";
                    }
                }
                #endregion

                #region Quick Launch options
                xmlDoc = null;
                xRoot = null;
                xmlDoc = new XmlDocument();
                menuTempPath = string.Empty;
                if (!String.IsNullOrEmpty(strSegmentationName))
                {
                    // Quick launch is on when QuickLaunchConfig.xml, in the segment folder if any,
                    // has a u entry for the user. A missing file or root gives qloff.
                    menuTempPath = HttpContext.Current.Server.MapPath("~") + "\\PLF_DATA/" + strSegmentationName + "/QuickLaunchConfig.xml";
                }
                else
                {
                    menuTempPath = HttpContext.Current.Server.MapPath("~") + "\\PLF_DATA/QuickLaunchConfig.xml";
                }
                if (File.Exists(menuTempPath))
                {
                    if (!String.IsNullOrEmpty(strSegmentationName))
                    {
                        xmlDoc.Load(HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strSegmentationName + "/QuickLaunchConfig.xml"));
                    }
                    else
                    {
                        xmlDoc.Load(HttpContext.Current.Server.MapPath("~/PLF_DATA/QuickLaunchConfig.xml"));
                    }
                    xRoot = xmlDoc.DocumentElement;
                    if (xRoot != null)
                    {
                        context = oSessionManager.GetContextObject();
                        string sloginuser = (string)context.GetContextValue("SCT_LOGINUSER");
                        if (sloginuser != null) sloginuser = sloginuser.ToLower();
                        // The requested user is tried first as given, then the lowercased login
                        // user, then the shared all entry.
                        if ((HttpContext.Current.Request.QueryString["RVWRTQS_REQUSER"]) != null || (sloginuser) != null)
                        {
                            XmlNode qlNodeuser = SelectUserNode(xRoot, HttpContext.Current.Request.QueryString["RVWRTQS_REQUSER"]);
                            if (qlNodeuser == null)
                                qlNodeuser = SelectUserNode(xRoot, sloginuser);
                            if (qlNodeuser == null)
                                qlNodeuser = xRoot.SelectSingleNode("u[@n='all']");

                            if (qlNodeuser != null)
                            {
                                strMessage += "$#$qlon";
                            }
                            else
                            {
                                strMessage += "$#$qloff";
                            }
                        }
                        else
                        {
                            // With no user name at all, only the shared all entry counts.
                            XmlNode qlNodeuser = xRoot.SelectSingleNode("u[@n='all']");
                            if (qlNodeuser != null)
                            {
                                strMessage += "$#$qlon";
                            }
                            else
                            {
                                strMessage += "$#$qloff";
                            }
                        }

                    }
                    else
                    {
                        strMessage += "$#$qloff";
                    }
                }
                else
                {
                    strMessage += "$#$qloff";
                }
                #endregion

                multiReqID = String.Empty;
                if (oSessionManager != null)
                {
                    context = oSessionManager.GetContextObject();
                    // An async request ID is issued only when the login user is neither empty nor
                    // the literal loginuser; otherwise the async flag is False and the ID empty.
                    string loginUser = ((string)context.GetContextValue("SCT_LOGINUSER") ?? string.Empty).ToLower();
                    if (loginUser != "loginuser" && loginUser != "")
                    {
                        // A fresh lowercased GUID per start request, stored in context under
                        // SCT_ASYNCREQID.
                        multiReqID = Guid.NewGuid().ToString().ToLower();
                        context.SetContextValue("SCT_ASYNCREQID", multiReqID);
                        isAsyncEnabled = true;
                    }
                    else
                        isAsyncEnabled = false;
                }

                strSegmentationName = CommonFuncs.GetSegmentationName();
                #region Forced Activity
                // Each forced-activity value that is null, empty or the text null in any case is
                // sent as an empty string.
                string sForcedActivityComponent = (string)context.GetContextValue("SCT_FORCEDACTIVITY_COMPONENT");
                string sForcedActivityActivity = (string)context.GetContextValue("SCT_FORCEDACTIVITY_ACTIVITY");
                string sForcedActivityILBO = (string)context.GetContextValue("SCT_FORCEDACTIVITY_ILBO");
                string sForcedActivityExtended = (string)context.GetContextValue("SCT_FORCEDACTIVITY_EXTENDED");
                if (String.IsNullOrEmpty(sForcedActivityComponent))
                    sForcedActivityComponent = "";
                if (String.IsNullOrEmpty(sForcedActivityActivity))
                    sForcedActivityActivity = "";
                if (String.IsNullOrEmpty(sForcedActivityILBO))
                    sForcedActivityILBO = "";
                if (String.IsNullOrEmpty(sForcedActivityExtended))
                    sForcedActivityExtended = "";
                if (sForcedActivityComponent.ToLower() == "null")
                    sForcedActivityComponent = "";
                if (sForcedActivityActivity.ToLower() == "null")
                    sForcedActivityActivity = "";
                if (sForcedActivityILBO.ToLower() == "null")
                    sForcedActivityILBO = "";
                if (sForcedActivityExtended.ToLower() == "null")
                    sForcedActivityExtended = "";
                // An empty segmentation name is sent as a fixed default name, and isAsyncEnabled
                // as True or False.
                strMessage += "$#$" + startupPath + "$#$" + (string.IsNullOrEmpty(strSegmentationName) ? "Norvano" : strSegmentationName) +
                                 "$#$" + GetLoginConfg(strSegmentationName) + "$#$" + isAsyncEnabled.ToString() + "$#$" + multiReqID + "$#$" + sForcedActivityComponent +
                                 "$#$" + sForcedActivityActivity + "$#$" + sForcedActivityILBO + "$#$" + sForcedActivityExtended;
                #endregion

            }
            else if (oSessionManager != null)
            {
                // Non-start requests need an existing session. The business-process ID and text
                // come from the query string and are empty when absent.
                string bpcToResolveID = string.Empty;
                string bpcParam = string.Empty;

                if (HttpContext.Current.Request.QueryString["RVWRTQS_BPCID"] != null)
                    bpcToResolveID = HttpContext.Current.Request.QueryString["RVWRTQS_BPCID"];

                if (HttpContext.Current.Request.QueryString["RVWRTQS_BPCTEXT"] != null)
                    bpcParam = HttpContext.Current.Request.QueryString["RVWRTQS_BPCTEXT"];

                var sHandler = new PlfUserContext();
                strMessage = sHandler.GetResponse(oSessionManager, contentType, bpcToResolveID, bpcParam);
            }

            return string.IsNullOrEmpty(strMessage) ? "[500,'Invalid session or unable to process user request, please re-login and try.']" : strMessage;
            #endregion
        }

        /// <summary>
        /// Reads login config text from a segment-prefixed file, unless the name is empty or the
        /// default name in any case. A missing file gives an empty string.
        /// </summary>
        public string GetLoginConfg(string SegmentationName)
        {
            string sPath = string.Empty;
            if (SegmentationName.ToLower() != "norvano" && SegmentationName.ToLower() != "")
                sPath = HttpContext.Current.Server.MapPath("~") + "\\PLF_DATA\\" + SegmentationName + "_LoginConfig.txt";
            else
                sPath = HttpContext.Current.Server.MapPath("~") + "\\PLF_DATA\\LoginConfig.txt";

            bool blnExists = File.Exists(sPath);
            if (!blnExists)
                return "";
            else
                return File.ReadAllText(sPath);
        }
    }

    public partial class PlfFileProcessor
    {
        /// <summary>
        /// Computed once, when the type is first used, and shared by all instances, so it does not
        /// change per request.
        /// </summary>
        private static string segmentationName = CommonFuncs.GetSegmentationName();
        /// <summary>
        /// Sets the active UI ID in context, resolves the screen object and its named control, then
        /// dispatches by request type. Unknown types, and barcode requests with no value, return
        /// null. oSessionManager must be non-null.
        /// </summary>
        public object GetResponse(ISessionManager oSessionManager, string ActiveUiId, string contentType, string requestType, string moduleCode, string objectName, string transactionCode, string controlName, string view, string rowNo, string a_view, string mode, string localPath, out string responseParams)
        {
            responseParams = string.Empty;
            IContext cSession = oSessionManager.GetContextObject();
            cSession.SetContextValue("SCT_ACTIVEUIID", ActiveUiId);

            IObjectBroker objectBroker = oSessionManager.GetObjectBroker();
            IILBO filterILBO = objectBroker.GetScreenObject(moduleCode, objectName);
            Norvano.VW.RT.Web.Controls.IControl filterControl = filterILBO.GetControl(controlName);

            switch (requestType)
            {
                case "upload":
                    return UploadInputFile(filterControl, controlName, view, rowNo, a_view, mode, localPath);

                case "delete":
                    return RemoveRequestedFile(filterControl, controlName, view, rowNo, a_view, mode, localPath, out responseParams);

                case "download":
                case "view":
                    return DownloadInputFile(filterControl, controlName, view, rowNo, a_view, mode, localPath, out responseParams);

                case "barcode":
                    String strLength = String.Empty;
                    // The barcode text comes from the query string when given, otherwise from the
                    // control's current value. An empty result falls through to null.
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_LENGTH"] != null)
                        strLength = HttpContext.Current.Request.QueryString["RVWRTQS_LENGTH"];

                    String controlValue = String.Empty;
                    if (HttpContext.Current.Request.QueryString["RVWRTQS_VAL"] != null)
                        controlValue = HttpContext.Current.Request.QueryString["RVWRTQS_VAL"];
                    else
                        controlValue = filterControl.GetControlValue(controlName);

                    if (!String.IsNullOrEmpty(controlValue))
                        return GenerateImage(controlValue, strLength, out responseParams);

                    break;
            }

            return null;
        }

        /// <summary>
        /// Maps a file extension with its dot, in any case, to a MIME type. Image types are built
        /// from the extension, so .JPG gives image/jpg, and unknown or empty input gives
        /// text/plain.
        /// </summary>
        private string GetContentType(string type)
        {
            if (String.IsNullOrEmpty(type))
                return "text/plain";

            type = type.ToLower();
            switch (type)
            {
                case ".htm":
                case ".html":
                    return "text/html";

                case ".xml":
                    return "text/xml";

                case ".csv":
                    return "text/csv";

                case ".gif":
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".bmp":
                    return "image/" + type.Replace(".", "");

                case ".pdf":
                    return "application/pdf";

                case ".xls":
                    return "application/vnd.ms-excel";

                case ".doc":
                    return "application/vnd.ms-word";

                case ".ppt":
                    return "application/vnd.ms-powerpoint";

                case ".pps":
                    return "application/vnd.ms-pps";
            }

            return "text/plain";
        }

        /// <summary>
        /// Draws each character in a barcode font, with the same character in small bold text
        /// beneath it, saves the bitmap as GIF and returns it base64-encoded with image/gif in
        /// responseParams. Any failure returns null.
        /// </summary>
        private String GenerateImage(String _text, string strLength, out String responseParams)
        {
            responseParams = string.Empty;
            String base64Image = null;
            try
            {
                Int32 iLength = 0;
                Int32.TryParse(strLength, out iLength);

                String strText = _text;
                if (String.IsNullOrEmpty(strText))
                    strText = String.Empty;

                int iCount = 0;
                int iTextCount = 0;
                iTextCount = strText.Length - 1;

                int iImageWidth = 0;
                // Allows 22 pixels per character plus a 12-pixel margin. Five characters with no
                // length give (4+1)*22+12 = 122. A length of 8 gives (8+1)*22+12 = 210 whatever
                // the text, and a non-numeric length parses to 0 and uses the text.
                if (iLength == 0)
                    iImageWidth = (iTextCount + 1) * 22 + 12;
                else
                    iImageWidth = (iLength + 1) * 22 + 12;

                int iImageHeight = 42;

                Bitmap img = new Bitmap(iImageWidth, iImageHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                Graphics g = Graphics.FromImage(img);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.Clear(Color.White);
                //Draw border
                g.DrawRectangle(Pens.Black, 1, 1, iImageWidth - 3, iImageHeight - 3);
                // A white rectangle at the outermost pixels, around the black frame inset by one
                // pixel.
                g.DrawRectangle(Pens.White, 0, 0, iImageWidth, iImageHeight);

                //Draw characters
                float i = 5;
                // Drawing starts 5 pixels in from the left and top, and the text row sits 20
                // pixels below the barcode row.
                float j = 5;
                // The using statement covers the whole for loop, so both fonts are disposed only
                // after every character is drawn.
                using (Font codeFont = new Font("Code 39", 16), textFont = new Font("Arial", 8, FontStyle.Bold))
                for (iCount = 0; iCount <= iTextCount; iCount++)
                {
                    g.DrawString(strText.Substring(iCount, 1), codeFont, Brushes.Black, i, j);
                    g.DrawString(strText.Substring(iCount, 1), textFont, Brushes.Black, i + 5, j + 20);
                    i = i + 22;
                }

                g.Dispose();
                using (MemoryStream ms = new MemoryStream())
                {
                    // The bitmap is disposed only after it has been written to the stream, and the
                    // bytes are read before the stream is closed.
                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    img.Dispose();

                    base64Image = System.Convert.ToBase64String(ms.ToArray());
                    ms.Close();
                }
                responseParams = "image/gif";
                return base64Image;
            }
            catch (Exception objException)
            {
            }
            return null;
        }
    }
}
