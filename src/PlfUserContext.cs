/*
 * Builds the strings a browser portal asks for about the logged-in user: a profile array with a
 * ticker message, BPC and component menus written as Ext menu constructor text, favourite and
 * recent lists, a category menu, and smart-tag results. GetResponse picks a builder from the
 * content type and passes it the session manager and its IContext. Several content types go to
 * PlfEzeeWizard with a fixed request code. The menu builders share state through context keys:
 * BuildBpcExt caches the customization XML under BPC_CUSTXMLNODE and the raw BPC list under
 * BPC_XMLNODE, and BuildBpcComponentExt reads both. If BPC_XMLNODE is absent, BuildBpcComponentExt
 * lists components from the security object instead. The BPCID and BPCText fields are set on every
 * GetResponse call and are read later by the component and custom-activity builders.
 */
namespace Norvano.VW.Plf.Web.Core
{
  using System;
  using System.Xml;
  using System.Web;
  using com.norvano.vw.config;
  using Norvano.VW.RT.Web.Core;
  using System.Collections.Generic;
  using Norvano.ReapSearch.Util;
  using System.IO;
  using System.Reflection;
  using Newtonsoft.Json;
  using System.Collections;

  /// <summary>
  /// One instance holds per-request menu state in BPCID and BPCText, so a caller should run
  /// GetResponse before the menu builders that read those fields.
  /// </summary>
  public class PlfUserContext
  {
     /// <summary>
     /// Reads application settings; the profile response takes EnableTC and the three DW server
     /// values from it.
     /// </summary>
     Cwebconfig WConfig = new Cwebconfig();
     /// <summary>
     /// LogMessage writes every message to this trace listener, even when no debug file exists.
     /// </summary>
     private System.Diagnostics.DefaultTraceListener  output = new System.Diagnostics.DefaultTraceListener();
     /// <summary>
     /// Set from the BpcId argument of GetResponse; BuildBpcComponentExt uses it to find the BPC
     /// element and its custom Menu entry.
     /// </summary>
     string BPCID = string.Empty;
     /// <summary>
     /// Set from the BpcText argument; it is the first argument of every generated LaunchActivity
     /// handler, and BuildBpcComponentExt compares it with the BPC Desc.
     /// </summary>
     string BPCText = string.Empty;


     /// <summary>
     /// Unknown content types return the empty string, because no case assigns responseContent. The
     /// result is JavaScript-literal text that the caller sends back as it is.
     /// </summary>
     public string GetResponse(ISessionManager oSessionManager, string contentType, string BpcId, string BpcText)
     {
        string responseContent = string.Empty;
        IContext ContextObject = oSessionManager.GetContextObject();  
         // A non-empty segmentation name sends file lookups to a per-segment folder under PLF_DATA
         // and adds an extra trailing element to the profile array.
         string SegmentationName = CommonFuncs.GetSegmentationName();
        PlfEzeeWizard oPlfWizardExtension = new PlfEzeeWizard();

        // These fields must be set before the switch, because BuildBpcComponentExt and
        // BuildCustomActivity read them rather than taking parameters.
        this.BPCID = BpcId;
        this.BPCText = BpcText;
        
        switch (contentType)
        {
          // The three profile types share one body; only "allpwd" also reads the plain password
          // from the session, so for the other two the password slots hold encrypted and plain
          // forms of an empty value.
          case "allpwd":
          case "all":
          case "meta":
            {
              PlfSecurityUtility oPlfSecUtility = new PlfSecurityUtility();  

              string user = (string)ContextObject.GetContextValue("SCT_LOGINUSER");
              string outdesc = (string)ContextObject.GetContextValue("SCT_LOGINOUDESC");
              string roledesc = (string)ContextObject.GetContextValue("SCT_LOGINROLEDESC");
              string langid = (string)ContextObject.GetContextValue("SCT_LOGINLANGID");
              string plainpassword = string.Empty;
              string sessiontoken = (string)ContextObject.GetContextValue("SCT_SESSIONTOKEN");
              string ou = (string)ContextObject.GetContextValue("SCT_LOGINOU");
              string role = (string)ContextObject.GetContextValue("SCT_LOGINROLE");
              string langdesc = (string)ContextObject.GetContextValue("SCT_LOGINLANGDESC");
              string encryptedPassword = (string)ContextObject.GetContextValue("SCT_PASSWORD");
              string userDescription = (string)ContextObject.GetContextValue("SCT_LOGINUSERDESC");
              string intermPortalLaunch = (string)ContextObject.GetContextValue("SCT_PORTAL_INTERM_LAUNCH");
              string launchMode = (string)ContextObject.GetContextValue("SCT_LAUNCH_MODE");
              // Normalising nulls here makes the later concatenation emit an empty launch mode and
              // an interim-launch flag of "0" rather than empty text.
              if (String.IsNullOrEmpty(launchMode))
                launchMode = "";
              if (String.IsNullOrEmpty(intermPortalLaunch))
                intermPortalLaunch = "0";

              // The switch has already matched the exact lower-case string, so only the "allpwd"
              // case reaches this assignment.
              if (string.Compare(contentType, "allpwd", true) == 0)
                plainpassword = (string)ContextObject.GetContextValue("SCT_LOGINPASSWORD");


              // The user name and the password are encrypted with two different key strings. Both
              // results go into the first part of the profile array.
              string strEncUser = oPlfSecUtility.Encrypt(user, "USER_KEY_PLACEHOLDER");
              string strEncPwd = oPlfSecUtility.Encrypt(plainpassword, "PASSWORD_KEY_PLACEHOLDER"); 

              // The user, OU description, role description and language id must all be non-empty.
              // If any is missing, the response for these types stays the empty string.
              if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(outdesc) && !string.IsNullOrEmpty(roledesc) && !string.IsNullOrEmpty(langid))
              {
                // Opens the array with status 200 and eight quoted values. Single quotes in the
                // user name get a backslash prefix so the name does not end the quoted value. The
                // rest of the array is appended below.
                responseContent = "[200,['" + user.Replace("'", "\\\\'") + "','" + outdesc + "','" + roledesc + "','" + langid + "','" + strEncUser + "','" + strEncPwd + "','" + sessiontoken + "','" + plainpassword + "'";
                string ftlogin = string.Empty;

                //DataWizard variables
                string firstTimeLogin = (ContextObject.GetContextValue("SCT_FIRSTTIMELOGIN")) as string;
                string ldapFirstTimeLogin = (ContextObject.GetContextValue("SCT_LDAP_FIRSTTIMELOGIN")) as string;
                string enableTC = WConfig.GetAppSettings("EnableTC");


                // ftlogin becomes "0" when either the normal or the LDAP first-login flag is "0";
                // in every other case it stays empty.
                if (firstTimeLogin == "0" || ldapFirstTimeLogin == "0")
                    ftlogin = "0";
                string dwServerName = WConfig.GetAppSettings("DWServerName");
                string dwPortNo = WConfig.GetAppSettings("DWPortNo");
                string dwVirtualDirName = WConfig.GetAppSettings("DWVirtualDirName");
               
                string portletsAvailable = (string)ContextObject.GetContextValue("SCT_PORTLETSAVAILABLE");
                
                string ssoEnabled = (string)ContextObject.GetContextValue("SCT_SINGLESIGNON");


                 // Both branches add the same 16 values, which makes 24 in the inner array. The
                 // session timeout is converted from minutes to milliseconds: a 20-minute timeout
                 // gives 1200000. The multi-sort flag prints as "True" or "False". Next comes the
                 // ticker array from GetTickerData. The else branch adds one more element, an
                 // object holding the segmentation name. Example shape: [200,['u',…24
                 // values…],[30,"msg"]].
                 if(string.IsNullOrEmpty(SegmentationName)) 
                   responseContent += ",'" + (System.Web.HttpContext.Current.Session.Timeout * 60 * 1000).ToString() + "','" + ou + "','" + role + "','" + langdesc + "','" + ftlogin + "','" + enableTC + "','" + dwServerName + "','" + dwPortNo + "','" + dwVirtualDirName + "', '" + portletsAvailable + "', '" + encryptedPassword + "','" + userDescription.Replace("'", "\\\\'") + "', '" + launchMode + "', '" + intermPortalLaunch + "', '" + ssoEnabled + "', '" + isMuliColumnSort().ToString() + "']," + GetTickerData(user, outdesc, roledesc, langid) + "]";
                 else
                    responseContent += ",'" + (System.Web.HttpContext.Current.Session.Timeout * 60 * 1000).ToString() + "','" + ou + "','" + role + "','" + langdesc + "','" + ftlogin + "','" + enableTC + "','" + dwServerName + "','" + dwPortNo + "','" + dwVirtualDirName + "', '" + portletsAvailable + "', '" + encryptedPassword + "','" + userDescription.Replace("'", "\\\\'") + "', '" + launchMode + "', '" + intermPortalLaunch + "', '" + ssoEnabled + "', '" + isMuliColumnSort().ToString() + "']," + GetTickerData(user, outdesc, roledesc, langid) + ",[{SegmentationName:'" + SegmentationName + "'}]]";
              }
              oPlfSecUtility = null;
            }
            break;
          // "bpc" builds the top-level BPC menu and fills the context caches that the "component"
          // request relies on.
          case "bpc":
            responseContent = BuildBpcExt(oSessionManager, ContextObject);
            break;
          case "component":
            // Builds the sub-menu of the BPC named by the BPCID and BPCText fields set above.
            responseContent = BuildBpcComponentExt(oSessionManager, ContextObject);
            break;

          case "fav":
            responseContent = BuildFavourite(oSessionManager);
            break;
          case "categorymenu":
            responseContent = BuildCategoryMenu(oSessionManager, ContextObject);
            break;

          case "menumap":
            // Each wizard case passes the content type and a fixed request code; PlfEzeeWizard
            // produces the whole response.
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetch1");
            break;
          case "menusearch":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "menusearch");
            break;

          case "favorites":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetchb");
            break;
          //enable maintenance wizard  for maintaining showing / hiding of menu items
          case "menutag":
            // Same wizard hand-off, with the request code used for maintaining the visibility of
            // menu items.
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetchm");
            break;

          case "tag_validate":
            // The six tag content types map to options 0 through 5 of HandleTagItems, which reads
            // its other inputs from the query string.
            responseContent = HandleTagItems(0);
            break;
          case "gettagitems":
            responseContent = HandleTagItems(1);
            break;
          case "addtagitem":
            responseContent = HandleTagItems(2);
            break;
          case "removetagitem":
            responseContent = HandleTagItems(3);
            break;
          case "gettagcatitems":
            responseContent = HandleTagItems(4);
            break;
          case "gettagsrchitems":
            responseContent = HandleTagItems(5);
            break;
            

          case "fetch_mapped_favorites":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrftchct");
            break;
          case "save_mapped_favorites":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrsavefa");
            break;
          case "getdeflaunch":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetchp");
            break;
          case "setdeflaunch":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrsavepr");
            break; 
          //enable for user - roles
          case "getallroles":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetchr");
            break;

          case "getmsgcount":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrfetche");
            break;
          case "getsteplaunchflag":
            responseContent = oPlfWizardExtension.ExecuteWizardRequest(oSessionManager, ContextObject, contentType, "ezwmscrsrvalida");
            break;
        }
        return responseContent;
     }

    /// <summary>
    /// Reads ScrollerMessage.xml from the segment folder, or from PLF_DATA itself when no segment
    /// is set, and returns a two-element array of read interval and message. Any failure, such as a
    /// missing file, a null argument or a Msg without a value attribute, is swallowed, so the
    /// caller gets at least "[0,\"\"]".
    /// </summary>
    private string GetTickerData(string _user, string _ou, string _role, string _lang)
     {
        string SegmentationName = CommonFuncs.GetSegmentationName();
        string jsFormat = String.Empty;
        XmlDocument xmlDoc = new XmlDocument(); 
        XmlElement objElement = null;
        string strEnabled;
        string readInterval = "0";

        

        try
        {
          // Names in the file are compared exactly against this lower-cased user, so user entries
          // in the XML must be written in lower case to match.
          _user = _user.ToLower();
          _ou = _ou.ToLower();
          _role = _role.ToLower();
          _lang = _lang.ToLower();
          

          string strTickerDataFile = string.Empty ;

          if (!String.IsNullOrEmpty(SegmentationName) ) { strTickerDataFile = "~/PLF_DATA/" + SegmentationName + "/ScrollerMessage.xml";}
          else {strTickerDataFile = "~/PLF_DATA/ScrollerMessage.xml";}

          xmlDoc.Load(System.Web.HttpContext.Current.Server.MapPath(strTickerDataFile)); 

         if (xmlDoc.DocumentElement != null)
         {
            objElement = xmlDoc.DocumentElement;

            // Messages are read only when the root element has enabled="true"; any other value
            // leaves the defaults in place.
            strEnabled = objElement.GetAttribute("enabled");
            if (strEnabled == "true")
            {
               readInterval = objElement.GetAttribute("readInterval");

               XmlNode objuser = null;
               // The null check keeps the first users/user element whose name matches; later
               // duplicates are ignored.
               foreach (XmlElement userNode in objElement.SelectNodes("users/user"))
                  if (objuser == null && userNode.GetAttribute("name") == _user) objuser = userNode;
               // If no user-specific entry exists, the shared env element supplies the message.
               if (objuser == null)
                  objuser = objElement.SelectSingleNode("env");

               if( objuser != null)
               {
                  XmlNode objinfo = objuser.SelectSingleNode("info");

                  if(objinfo != null)
                  {
                     XmlNodeList objNodeList = objinfo.SelectNodes("Msg");
                     if (objNodeList != null && objNodeList.Count > 0)
                     {
                        XmlNode objNode;
                        // The loop visits every Msg element, but only the first one with a value
                        // is kept, because jsFormat is replaced only while it is still empty.
                        for (int i = 0; i < objNodeList.Count ; i++)
                        {
                           objNode = objNodeList[i];
                           if (objNode != null)
                           {
                              string strMsg = objNode.Attributes["value"].Value;
                              if (strMsg != null )
                              {
                                 if ( jsFormat == "" ) jsFormat = strMsg;
                              }
                           }
                        }
                     }
                  }
               }
            }


         }
        }
        catch (Exception)
        {
        }
        // Example: readInterval "30" and first message "Hello" give [30,"Hello"].
        return "[" + readInterval + ",\"" + jsFormat + "\"]";
     }

    /// <summary>
    /// Splits the user's favourite activities into two menus. Entries whose e-learning flag is not
    /// "YES" (case-insensitive) go to the favourites menu; entries flagged "YES" go to the recent
    /// menu, which has an extended launcher. Entries with an empty flag or an empty activity id are
    /// dropped.
    /// </summary>
    public string BuildFavourite(ISessionManager oSessionManager)
     {
        ISecurity oSecurity = oSessionManager.GetSecurityObject();      
        // The favourite count is cast to int; zero or fewer skips the whole block, so the method
        // returns just "##$##".
        int numFavorite = (int)oSecurity.GetNumFavoriteActivities();

        string fvBpcActivities = string.Empty;
        string rActivities = string.Empty;
        string fvStatus = "500";
        string rStatus = "500";
        string compName, actID, actDesc, ilboCode, bpcID, eLearningFlag, METype, features, assetId;
        int edkFlag;

        if (numFavorite > 0)
        {
          // Security-object indices are 1-based, so the loop runs from 1 through numFavorite
          // inclusive.
          for (long i = 1; i <= numFavorite; i++)
          {
            // Every ref argument starts empty again for each index, so a value from an earlier
            // favourite cannot carry into this one.
            compName = string.Empty;
            actID = string.Empty;
            actDesc = string.Empty;
            ilboCode = string.Empty;
            bpcID = string.Empty;
            eLearningFlag = string.Empty;
            METype = string.Empty;
            features = string.Empty;
            assetId = string.Empty;
            edkFlag = 0;

            oSecurity.GetFavoriteActivityEx(i, ref compName, ref bpcID, ref actID, ref actDesc, ref ilboCode, ref edkFlag, ref eLearningFlag, ref METype, ref assetId, ref features);

            if (!string.IsNullOrEmpty(eLearningFlag))
            {
                if (string.Compare(eLearningFlag, "YES", true) != 0 && !string.IsNullOrEmpty(actID))
                {
                    // The first entry sets the list and marks its status as 200; later entries are
                    // added with a leading comma.
                    if (String.IsNullOrEmpty(fvBpcActivities))
                    {
                        // edkFlag is an int, so the handler gets a numeric flag such as 0 or 1 as
                        // its last argument.
                        fvBpcActivities = "{text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivity('Favourites',\"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "', " + edkFlag.ToString().ToLower() + ");}}";
                        fvStatus = "200";
                    }
                    else
                    {
                        fvBpcActivities += ", {text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivity('Favourites',\"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "', " + edkFlag.ToString().ToLower() + ");}}";
                    }
                }
                else if (string.Compare(eLearningFlag, "YES", true) == 0 && !string.IsNullOrEmpty(actID))
                {
                    if (String.IsNullOrEmpty(rActivities))
                    {
                        // Recent entries call LaunchActivityEx, which also receives the METype,
                        // asset id and features values returned by the security object.
                        rActivities = "{text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivityEx('Recent Activities',\"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "', " + edkFlag.ToString().ToLower() + ", '" + METype + "', '" + assetId + "', '" + features + "');}}";
                        rStatus = "200";
                    }
                    else
                    {
                        rActivities += ", {text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivityEx('Recent Activities',\"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "', " + edkFlag.ToString().ToLower() + ", '" + METype + "', '" + assetId + "', '" + features + "');}}";
                    }
                }

                
            }
          }
          // Each list gets its status prefix and the $#$ separator, and is wrapped in a menu with
          // a fixed id. A list with no entries keeps status 500 and an empty items array.
          fvBpcActivities = fvStatus + "$#$new Ext.menu.Menu({id:'fav', items: [" + fvBpcActivities + "]})";
          rActivities = rStatus + "$#$new Ext.menu.Menu({id:'rec', items: [" + rActivities + "]})";
        }
        // Example with one favourite and no recent items: "200$#$new Ext.menu.Menu({id:'fav',
        // items: [{…}]})##$##500$#$new Ext.menu.Menu({id:'rec', items: []})".
        return fvBpcActivities + "##$##" + rActivities;
     }

    /// <summary>
    /// Reports whether the Multiline control type exposes a public ClearSort method. The profile
    /// response sends the answer as "True" or "False".
    /// </summary>
    public bool isMuliColumnSort()
    {
      bool blnResult;
      try
      {
        // Creates an instance from the assembly and type names through Activator, then unwraps the
        // handle. A missing assembly or type, or a throwing constructor, goes to the catch and
        // gives false.
        object _objM = System.Activator.CreateInstance("Norvano.VW.RT.Web.Core", "Norvano.VW.RT.Web.Controls.Multiline").Unwrap();
        Type _t = _objM.GetType();
        // GetMethod(string) finds public methods only. If ClearSort is overloaded, the call throws
        // AmbiguousMatchException, which also ends in the catch and gives false.
        MethodInfo _mi = _t.GetMethod("ClearSort");
        if (_mi != null)
          blnResult = true;
        else
          blnResult = false;
      }
      catch (Exception _ex)
      {
        this.LogMessage("Error in isMuliColumnSort : ", _ex.ToString());
        blnResult = false;
      }
      return blnResult;
    }

    /// <summary>
    /// Builds the top-level BPC menu. It loads the customization XML once per session, re-reads the
    /// raw BPC list on every call, emits one entry per BPC (replaced or suppressed by custom data),
    /// and appends the custom top-level menus. The result is a status, "$#$", and a
    /// menuBPC.add(...) call.
    /// </summary>
    public string BuildBpcExt(ISessionManager oSessionManager, IContext ContextObject)
     {

       string bpcActivity = string.Empty;
       string BpcStatus = "500";
       long bpcLoop = 0;
       long processCount = 0;
       string strBpcId = null, strBpcDesc = null, bpcUrl = null;
       XmlElement xmlRootNode = null;
       XmlElement xmlCustomRootNode = null;
       // The customization file is looked up only while BPC_CUSTXMLNODE is unset. Once one loads,
       // later calls reuse the cached element; if no file exists, each call looks again.
       var strSegmentationName = CommonFuncs.GetSegmentationName();
      //Customise menu track XML Node
       if (ContextObject.GetContextValue("BPC_CUSTXMLNODE") == null)
       {
        XmlDocument xmlDoc = new XmlDocument();

        try
        {
            var role = (string)ContextObject.GetContextValue("SCT_LOGINROLE");
           // When the role is empty, menuPath stays empty. File.Exists returns false for an empty
           // path, so control falls through to the default file.
           var menuPath = string.Empty;
              // Read menu custom file per role priority
              if (!string.IsNullOrEmpty(role))
              {

                    // A role-specific file named after the lower-cased role takes priority over
                    // the shared customization file.
                    if (!string.IsNullOrEmpty(strSegmentationName)) { menuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strSegmentationName + "/" + role.ToLower() + "_enterpiseincremental.xml"); }
                    else {menuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/" + role.ToLower() + "_enterpiseincremental.xml"); }
              }
              //if the role based file none exist just default menu customization file.
              if (!File.Exists(menuPath))
              {
                  if (!string.IsNullOrEmpty(strSegmentationName)) { menuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strSegmentationName + "/enterpiseincremental.xml"); }
                  else { menuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/enterpiseincremental.xml"); } 
              }

              // Load errors are swallowed, and nothing is cached in that case; the BPC entries are
              // then built without customization.
              if (File.Exists(menuPath))
              {
                  xmlDoc.Load(menuPath);
                  if (xmlDoc.DocumentElement != null)
                  {
                      xmlCustomRootNode = xmlDoc.DocumentElement; // Save Menu customization nodes for processing
                      ContextObject.SetContextValue("BPC_CUSTXMLNODE", xmlCustomRootNode);
                  }
              }
        }
        catch (Exception)
        {
          }
       }
       else
       {
        xmlCustomRootNode = (XmlElement)ContextObject.GetContextValue("BPC_CUSTXMLNODE");
       }
       // Clearing the key makes the next block run on every call, so the raw BPC XML is re-parsed
       // from the session or the security object each time the menu is built.
       ContextObject.SetContextValue("BPC_XMLNODE", null); // Removed custom cached BPC menus and left the raw menus intact
       if (ContextObject.GetContextValue("BPC_XMLNODE") == null)
       {
        XmlDocument xmlDoc = new XmlDocument();
        string strBpcInfo = string.Empty;

        // A missing or whitespace-only SCT_BPCLIST makes the code ask the security object for the
        // BPC info instead.
        if ((ContextObject.GetContextValue("SCT_BPCLIST") == null) || (ContextObject.GetContextValue("SCT_BPCLIST")).ToString().Trim().Length == 0)
        {
          ISecurity oSecurity = oSessionManager.GetSecurityObject();
          oSecurity.GetAllBPCInfo(ref strBpcInfo);

          if (!string.IsNullOrEmpty(strBpcInfo))
          {
            try
            {

              // The fragment is wrapped in a Menu element so LoadXml gets the single root it
              // requires; the list is then expected as a BPCLIST child.
              xmlDoc.LoadXml("<Menu>" + strBpcInfo + "</Menu>");
             
              if (xmlDoc.DocumentElement != null)
              {
                xmlRootNode = (XmlElement)xmlDoc.DocumentElement.SelectSingleNode("BPCLIST");

                if (xmlRootNode != null)
                  ContextObject.SetContextValue("BPC_XMLNODE", xmlRootNode);
              }
            }
            catch (Exception)
            {
            }
          }
        }
        else if (ContextObject.GetContextValue("SCT_BPCLIST") != null)
        {
          // The session copy is already a complete document; its list element is spelled BPCList.
          // XPath names are case-sensitive, so each source must use its own spelling.
          strBpcInfo = (string)ContextObject.GetContextValue("SCT_BPCLIST");
          try
          {
            xmlDoc.LoadXml(strBpcInfo);

            if (xmlDoc.DocumentElement != null)
            {
              xmlRootNode = (XmlElement)xmlDoc.DocumentElement.SelectSingleNode("BPCList");
              if (xmlRootNode != null)
                ContextObject.SetContextValue("BPC_XMLNODE", xmlRootNode);
            }
          }
          catch (Exception)
          {
          }
        }
       }

       if ((xmlRootNode == null) && (ContextObject.GetContextValue("BPC_XMLNODE") != null))
       {
        xmlRootNode = (XmlElement)ContextObject.GetContextValue("BPC_XMLNODE");
       }

       if (xmlRootNode != null)
       {

        XmlElement objCustBpc = null;
        XmlElement xmlBpc = null;

        // Only direct BPC children are processed; a BPC needs both an ID and a Desc attribute to
        // produce anything.
        XmlNodeList objNodeList = xmlRootNode.SelectNodes("BPC");
        string strResult = string.Empty;
        if (objNodeList != null && objNodeList.Count > 0)
        {
          processCount = objNodeList.Count;


          for (bpcLoop = 0; bpcLoop < processCount;bpcLoop++)
          {
            if (objNodeList[(int)bpcLoop] != null)
            {
              xmlBpc = (XmlElement)objNodeList[(int)bpcLoop];
              strBpcId = xmlBpc.GetAttribute("ID");
              strBpcDesc = xmlBpc.GetAttribute("Desc");
              if (!string.IsNullOrEmpty(strBpcId) && !string.IsNullOrEmpty(strBpcDesc))
              {

                if (xmlCustomRootNode != null)
                {
                  // Passing the id as RootId sends BuildNodeFromCustData straight to
                  // BuildCustomBpc. That call returns a replacement entry with the custom
                  // MenuText, or empty when the custom node is removed or has no text.
                  strResult = BuildNodeFromCustData(xmlRootNode, xmlCustomRootNode, "", "", "", strBpcId);
                  objCustBpc = (XmlElement)xmlCustomRootNode.SelectSingleNode("Menu[@MenuID='" + strBpcId + "']");
                }

                // The default entry is used only when there is no custom result and no custom node
                // at all. A custom node that yields nothing, for example one with Remove="1",
                // therefore hides the BPC. Ids take the form New::<id>::::true.
                if (String.IsNullOrEmpty(strResult) && objCustBpc == null)
                  strResult = "{id:'New::" + strBpcId + "::::true', hideOnClick:false, text: \"" + strBpcDesc + "\", menu:{ items:[ {text:'....'} ]} }";

                if (!String.IsNullOrEmpty(strResult))
                {
                  if (!String.IsNullOrEmpty(bpcActivity))
                    bpcActivity += ", ";

                  bpcActivity += strResult;
                }

                strResult = string.Empty;
                objCustBpc = null;
                // The status becomes 200 once any BPC has both attributes, even if custom data
                // then hid every entry.
                BpcStatus = "200";
              }

            }
          }
          // With no BPCID and no component, BuildNodeFromCustData selects Menu elements whose
          // ParentBPC is empty and appends them after the raw BPCs as custom top-level menus.
          if (xmlCustomRootNode != null)
            bpcActivity = BuildNodeFromCustData(xmlRootNode, xmlCustomRootNode, bpcActivity, "", "", "");
        }

        
       }
       else
       {
        // When no raw XML could be obtained, BPCs are listed directly from the security object
        // (indices from 1). These ids have no ::::true suffix and get no customization.
        ISecurity oSecurity = oSessionManager.GetSecurityObject();
        processCount = oSecurity.GetNumBPCs();

        for (bpcLoop = 1; bpcLoop <= processCount; bpcLoop++)
        {
			  oSecurity.GetBPC(bpcLoop, ref strBpcId, ref strBpcDesc, ref bpcUrl);
        if (!string.IsNullOrEmpty(bpcActivity)) bpcActivity += ", ";
              bpcActivity = bpcActivity + "{id:'New::" + strBpcId + "', hideOnClick:false, text: \"" + strBpcDesc + "\", menu:{items:[ {text:'....'} ]} }";
          BpcStatus = "200";
        }
       }
       // Example: "200$#$ menuBPC.add({id:'New::B1::::true', …}, {…})". With no BPCs the result is
       // "500$#$ menuBPC.add()".
       bpcActivity = BpcStatus + "$#$ menuBPC.add(" + bpcActivity + ")";
      return bpcActivity;
     }

    /// <summary>
    /// Runs one smart-tag operation through RSearch, chosen by _handleOption: 0 keys, 1 get, 2 add,
    /// 3 remove, 4 category list, 5 document search. Inputs come from the query string and, for
    /// options 1 to 3, from an XML request body. Errors come back as message text rather than
    /// exceptions.
    /// </summary>
    public string HandleTagItems(int _handleOption)
    {

      string compName = string.Empty;
      string actID = string.Empty;
      string ilboCode = string.Empty;
      string outFormat = string.Empty;
      string ouInstanceId = string.Empty;
      string strUserKey = string.Empty;
      string searchTagValue = string.Empty;
      string tagType = string.Empty;
      string tagVal = string.Empty;
      string strTagScope = "pb";
      string strTagCategory = string.Empty;
      string strTagID = string.Empty;
      string tagRequestData = string.Empty;
      string role = string.Empty;
      string strTenantCode = string.Empty;
      string jsonTagItems = string.Empty;


      int ouInstance;
      XmlDocument _doc = new XmlDocument();
      XmlNodeList _nodes;
      XmlElement _xenum;
      StreamReader _rdr;
      SortedDictionary<string, string> _tagkeys = new SortedDictionary<string, string>();

      // Query values are lower-cased here. A missing response format defaults to json below.
      outFormat = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_RESPFORMAT"] ?? string.Empty).ToLower();
      compName = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_COMPONENT"] ?? string.Empty).ToLower();
      actID = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_ACTIVITY"] ?? string.Empty).ToLower();
      ilboCode = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_ILBO"] ?? string.Empty).ToLower();
      strUserKey = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_USER"] ?? string.Empty).ToLower();
      ouInstanceId = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_OUINSTANCEID"] ?? string.Empty).ToLower();

      if (string.IsNullOrEmpty(outFormat))
        outFormat = "json";
        
      RSearch _rs = new RSearch();

      _rs.format = outFormat;
      _rs.ComponentCode = compName;
      _rs.ActivityCode = actID;
      _rs.ILBOCode = ilboCode;

      ouInstance = 0;
      _rs.user = strUserKey;
      // If ouInstanceId is not a number, TryParse leaves ouInstance at 0, so the search runs with
      // OU instance 0.
      Int32.TryParse(ouInstanceId, out ouInstance);
      _rs.ouinstance = ouInstance;
      // Role and tenant code are never set from the request, so RSearch always receives empty
      // strings for both.
      _rs.role = role;
      _rs.TenantCode = strTenantCode;

      try
      {
        switch (_handleOption)
        {
           // Option 0 needs no body and no entity; it returns the tag keys in the requested
           // format.
           case 0: jsonTagItems = _rs.GetSmartTagKeys();
              break;

           case 1:
           case 2:
           case 3:
              {
                 // Validate Input stream for valid tag keypairs
                 tagType = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_ENTITY"].ToString().ToLower();

                 // Options 1 to 3 need RVWRTQS_ENTITY. If it is absent, calling ToString on null
                 // throws into the outer catch, and that exception's message becomes the response.
                 try
                 {

                   // The stream is rewound first, so the body can be read even if something
                   // earlier in the request already read it.
                   System.Web.HttpContext.Current.Request.InputStream.Position = 0;
                    _rdr = new StreamReader(System.Web.HttpContext.Current.Request.InputStream);
                    tagRequestData = _rdr.ReadToEnd();

                    _doc.LoadXml(tagRequestData);

                    if (_doc.DocumentElement != null)
                    {
                      // The first tagkeys element anywhere in the body supplies the keys. If there
                      // is none, dereferencing the null result throws into the inner catch.
                      _xenum = (XmlElement)_doc.DocumentElement.SelectSingleNode("//tagkeys");
                      _nodes = _xenum.ChildNodes;
                      if (_nodes != null && _nodes.Count > 0)
                      {
                        for (int i = 0; i < _nodes.Count; i++)
                        {
                          _xenum = (XmlElement)_nodes[i];
                          if (_xenum != null)
                          {
                            // Each child gives a name from n and a value from v. A repeated name
                            // makes Add throw, and a child that is not an element fails the cast;
                            // both reach the inner catch. SortedDictionary keeps the keys in
                            // ordinal-comparer order.
                            _tagkeys.Add(_xenum.GetAttribute("n"), _xenum.GetAttribute("v"));
                          }
                        }
                      }
                    }
                    else
                    {
                      jsonTagItems = "Invalid request data. Unable to proceed";
                      LogMessage("HandleTagItems [ " + _handleOption + " ]", jsonTagItems);
                      return jsonTagItems;
                    }


                    switch (_handleOption)
                    {
                         case 1:
                           // Option 1 returns the tags stored for the entity under the parsed
                           // keys.
                           jsonTagItems = _rs.GetSmartTag(tagType, _tagkeys);
                           break;
                         case 2:
                           tagVal = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_TAGVAL"].ToString();
                           strTagScope = (System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_TAGSCOPE"] ?? string.Empty).ToLower();
                           // Scope is limited to "pr" or "pb"; any other value, or none, becomes
                           // "pb".
                           if (string.IsNullOrEmpty(strTagScope) || (strTagScope != "pr" && strTagScope != "pb")) strTagScope = "pb";
                           jsonTagItems = _rs.PutSmartTag(tagType, _tagkeys, tagVal, strTagScope);
                           // After a successful put, the response is replaced with a fresh fetch,
                           // so the client receives the updated tag list instead of the put
                           // result.
                           if (_rs.RSearchStatus)
                             jsonTagItems = _rs.GetSmartTag(tagType, _tagkeys);
                           break;
                         case 3:
                           strTagID = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_TAGID"].ToString();
                           // The remove call runs in xml format. On success the format is restored
                           // before re-fetching, so the final list comes back in the client's
                           // format.
                           _rs.format = "xml";
                           jsonTagItems = _rs.RemoveSmartTag(tagType, strTagID);
                           if (_rs.RSearchStatus)
                           {
                             _rs.format = outFormat;
                             jsonTagItems = _rs.GetSmartTag(tagType, _tagkeys);
                           }
                           break;
                    }
                 }
                 catch (Exception ex0)
                 {
                   // The error text includes the exception message, the raw body and the parsed
                   // root XML, separated by "<><>" markers.
                   jsonTagItems = "Error getting Tag Items 1 - " + ex0.Message + "<><>" + tagRequestData + "<><>" + (_doc.DocumentElement != null ? _doc.DocumentElement.OuterXml : string.Empty) + "<><>";
                   LogMessage("HandleTagItems [ " + _handleOption + " ]", jsonTagItems);
                   return jsonTagItems;
                 }

                 break;
              }
           case 4:
              strTagCategory = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_CATNAME"].ToString();
              Int32.TryParse(ouInstanceId, out ouInstance);
              // Option 4 lists the tags in the category named by RVWRTQS_CATNAME.
              jsonTagItems = _rs.GetSmartTagList(strTagCategory);
              break;

           case 5:
              tagType = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_ENTITY"].ToString().ToLower();
              searchTagValue = System.Web.HttpContext.Current.Request.QueryString["RVWRTQS_SRCHTAGVAL"].ToString();
              // Option 5 always searches in xml format, whatever format the client asked for.
              _rs.format = "xml";
              jsonTagItems = _rs.GetSmartTagDocs(tagType, searchTagValue);
              break;
        }
      }
      catch (Exception ex1)
      {
        jsonTagItems = ex1.Message;
        LogMessage("HandleTagItems [ " + _handleOption + " ]", jsonTagItems);
        return jsonTagItems;
      }

      return jsonTagItems;
    }
    /// <summary>
    /// Builds the category menu as an array of category objects, each with its launchable items.
    /// The category file is chosen by language, and the raw BPC list is refreshed into the context
    /// along the way. Without SCT_BPCLIST the method returns the empty string.
    /// </summary>
    public string BuildCategoryMenu(ISessionManager oSessionManager, IContext ContextObject)
    {
      string jsonCategories = string.Empty;
      //XML Node
      XmlElement xmlRootNode = null;
      XmlElement xmlCategoryRootNode = null;
      string strSegmentationName = CommonFuncs.GetSegmentationName();
      string strCategoryMenuPath = string.Empty;
      XmlDocument xmlDoc = new XmlDocument();
      // Language id "1" uses CategoryMenu.xml; any other id uses CategoryMenu_<id>.xml in the same
      // folder.
      string locale = (string)ContextObject.GetContextValue("SCT_LOGINLANGID");  
      if(locale=="1"){
        if(!String.IsNullOrEmpty(strSegmentationName)){  strCategoryMenuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strSegmentationName + "/CategoryMenu.xml");}
        else {strCategoryMenuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/CategoryMenu.xml");}
      }
      else{
        if(!String.IsNullOrEmpty(strSegmentationName)){  strCategoryMenuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/" + strSegmentationName + "/CategoryMenu_"+locale+".xml");}
        else {strCategoryMenuPath = HttpContext.Current.Server.MapPath("~/PLF_DATA/CategoryMenu_"+locale+".xml");}
      }
      if (File.Exists(strCategoryMenuPath))
      {
        // This load sits outside any try, so a malformed category file throws out of the method.
        xmlDoc.Load(strCategoryMenuPath);
        if (xmlDoc.DocumentElement != null)
        {
          xmlCategoryRootNode = xmlDoc.DocumentElement; // Save the category menu nodes
          // The root is cached under BPC_CATMENU every time the file loads.
          ContextObject.SetContextValue("BPC_CATMENU", xmlCategoryRootNode);
        }
      }
      // Fetching Raw Menu !

      if (ContextObject.GetContextValue("SCT_BPCLIST") != null)
      {

          // Re-parses the session BPC list into BPC_XMLNODE, refreshing the cache that
          // BuildBpcComponentExt reads. Parse errors are swallowed.
          string strBpcInfo = string.Empty;
          XmlDocument bpcDoc = new XmlDocument();
          strBpcInfo = (string)ContextObject.GetContextValue("SCT_BPCLIST");
          try
          {
            bpcDoc.LoadXml(strBpcInfo);

            if (bpcDoc.DocumentElement != null)
            {
              xmlRootNode = (XmlElement)bpcDoc.DocumentElement.SelectSingleNode("BPCList");
              if (xmlRootNode != null) ContextObject.SetContextValue("BPC_XMLNODE", xmlRootNode);
            }
          }
          catch (Exception)
          {
          }


      //Merging JSON File with Raw Menu
      XmlNodeList nodeCategory = xmlDoc.SelectNodes("//category");
      // Categories come from the category document, not from the BPC list. If no category file
      // loaded, the document is empty and the result is "[]".
      jsonCategories = "[";
      for (int i = 0; i < nodeCategory.Count; i++)
      {
        XmlNode category = nodeCategory[i];
        // Every category element needs name and img attributes, and every child needs text, comp,
        // activity, ilbo and edk. A missing attribute throws from here, since this code is outside
        // any try.
        jsonCategories = jsonCategories + "{d: '" + category.Attributes["name"].Value +"', img: '" + category.Attributes["img"].Value +"', k: '" + category.Attributes["name"].Value + "', store:[";
        for (int j = 0; j < category.ChildNodes.Count; j++)
        {
          XmlNode categoryItem = category.ChildNodes[j];
          string launchMode = "";
          // edk "y" (any case) sends true as the sixth LaunchActivity argument, otherwise false.
          // The item text is used as both the caption and the title argument.
          if(categoryItem.Attributes["edk"].Value.ToLower() == "y")
          launchMode = "function(){plfState.LaunchActivity('" + categoryItem.Attributes["text"].Value + "','" + categoryItem.Attributes["text"].Value + "', '" + categoryItem.Attributes["comp"].Value + "', '" + categoryItem.Attributes["activity"].Value + "', '" + categoryItem.Attributes["ilbo"].Value + "',true,'','',true);}";
          else
            launchMode = "function(){plfState.LaunchActivity('" + categoryItem.Attributes["text"].Value + "','" + categoryItem.Attributes["text"].Value + "', '" + categoryItem.Attributes["comp"].Value + "', '" + categoryItem.Attributes["activity"].Value + "', '" + categoryItem.Attributes["ilbo"].Value + "',false,'','',true);}";
          jsonCategories = jsonCategories + "{catkey: '" + category.Attributes["name"].Value + "', desc: '" + categoryItem.Attributes["text"].Value + "', name: '" + categoryItem.Attributes["text"].Value + "', handler: " + launchMode + "}";
          // Commas go between items and between categories but not after the last one. Example for
          // one category with one item: [{d: 'Sales', img: 'i.png', k: 'Sales', store:[{catkey:
          // 'Sales', …, handler: function(){…}}]}].
          if (j != category.ChildNodes.Count - 1)
              jsonCategories = jsonCategories + ",";
        }
        if (i != nodeCategory.Count - 1)
            jsonCategories = jsonCategories + "]},";
        else
            jsonCategories = jsonCategories + "]}";
       }
       jsonCategories = jsonCategories + "]";
      }

      return jsonCategories;
    }

    // This method will update responeContent with the custom menu sorted in the order opted for.
    private string BuildNodeFromCustData(XmlElement BpcRootNode, XmlElement customBpcNode, string responseContent, string BPCID, string compName, string RootId)
    {
        // The mode follows from which arguments are set. RootId returns a single BPC replacement.
        // BPCID with compName selects component-level additions. BPCID alone selects the BPC's own
        // custom node, or its unparented additions. Neither selects the top-level custom menus.
        // Any exception ends processing and returns whatever responseContent held at that point.
        try
        {
            if (customBpcNode != null)
            {

                XmlNodeList custBpcNodes = null;
                XmlNode custBpcNode = null;
                #region "Get Custom BPC Node"
                if (!string.IsNullOrEmpty(RootId))
                {
                    return BuildCustomBpc(BpcRootNode, customBpcNode, "", "", "", RootId);
                }

                // Component mode matches on both the parent BPC and the parent component, so these
                // nodes attach only inside that component's sub-menu.
                if (!string.IsNullOrEmpty(BPCID) && !string.IsNullOrEmpty(compName))
                    custBpcNodes = customBpcNode.SelectNodes("Menu[@ParentBPC='" + BPCID + "' and @ParentComponent='" + compName + "']");
                else if (!string.IsNullOrEmpty(BPCID))
                {
                    // A custom node with children for this BPC is used as the source, and a
                    // separator goes before it unless Replace="1". Replace means the custom items
                    // stand alone, so no separator is needed.
                    XmlElement BPCCustNode = ((XmlElement)customBpcNode.SelectSingleNode("Menu[@MenuID='" + BPCID + "']"));
                    if (BPCCustNode != null)
                        if (BPCCustNode.ChildNodes.Count > 0)
                        {
                            custBpcNodes = customBpcNode.SelectNodes("Menu[@MenuID='" + BPCID + "']");
                            if (BPCCustNode.GetAttribute("Replace") != "1")
                            {
                                if (!string.IsNullOrEmpty(responseContent))
                                    responseContent = responseContent + ",new Ext.menu.Separator()";
                            }
                        }
                    // When the BPC has no custom node with children, this picks the custom menus
                    // attached to the BPC with an empty ParentComponent.
                    if (custBpcNodes == null || (custBpcNodes != null && custBpcNodes.Count == 0))
                        custBpcNodes = customBpcNode.SelectNodes("Menu[@ParentBPC='" + BPCID + "' and @ParentComponent='']");

                }
                else
                    custBpcNodes = customBpcNode.SelectNodes("Menu[@ParentBPC='']");
                #endregion


                string custBpcNodeId = "";
                string parentName = string.Empty;
                if (custBpcNodes != null && custBpcNodes.Count > 0)
                {
                    for (int count = 0; count < custBpcNodes.Count; count++)
                    {
                        custBpcNode = custBpcNodes[count];
                        if (custBpcNode != null)
                        {
                            if (custBpcNode.ChildNodes.Count > 0)
                            {
                                // Without a BPCID the code is building the top-level menu, so each
                                // parent node becomes a lazy-loading custom BPC entry rather than
                                // an expanded sub-menu.
                                if (string.IsNullOrEmpty(BPCID))
                                {
                                    #region "Building Custom BPCs"
                                    parentName = custBpcNode.Attributes["MenuText"].Value;
                                    if (!string.IsNullOrEmpty(parentName))
                                    {

                                        custBpcNodeId = custBpcNode.Attributes["MenuID"].Value;

                                        if (responseContent != string.Empty)
                                        {
                                            // The first custom BPC after the raw ones is preceded
                                            // by a separator. Once an isCustom marker is present,
                                            // later ones are separated by a comma only.
                                            if (responseContent.IndexOf("isCustom:'true'") == -1)
                                                responseContent = responseContent + ",new Ext.menu.Separator(),";
                                            else
                                                responseContent = responseContent + ",";
                                        }

                                        // A MenuID of "--seperator--" (any case) emits a plain
                                        // separator instead of a menu entry.
                                        if (custBpcNodeId.ToLower( ) == "--seperator--")
                                          responseContent = responseContent + "new Ext.menu.Separator()";
                                        else
                                          responseContent = responseContent + "{isCustom:'true', id:'New::" +  custBpcNodeId + "::::true', hideOnClick:false, text: \"" + parentName + "\", menu:{ items:[ {text:'....'} ]} }";
                                    }
                                    #endregion

                                }
                                else
                                {
                                    #region "Inner Control"
                                    // Each child with its own children becomes a component-style
                                    // sub-menu whose leaves are built by BuildCustomActivity. A
                                    // childless child becomes a direct activity.
                                    for (int i = 0; i < custBpcNode.ChildNodes.Count; i++)
                                    {
                                        custBpcNodeId = custBpcNode.ChildNodes[i].Attributes["MenuID"].Value;
                                        parentName = custBpcNode.ChildNodes[i].Attributes["MenuText"].Value;
                                        string childNodeContent = string.Empty;
                                        if (!string.IsNullOrEmpty(responseContent) && !responseContent.EndsWith(","))responseContent = responseContent + ",";
                                        if (custBpcNode.ChildNodes[i].ChildNodes.Count > 0)
                                        {
                                            responseContent = responseContent + "{hideDelay:50, cn:'" + custBpcNodeId + "', text: '" + parentName + "', hideOnClick:false, menu:{items:[";

                                            string responseContentChild = string.Empty;
                                            for (int j = 0; j < custBpcNode.ChildNodes[i].ChildNodes.Count; j++)
                                            {
                                                childNodeContent = BuildCustomActivity(BpcRootNode, custBpcNode.ChildNodes[i].ChildNodes[j], "", "", "", "");

                                                if (!string.IsNullOrEmpty(childNodeContent))
                                                {
                                                    if (!string.IsNullOrEmpty(responseContentChild)) responseContentChild += ",";
                                                    responseContentChild += childNodeContent;
                                                }
                                            }

                                            // A sub-menu with no launchable leaves gets a "...."
                                            // placeholder, so the client never receives an empty
                                            // items array.
                                            if (string.IsNullOrEmpty(responseContentChild))
                                                responseContentChild = "{isCustom:'true', hideDelay:50, text:'....', leaf : true}";

                                            responseContent = responseContent + responseContentChild + "]}}";

                                        }
                                        else
                                        {
                                            childNodeContent = BuildCustomActivity(BpcRootNode, custBpcNode.ChildNodes[i], "", "", "", "");
                                            if (!string.IsNullOrEmpty(childNodeContent))
                                              responseContent = responseContent + childNodeContent;

                                        }
                                    }

                                    if (!string.IsNullOrEmpty(responseContent))
                                    {
                                        // The wrapper is added only when the text does not already
                                        // contain a menu constructor. Output from the Replace path
                                        // starts empty and so gets wrapped here, which is why
                                        // BuildBpcComponentExt can return it directly as a
                                        // complete menu.
                                        if (responseContent.IndexOf("new Ext.menu.Menu({items:[") == -1)
                                            responseContent = "new Ext.menu.Menu({items:[" + responseContent + "]})";
                                    }
                                    else
                                      responseContent = "new Ext.menu.Menu({items:[{hideDelay:50, text:'....', leaf : true}]})";
                                    #endregion
                                }
                            }
                            else // Custom Mus at same level are included here for a CustomBPC
                            {
                              // A childless node is a single custom activity at the current level.
                              // SepReq="n" (any case) joins it with only a comma instead of a
                              // separator.
                              string recordContent = BuildCustomActivity(BpcRootNode, custBpcNode, "", "", "", "");
                              XmlElement xmlElement = (XmlElement)custBpcNode;
                              string strExcludeOperation = xmlElement.GetAttribute("SepReq");

                              if (!string.IsNullOrEmpty(recordContent))
                              {
                                if (responseContent != string.Empty)
                                {
                                  if (strExcludeOperation.ToLower() != "n")
                                    responseContent = responseContent + ",new Ext.menu.Separator(),";
                                  else
                                    responseContent = responseContent + ",";
                                }

                                responseContent += recordContent;
                              }

                              // This case check reads the MenuID attribute through a null test, so
                              // a leaf without MenuID keeps the id value from an earlier node.
                              if (custBpcNode.Attributes["MenuID"] != null) custBpcNodeId = custBpcNode.Attributes["MenuID"].Value;
                              if (custBpcNodeId.ToLower() == "--seperator--")
                              {
                                  if (responseContent.EndsWith(","))
                                      responseContent = responseContent + "new Ext.menu.Separator()";
                                  else
                                    responseContent = responseContent + ",new Ext.menu.Separator()";
                              }

                            }
                        }
                    }
                }

            }
        }
        catch (Exception)
        {
        }
        return responseContent;
    }

    /// <summary>
    /// Only the RootId form is handled. For each Menu whose MenuID equals RootId and whose MenuText
    /// is non-empty, it emits a lazy-loading BPC entry with that text unless Remove="1". In every
    /// other case, including an exception, it returns the empty string.
    /// </summary>
    private string BuildCustomBpc(XmlElement BpcRootNode, XmlElement customBpcNode, string responseContent, string BPCID, string compName, string RootId)
    {
        try
        {
            string strRemove = string.Empty;
            if (customBpcNode != null)
            {

                XmlNodeList custBpcNodes = null;
                XmlNode custBpcNode = null;

                #region "Get Custom BPC Node"
                if (!string.IsNullOrEmpty(RootId))
                {
                    responseContent = string.Empty;
                    custBpcNodes = customBpcNode.SelectNodes("Menu[@MenuID='" + RootId + "']");
                    if (custBpcNodes != null && custBpcNodes.Count > 0)
                    {
                        for (int i = 0; i < custBpcNodes.Count; i++)
                        {
                            custBpcNode = custBpcNodes[i];
                            // strRemove takes its value from a Remove attribute only when one is
                            // present and non-empty.
                            if (custBpcNode.Attributes["Remove"] != null && !string.IsNullOrEmpty(custBpcNode.Attributes["Remove"].Value)) strRemove = custBpcNode.Attributes["Remove"].Value;
                            if (custBpcNode != null && !string.IsNullOrEmpty(custBpcNode.Attributes["MenuText"].Value))
                            {
                                if (strRemove != "1")
                                {
                                    if (responseContent != string.Empty)
                                        responseContent = responseContent + ", ";
                                    responseContent = responseContent + "{id:'New::" + RootId + "::::true', hideOnClick:false, text: \"" + custBpcNode.Attributes["MenuText"].Value + "\", menu:{ items:[ {text:'....'} ]} }";
                                }
                            }
                        }
                    }
                    return responseContent;
                }
                #endregion
            }
        }
        catch (Exception)
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Turns one custom menu node into a launchable leaf, but only when the target activity exists
    /// in the raw BPC XML under the named component, in any BPC. Custom items for activities the
    /// user lacks therefore disappear. A separator node gives a separator; anything else, or an
    /// exception, gives the empty string.
    /// </summary>
    private string BuildCustomActivity(XmlElement BpcRootNode, XmlNode customBpcNode, string responseContent, string BPCID, string compName, string RootId)
    {
        try
        {

            if (customBpcNode != null)
            {
                XmlElement objActivity = null;
                XmlElement custBpcNew = (XmlElement)customBpcNode;

                // custNode, cannot be null at this point.
                string ActText = custBpcNew.GetAttribute("MenuText");
                string CompID = custBpcNew.GetAttribute("TargetComponent");
                string ActivityID = custBpcNew.GetAttribute("TargetActivity");
                string ILBOID = custBpcNew.GetAttribute("TargetUI");
                string MenuID = custBpcNew.GetAttribute("MenuID");
                string EDK = custBpcNew.GetAttribute("EDK");
                // TargetActivity, MenuText and TargetUI must all be non-empty; TargetComponent is
                // checked only through the lookup below.
                if (!string.IsNullOrEmpty(ActivityID) && !string.IsNullOrEmpty(ActText) && !string.IsNullOrEmpty(ILBOID))
                {

                    objActivity = (XmlElement)BpcRootNode.SelectSingleNode("BPC/Component[@CompName='" + CompID + "']/Activity[@ActID='" + ActivityID + "']");
                    if (objActivity != null)
                    {
                        // EDK "y" (any case) sets the last launch argument to true. The caption
                        // argument is the BPCText field, so it matches the BPC whose sub-menu is
                        // being built.
                        if (EDK.ToLower() == "y") //Enterprise Development Kit Program
                            return "{isCustom:'true', hideDelay:50, text:\"" + ActText + "\", handler:function(){plfState.LaunchActivity(\"" + BPCText + "\",\"" + ActText + "\", '" + CompID + "', '" + ActivityID + "', '" + ILBOID + "',true);}, leaf : true}";
                        else //Normal ERS Application but with Runtime arguments.
                            return "{isCustom:'true', hideDelay:50, text:\"" + ActText + "\", handler:function(){plfState.LaunchActivity(\"" + BPCText + "\",\"" + ActText + "\", '" + CompID + "', '" + ActivityID + "', '" + ILBOID + "',false);}, leaf : true}";

                    }
                }
                if (MenuID.ToLower() == "--seperator--" || ActText.ToLower() == "--seperator--")
                    return "new Ext.menu.Separator()";
                
            }
        }
        catch (Exception)
        {
        }
        return string.Empty;
    }
     /// <summary>
     /// Builds the sub-menu of the current BPC: one entry per component, each holding its
     /// activities, with custom removals and additions applied at the BPC, component and activity
     /// levels. It uses the context caches that BuildBpcExt fills; without BPC_XMLNODE it lists
     /// permitted components from the security object instead.
     /// </summary>
     public string BuildBpcComponentExt(ISessionManager oSessionManager, IContext ContextObject)
     {
       string actID = null, actDesc = null, ilboCode = null;
       string bpcActivity = string.Empty;
       string compName = string.Empty;
       string compDesc = string.Empty;
       XmlElement xmlRootNode = null;
       XmlElement xmlCustomRootNode = null;

       if (ContextObject.GetContextValue("BPC_XMLNODE") != null)
         xmlRootNode = (XmlElement)ContextObject.GetContextValue("BPC_XMLNODE");
       if (ContextObject.GetContextValue("BPC_CUSTXMLNODE") != null)
         xmlCustomRootNode = (XmlElement)ContextObject.GetContextValue("BPC_CUSTXMLNODE");

       if (xmlRootNode != null)
       {
        XmlNodeList objNodeList = null;
        XmlNode objNode = null;
        XmlNode objChild = null;
        int iLoop = 0;
        int iChildLoop = 0;
        string isEdk = "false";
        string actNodeID;
        string strRemove;
        XmlElement xmlBpc;

        // First process the custome node.
        if (xmlCustomRootNode != null)
        {
          // Replace="1" on this BPC's custom node makes the custom items take the place of the
          // standard ones. If that produces nothing, the standard build below runs instead.
          XmlElement objCustBpc = (XmlElement)xmlCustomRootNode.SelectSingleNode("Menu[@MenuID='" + BPCID + "']");
          if (objCustBpc != null)
          {
            // Check if the flag replace is marked for current bpc-menu
            // Replace flag "1" indicates that the out of box activities need to be removed or else it will stay and the custom ones will be appended
            if (objCustBpc.GetAttribute("Replace") == "1")
              {
                bpcActivity = BuildNodeFromCustData(xmlRootNode, xmlCustomRootNode, "", BPCID, "", "");
                if (!String.IsNullOrEmpty(bpcActivity))
                  return bpcActivity;
              }
          }
        }
        // The raw BPC may be missing, for example for a BPC that exists only in the custom file.
        // In that case, and without a Replace result, the method returns the empty string.
        xmlBpc = (XmlElement)xmlRootNode.SelectSingleNode("BPC[@ID='" + BPCID + "']");// Base menu nodes can be null due to custom menu inject

        if (xmlBpc != null)
        {
          //Validate for language context shift. if the bpc does not match then quit.
          this.BPCText = System.Web.HttpUtility.HtmlDecode(this.BPCText.ToLower());
          // BPCText is HTML-decoded and lower-cased, and the field keeps that form for the launch
          // handlers below. A mismatch with the lower-cased Desc, such as after a language change,
          // returns a 500 error array instead of a menu.
          if (this.BPCText != xmlBpc.Attributes[ "Desc"].Value.ToLower())
            return "[500,'Unable to process user request or requested meta data is invalid, please try again.']";

          objNodeList = xmlBpc.SelectNodes("Component");

          if (objNodeList != null)
          {
            //Main island container
            bpcActivity += "new Ext.menu.Menu({items:["; 

            // Components with no child activities are skipped before any text is written.
            for (iLoop = 0; iLoop < objNodeList.Count; iLoop++)
            {
              objNode = objNodeList[iLoop];
              if (objNode != null)
              {

                if (objNode.ChildNodes.Count == 0)
                  continue;

                // Read Component
                compName = objNode.Attributes["CompName"].Value;
                // Both CompName and CompDesc attributes must exist, since .Value is read without a
                // null check; empty values skip the component.
                compDesc = objNode.Attributes["CompDesc"].Value;

                if (!string.IsNullOrEmpty(compName) && !string.IsNullOrEmpty(compDesc))
                {

                  #region "CustomMenu LV2 ISLAND RULE"
                  if (xmlCustomRootNode != null)
                  {
                    // A custom Menu whose MenuID equals the component name and has Remove="1"
                    // hides the whole component.
                    XmlElement objCustComp = (XmlElement)xmlCustomRootNode.SelectSingleNode("Menu[@MenuID='" + compName + "']");
                    if (objCustComp != null)
                    {
                      strRemove = string.Empty;
                      if (objCustComp.Attributes["Remove"] != null && !string.IsNullOrEmpty(objCustComp.Attributes["Remove"].Value))
                        strRemove = objCustComp.Attributes["Remove"].Value;
                      if (strRemove == "1")
                        continue;
                    }
                  }

                  #endregion

                  // Checking for a trailing "[" means the first emitted component gets no leading
                  // comma, even when earlier components were skipped.
                  if (iLoop != 0 && !bpcActivity.EndsWith("["))bpcActivity += ",";
                  bpcActivity = bpcActivity + "{hideDelay:50, cn:'" + compName.ToLower() + "', text: '" + compDesc + "', hideOnClick:false, menu:{items:[";
                  #region "Build Activity Loop"
                  for (iChildLoop = 0; iChildLoop < objNode.ChildNodes.Count; iChildLoop++)
                  {
                    objChild = objNode.ChildNodes[iChildLoop];
                    if (objChild != null)
                    {

                      actID = objChild.Attributes["ActID"].Value;
                      actDesc = objChild.Attributes["ActDesc"].Value;
                      ilboCode = objChild.Attributes["ilbocode"].Value;
                      isEdk = objChild.Attributes["IsEdk"].Value;
                      // Raw activities carry NodeId, but the custom lookup below uses NodeID.
                      // Attribute names are case-sensitive, so each file keeps its own spelling.
                      actNodeID = objChild.Attributes["NodeId"].Value; //Custom menus' child node is queried by NodeID

                      // "1" becomes true. Any other value goes into the handler lower-cased as it
                      // is, for example "0".
                      if (isEdk == "1") isEdk = "true";

                      //Custome menu Lvl 3/4 rule (onward)
                      if (xmlCustomRootNode != null)
                      {
                        // A custom Menu with a matching NodeID and Remove="1" hides this activity.
                        XmlElement objCustActivity = (XmlElement)xmlCustomRootNode.SelectSingleNode("Menu[@NodeID='" + actNodeID + "']");
                        if (objCustActivity != null)
                        {
                          strRemove = string.Empty;
                          if (objCustActivity.Attributes["Remove"] != null && !string.IsNullOrEmpty(objCustActivity.Attributes["Remove"].Value))
                            strRemove = objCustActivity.Attributes["Remove"].Value;
                          if (strRemove == "1")
                            continue;
                        }
                      }

                      // Activities without an id or an ILBO code are left out. The comma rule is
                      // the same as for components, so skipped activities leave no stray
                      // separators.
                      if (!string.IsNullOrEmpty(actID) && !string.IsNullOrEmpty(ilboCode))
                      {
                        if (iChildLoop != 0 && !bpcActivity.EndsWith("[")) bpcActivity += ",";

                        bpcActivity = bpcActivity + "{hideDelay:50, text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivity(\"" + BPCText + "\", \"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "'," + isEdk.ToLower() + ");}, leaf : true}";
                      }
                    }
                  }
                  
                  #endregion

                  //Custome menu Lvl 1/2
                  if (xmlCustomRootNode != null)
                    bpcActivity = BuildNodeFromCustData(xmlRootNode, xmlCustomRootNode, bpcActivity, BPCID, compName, "");

                  // Component-level custom items are added before this close; the BPC-level ones
                  // follow after the loop. Both calls pass text that already holds a menu
                  // constructor, so BuildNodeFromCustData adds no second wrapper.
                  bpcActivity += "]} }";
                }
              }
            }

            //Custome menu Lvl 1
            if (xmlCustomRootNode != null)
              bpcActivity = BuildNodeFromCustData(xmlRootNode, xmlCustomRootNode, bpcActivity, BPCID, "", "");

            // closing Main island
            bpcActivity += "]})";
          }
        }
       }
       else
       {
        // Without cached raw XML, every permitted component is listed (indices from 1), whatever
        // the BPCID. No custom data is applied.
        ISecurity oSecurity = oSessionManager.GetSecurityObject();
        long permittedComponentsCount = oSecurity.GetNumPermittedComponents();
        long permittedActivitiesCount = 1;
        long actGrpInstId = 0;
        int LaunchableStatus = 0;


        compName = string.Empty;
        compDesc = string.Empty;
        ilboCode = string.Empty;

        bpcActivity = "new Ext.menu.Menu({items:[";
        for (long permittedComponentCounter = 1; permittedComponentCounter <= permittedComponentsCount; permittedComponentCounter++)
        {
          oSecurity.GetPermittedComponent(permittedComponentCounter, ref compName, ref compDesc);
          if (permittedComponentCounter > 1) bpcActivity += ", ";
          bpcActivity = bpcActivity + "{hideDelay:50, cn:'" + compName.ToLower() + "', text: '" + compDesc + "', hideOnClick:false, menu:{items:[";

          permittedActivitiesCount = oSecurity.GetNumPermittedActivities(compName);
          for (long permittedActivityCounter = 1; permittedActivityCounter <= permittedActivitiesCount; permittedActivityCounter++)
          {
            oSecurity.GetPermittedActivity(compName, permittedActivityCounter, ref actID, ref actGrpInstId, ref actDesc, ref ilboCode, ref LaunchableStatus);
            if (permittedActivityCounter > 1) bpcActivity += ", ";
            // LaunchableStatus is an int, so the last handler argument is its numeric text.
            bpcActivity = bpcActivity + "{hideDelay:50, text:\"" + actDesc + "\", handler:function(){plfState.LaunchActivity(\"" + BPCText + "\",\"" + actDesc + "\", '" + compName + "', '" + actID + "', '" + ilboCode + "'," + LaunchableStatus.ToString().ToLower() + ");}, leaf : true}";
          }
          bpcActivity += "]} }";
        }
        bpcActivity += "]})";
       }

       return bpcActivity;
     }
     /// <summary>
     /// Writes the message to the trace listener. It also appends it to a fixed debug file, but
     /// only when that file already exists, so creating the file turns file logging on. A failure
     /// while writing the file is itself traced. The return value is always the empty string.
     /// </summary>
     public string LogMessage(string sContext, string sMessage)
     {
       string strPath = "c:\\temp\\debug.cfg";
       
       output.WriteLine(sContext + " : " + sMessage);
       if (File.Exists(strPath))
       {
        try
        {
          StreamWriter tw = new StreamWriter(strPath, true);
          tw.WriteLine(sContext + " : " + sMessage);
          tw.Close();
        }
        catch (Exception _ex)
        {
          output.WriteLine("LogMesssage : " + _ex.Message);
        }
       }
       return "";
     }

    public void ExcludeMobileMenuItems(string segmentationName, ref XmlElement xmlObj)
    {
      var lstMobMenuItems = new ArrayList();
      // The allowed-ID list comes from MobileMenu.txt under PLF_DATA in the application base
      // folder, inside the segment subfolder when one is given. A null segment reads the file
      // directly under PLF_DATA.
      returnMobileMenuList(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PLF_DATA", segmentationName ?? string.Empty, "MobileMenu.txt"), ref lstMobMenuItems);
      // An empty list, from a missing, blank or unreadable file, leaves the menu untouched instead
      // of removing every BPC.
      if (lstMobMenuItems.Count == 0)
        return;

      XmlNodeList bpcNodes = xmlObj.SelectNodes("BPC");
      // Counting down from the end means that removing a node does not shift the positions of the
      // nodes not yet visited. Each BPC whose ID is not in the list is removed; IDs are compared
      // exactly and case-sensitively.
      for (int i = bpcNodes.Count - 1; i >= 0; i--)
        if (!lstMobMenuItems.Contains(((XmlElement)bpcNodes[i]).GetAttribute("ID")))
          xmlObj.RemoveChild(bpcNodes[i]);
    }

    /// <summary>
    /// Adds the menu items allowed to be shown in Mobile devices to the given list
    /// </summary>
    public void returnMobileMenuList(string fileName, ref ArrayList lstMobMenuItems)
    {
      // Only the first space-separated token is used, split on commas. For example, "B1,B2 rest"
      // adds B1 and B2 and ignores everything after the space. Read errors are logged and leave
      // the list as it was.
      try
      {
        if (File.Exists(fileName))
        {
          var strMobPref = File.ReadAllText(fileName).Trim();
          if (strMobPref != string.Empty)
          {

            var mobSizeAndMenus = strMobPref.Split(' ');
            lstMobMenuItems.AddRange(mobSizeAndMenus[0].Split(',')); 
          }
        }
      }
      catch (Exception ex)
      {
        LogMessage("Error in Creating Mobile Menu Items : returnMobileMenuList : ", ex.ToString());
      }
    }
  }// END CLASS
}// END NAMESPACE
