/*
 * Builds the text responses for quick-launch and user-preference requests, reading and writing the
 * values it needs through the session's context object. GetResponse chooses a branch by content
 * type: "defaults" settles which screen to open and remembers it for later calls, "ql" resolves a
 * quick code through an XML configuration and checks it against the user's allowed activities, and
 * any other value returns formatting preferences. Successful responses are bracketed array
 * literals starting with 200, built by string concatenation with single-quoted values. Context
 * keys carry state between calls: SCT_CR_QLACT_IL remembers the last launch, SCT_QUICKLAUNCHDOM
 * caches the configuration root, and BPC_XMLNODE caches the parsed activity list.
 */
using System;
using Norvano.VW.RT.Web.Core;
using System.Reflection;
using System.Xml;
using Norvano.ReapSearch.Util;


namespace Norvano.VW.Plf.Web.Core
{
    public class PlfPreferenceHandler
    {
        /// <summary>
        /// Config reader created with each handler; it is used only when the reflective
        /// ReportLaunchMode lookup in GetUserPreferences throws.
        /// </summary>
        com.norvano.vw.config.Cwebconfig WConfig = new com.norvano.vw.config.Cwebconfig();

        /// <summary>
        /// quickCode is read only by the "ql" branch; a null contentType falls through to the
        /// default branch, like any unmatched value.
        /// </summary>
        public string GetResponse(ISessionManager oSessionManager, string contentType, string quickCode)
        {
            string output = string.Empty;
            string ilCode = string.Empty;
            string loginUser = string.Empty;
            string logInUserToTest = string.Empty;
            string langId = string.Empty;
            string ou = string.Empty;
            string role = string.Empty;
            IContext context = oSessionManager.GetContextObject();

            switch (contentType)
            {
                case "defaults":
                    string comCode = string.Empty;
                    // Component code is optional; when absent it stays empty so it can still be
                    // lower-cased in the response.
                    if (context.GetContextValue("SCT_QUICKLAUNCH_COMPONENT") != null)
                        comCode = context.GetContextValue("SCT_QUICKLAUNCH_COMPONENT") as string;
                    string screenCode = context.GetContextValue("SCT_QUICKLAUNCH_ACTIVITY") as string;
                    string ilboCode = context.GetContextValue("SCT_QUICKLAUNCH_ILBO") as string;
                    string extended = string.Empty;
                    if (context.GetContextValue("SCT_QUICKLAUNCH_EXTENDED") != null)
                        extended = context.GetContextValue("SCT_QUICKLAUNCH_EXTENDED").ToString();
                    // Both activity and ILBO present means a new launch request, so it is
                    // recorded; otherwise the last recorded launch is replayed.
                    if (!string.IsNullOrEmpty(screenCode) && !string.IsNullOrEmpty(ilboCode))
                    { 
                    loginUser = (string)context.GetContextValue("SCT_LOGINUSER");
                      langId = (string)context.GetContextValue("SCT_LOGINLANGID");
                      ou = (string)context.GetContextValue("SCT_LOGINOU");
                      role = (string)context.GetContextValue("SCT_LOGINROLE");

                    // Seven colon-separated fields, e.g. user "u1", language "1", OU "2", role
                    // "r", screen "s", ILBO "i", extended "" gives "u1:1:2:r:s:i:"; fields 4 to 6
                    // are read back below.
                    ilCode = loginUser + ":" + langId + ":" + ou + ":" + role + ":"+screenCode + ":" + ilboCode + ":" + extended;
                    context.SetContextValue("SCT_CR_QLACT_IL", ilCode);
                    }
                    else
                    {
                        // A stored launch is reused only when it was recorded for the same user,
                        // language, OU and role.
                        ilCode = (string)context.GetContextValue("SCT_CR_QLACT_IL");
                        
                        if (!string.IsNullOrEmpty(ilCode))
                        {
                        loginUser = (string)context.GetContextValue("SCT_LOGINUSER");
                        langId = (string)context.GetContextValue("SCT_LOGINLANGID");
                        ou = (string)context.GetContextValue("SCT_LOGINOU");
                        role = (string)context.GetContextValue("SCT_LOGINROLE");

                        logInUserToTest = loginUser + ":" + langId + ":" + ou + ":" + role + ":";

                        // The positions read below assume none of the seven values contains a
                        // colon.
                        if (ilCode.IndexOf(logInUserToTest) > -1) //if user is same as defined in SCT_CR_QLACT_IL
                        {
                            screenCode = ilCode.Split(':')[4];
                            ilboCode = ilCode.Split(':')[5];
                            extended = ilCode.Split(':')[6];
                        }
                    }
                    }
                    // Clearing these keys makes the next "defaults" call take the replay path
                    // instead of treating the old values as a new launch.
                    context.SetContextValue("SCT_QUICKLAUNCH_ACTIVITY", "");
                    context.SetContextValue("SCT_QUICKLAUNCH_ILBO", "");
                    context.SetContextValue("SCT_QUICKLAUNCH_EXTENDED", "");


                    // Example: screen "s", ILBO "i", extended "X", no component gives
                    // "[200,'s','i','x','']"; when nothing was resolved the screen and ILBO slots
                    // are empty.
                    output = "[200,'" + screenCode + "','" + ilboCode  +"','" + extended.ToLower() + "','" + comCode.ToLower() + "']";
                    break;

                case "ql":
                    output = this.GetDataForQuickCode(context, quickCode);
                    break;
                default:
                    output = this.GetUserPreferences(context);
                    break;
            }
            return output;
        }

        /// <summary>
        /// Returns "[200,[names],[values]]", where the two arrays are parallel and paired by index.
        /// Missing context values become empty, except time separator ":", AM "AM", PM "PM",
        /// decimal separator "." and group symbol ",". Values are lower-cased, so the AM default
        /// appears as "am", but the decimal separator and report launch mode are kept as they are.
        /// </summary>
        private string GetUserPreferences(IContext ContextObject)
        {
            // Each name and its value must be appended at the same position in both strings; every
            // entry ends with a comma up to EXCELFORMAT, and REPORTTARGETFRAME is added after it
            // with a leading comma.
            string prefString = "[";
            string prefValues = "[";

            string datFormat = (string)ContextObject.GetContextValue("SCT_DATEFORMAT");
            if (string.IsNullOrEmpty(datFormat)) datFormat = "";
            prefString += "'DATEFORMAT',";
            prefValues = prefValues + "'" + datFormat.ToLower() + "',";

            string dayformat = (string)ContextObject.GetContextValue("SCT_DATEDAYSTYLE");
            if (string.IsNullOrEmpty(dayformat)) dayformat = "";
            prefString += "'DATEDAYSTYLE',";
            prefValues = prefValues + "'" + dayformat.ToLower() + "',";

            string monthformat = (string)ContextObject.GetContextValue("SCT_DATEMONSTYLE");
            if (string.IsNullOrEmpty(monthformat)) monthformat = "";
            prefString += "'DATEMONTHSTYLE',";
            prefValues = prefValues + "'" + monthformat.ToLower() + "',";

            string yearformat = (string)ContextObject.GetContextValue("SCT_DATEYEARSTYLE");
            if (string.IsNullOrEmpty(yearformat)) yearformat = "";
            prefString += "'DATEYEARSTYLE',";
            prefValues = prefValues + "'" + yearformat.ToLower() + "',";

            string datesep = (string)ContextObject.GetContextValue("SCT_DATESEP");
            if (string.IsNullOrEmpty(datesep)) datesep = "";
            prefString += "'DATESEPARATOR',";
            prefValues = prefValues + "'" + datesep.ToLower() + "',";

            string timeformat = (string)ContextObject.GetContextValue("SCT_TIMEFMT");
            if (string.IsNullOrEmpty(timeformat)) timeformat = "";
            prefString += "'TIMEFORMAT',";
            prefValues = prefValues + "'" + timeformat.ToLower() + "',";

            string timesep = (string)ContextObject.GetContextValue("SCT_TIMESEP");
            if (string.IsNullOrEmpty(timesep)) timesep = ":";
            prefString += "'TIMESEPARATOR',";
            prefValues = prefValues + "'" + timesep.ToLower() + "',";

            string hourformat = (string)ContextObject.GetContextValue("SCT_TIMEHRSTYLE");
            if (string.IsNullOrEmpty(hourformat)) hourformat = "";
            prefString += "'TIMEHRSTYLE',";
            prefValues = prefValues + "'" + hourformat.ToLower() + "',";

            string minformat = (string)ContextObject.GetContextValue("SCT_TIMEMINSTYLE");
            if (string.IsNullOrEmpty(minformat)) minformat = "";
            prefString += "'TIMEMINSTYLE',";
            prefValues = prefValues + "'" + minformat.ToLower() + "',";

            string secformat = (string)ContextObject.GetContextValue("SCT_TIMESECSTYLE");
            if (string.IsNullOrEmpty(secformat)) secformat = "";
            prefString += "'TIMESECSTYLE',";
            prefValues = prefValues + "'" + secformat.ToLower() + "',";

            string amsymbol = (string)ContextObject.GetContextValue("SCT_TIMESYMBOL_AM");
            if (string.IsNullOrEmpty(amsymbol)) amsymbol = "AM";
            prefString += "'TIMEAM',";
            prefValues = prefValues + "'" + amsymbol.ToLower() + "',";

            string pmsymbol = (string)ContextObject.GetContextValue("SCT_TIMESYMBOL_PM");
            if (string.IsNullOrEmpty(pmsymbol)) pmsymbol = "PM";
            prefString += "'TIMEPM',";
            prefValues = prefValues + "'" + pmsymbol.ToLower() + "',";


            string grpsep = (string)ContextObject.GetContextValue("SCT_NUMFORMAT");
            if (string.IsNullOrEmpty(grpsep)) grpsep = "";
            prefString += "'NUMGROUPSTYLE',";
            prefValues = prefValues + "'" + grpsep.ToLower() + "',";

            string decisep = (string)ContextObject.GetContextValue("SCT_NUMDECSEP");
            if (string.IsNullOrEmpty(decisep)) decisep = ".";
            prefString += "'DECIMALSEPARATOR',";
            // Not lower-cased, unlike the neighbouring values.
            prefValues = prefValues + "'" + decisep + "',";

            string numsym = (string)ContextObject.GetContextValue("SCT_NUMSYMBOL");
            if (string.IsNullOrEmpty(numsym)) numsym = ",";
            prefString += "'NUMGROUPSYMBOL',";
            prefValues = prefValues + "'" + numsym.ToLower() + "',";

            string numno = (string)ContextObject.GetContextValue("SCT_NUMNEGFORMAT");
            if (string.IsNullOrEmpty(numno)) numno = "";
            prefString += "'NUMNEGATIVESTLE',";
            prefValues = prefValues + "'" + numno.ToLower() + "',";

            string sessionId = (string)ContextObject.GetContextValue("SCT_SESSIONID");
            if (string.IsNullOrEmpty(sessionId)) sessionId = "";
            prefString += "'SESSIONID',";
            prefValues = prefValues + "'" + sessionId.ToLower() + "',";

            string theme = (string)ContextObject.GetContextValue("SCT_THEMEUSER");
            if (string.IsNullOrEmpty(theme)) theme = "";
            prefString += "'ISTHEMEUSER',";
            prefValues = prefValues + "'" + theme.ToLower() + "',";

            string errdisp = (string)ContextObject.GetContextValue("SCT_ERROR_DISPLAYMODE");
            if (string.IsNullOrEmpty(errdisp)) errdisp = "";
            prefString += "'ERRORDISPLAY',";
            prefValues = prefValues + "'" + errdisp.ToLower() + "',";

            string loginlng = (string)ContextObject.GetContextValue("SCT_LOGINLANGID");
            if (string.IsNullOrEmpty(loginlng)) loginlng = "";
            prefString += "'LOGINLANGID',";
            prefValues = prefValues + "'" + loginlng.ToLower() + "',";

            string exceltype = (string)ContextObject.GetContextValue("SCT_EXCELFMT");
            if (string.IsNullOrEmpty(exceltype)) exceltype = "";
            prefString += "'EXCELFORMAT'";
            prefValues = prefValues + "'" + exceltype.ToLower() + "'";

            // Launch Mode - Dialog or new window(must configurable)
            prefString += ",'REPORTTARGETFRAME'";
            string reportLaunchMode = string.Empty;

            try
            {
                object WConfigValue = null;
                object[] param    = {"ReportLaunchMode"};
                // Creates the config type by assembly and type name and calls its
                // GetAppSettings("ReportLaunchMode") through reflection; a null result leaves the
                // mode empty, and any exception falls back to calling the field instance directly.
                object objA       = Activator.CreateInstance("com.norvano.vw.config", "com.norvano.vw.config.Cwebconfig").Unwrap();
                Type objType      = objA.GetType();
                WConfigValue      = objType.InvokeMember("GetAppSettings", BindingFlags.InvokeMethod, null, objA, param, null, null, null);
                if (WConfigValue != null)                 
                    reportLaunchMode = WConfigValue.ToString();
                
            }
            catch (Exception)
            {
                reportLaunchMode += WConfig.GetAppSettings("ReportLaunchMode");
            }
            // Appended without lower-casing, as the last value matching REPORTTARGETFRAME.
            prefValues = prefValues + ",'" + reportLaunchMode + "'";
            prefString += "]";
            prefValues = prefValues + "]";

            // Example: "[200,['DATEFORMAT',…,'REPORTTARGETFRAME'],['dd/mm/yyyy',…,'dialog']]".
            return "[200," + prefString + "," + prefValues + "]";
        }

        /// <summary>
        /// Gets the configuration root from context or loads it from the application's PLF_DATA
        /// folder, picks the current user's node or the shared "all" node, and finds the element
        /// whose c attribute equals the quick code. A match is returned only after ValidateActivity
        /// passes; every other outcome, including any exception, yields a plain-text message.
        /// </summary>
        private string GetDataForQuickCode(IContext ContextObject, string quickCode)
        {
            string output = string.Empty;
            try
            {
				XmlDocument doc = null;
				XmlElement rootEle = null;
				ISessionManager oSessionManager = (ISessionManager)System.Web.HttpContext.Current.Session["SessionManager"];
				// Get Segmentation Code 
				string segCode = CommonFuncs.GetSegmentationName();

				// The parsed root is kept in context after the first load, so the file is read
				// once and later edits are not seen while the key is set.
				if (ContextObject.GetContextValue("SCT_QUICKLAUNCHDOM") != null)
					rootEle = (XmlElement)ContextObject.GetContextValue("SCT_QUICKLAUNCHDOM");
				else
				{
					// Load quicklaunch config from server memory
					doc = new XmlDocument();					
					// A non-empty segmentation name selects a per-segment subfolder; otherwise the
					// shared file is used.
					if (!String.IsNullOrEmpty(segCode))
					{
						string xmlFilePath = "~/PLF_DATA/" + segCode + "/QuickLaunchConfig.xml";
						doc.Load(System.Web.HttpContext.Current.Server.MapPath(xmlFilePath));
					}
					else
					{					
						doc.Load(System.Web.HttpContext.Current.Server.MapPath("~/PLF_DATA/QuickLaunchConfig.xml"));
					}
					
					if (doc.DocumentElement != null)
					{
						rootEle = doc.DocumentElement;
						ContextObject.SetContextValue("SCT_QUICKLAUNCHDOM", rootEle);
					}
				}

				if (rootEle != null)
				{
					// Quick codes are matched upper-case, so the c attributes must be upper-case;
					// the login user is lower-cased for the user-node lookup.
					quickCode = quickCode.ToUpper();
					string loginUser = ContextObject.GetContextValue("SCT_LOGINUSER").ToString().ToLower();
					// Get user specific xml nodes
					XmlNode userNode = PlfAactionHandler.SelectUserNode(rootEle, loginUser);
					if (userNode == null)
						userNode = rootEle.SelectSingleNode("u[@n='all']");

					if (userNode != null)
					{
						XmlElement codeElement = (XmlElement)userNode.SelectSingleNode("d[@c='" + quickCode + "']");
						if (codeElement != null)
						{
							string compCode = codeElement.GetAttribute("cn");
							string actCode = codeElement.GetAttribute("ac");
							string icon = codeElement.GetAttribute("ic");
                            // Unlike the other attributes, edk is inserted without quotes, so an
                            // empty value yields a trailing comma, e.g. "[200,'c1','a1','i1',]".
                            string extended = codeElement.GetAttribute("edk");
							// Populate BPC , if BPC value is not present in context
							if (ContextObject.GetContextValue("SCT_BPCLIST") == null)
							{
								// Builds the activity list in context when it is missing, because
								// ValidateActivity reads it from SCT_BPCLIST.
								PlfUserContext plfUserContext = new PlfUserContext();
								plfUserContext.BuildBpcExt(oSessionManager, ContextObject);
							}

							if (this.ValidateActivity(ContextObject, compCode, actCode))
								return "[200,'" + compCode + "','" + actCode + "','" + icon + "'," + extended + "]";
							else
								return "Requested screen is not authorized to access.";
						}
					}
				}
			}
			catch (Exception)
			{
			}

			// Reached when no element matched or an exception was swallowed; output is still empty
			// then, so the generic message is returned.
			if (String.IsNullOrEmpty(output))
				output = "Invalid quick launch code / data is not available, please contact support engineer.";
			return output;
		}

		/// <summary>
		/// Parses SCT_BPCLIST on every call when present and caches its BPCList element in
		/// BPC_XMLNODE. With no list and no cached node it allows access; otherwise it looks for a
		/// Component with the given CompName holding an Activity with the given ActID.
		/// </summary>
		private bool ValidateActivity(IContext ContextObject, string component, string activity)
		{
			XmlElement bpcElement = null;
			XmlDocument doc = new XmlDocument();

			if (ContextObject.GetContextValue("SCT_BPCLIST") != null)
			{
                string bpcList = (String)ContextObject.GetContextValue("SCT_BPCLIST");
				try
				{
					doc.LoadXml(bpcList);
					if (doc.DocumentElement != null)
					{
						bpcElement = (XmlElement)doc.DocumentElement.SelectSingleNode("BPCList");
						if (bpcElement != null)
							ContextObject.SetContextValue("BPC_XMLNODE", bpcElement);
					}
				}
				catch (Exception)
				{
				}
			}
			else
			{
				// Work around - for activity level navigation
				if (ContextObject.GetContextValue("BPC_XMLNODE") == null)
					return true;
			}

			// Falls back to the cached node when parsing failed or the list had no BPCList
			// element.
			if (bpcElement == null && ContextObject.GetContextValue("BPC_XMLNODE") != null)
				bpcElement = (XmlElement)ContextObject.GetContextValue("BPC_XMLNODE");

			if (bpcElement != null)
			{
				// Find the component and activity. Return true if found else return false
				return bpcElement.SelectSingleNode("BPC/Component[@CompName='" + component + "']/Activity[@ActID='" + activity + "']") != null;
			}

			// Reached when a list exists but neither parsing nor the cache produced a usable
			// element.
			return false;
		}
    }
}
