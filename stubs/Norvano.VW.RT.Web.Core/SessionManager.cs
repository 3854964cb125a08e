// Stand-in for the runtime's session manager, context store, security object, object broker and sign-in page
// (assembly Norvano.VW.RT.Web.Core), not the runtime itself. Users, their login context values, BPC trees and
// favourites come from StubUsers.xml; sign-in takes the user's name only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using Norvano.VW.RT.Web.Controls;

namespace Norvano.VW.RT.Web.Core
{
    public class SessionManager : ISessionManager
    {
        private readonly Context _context = new Context();
        private readonly ObjectBroker _objectBroker = new ObjectBroker();
        private Security _security = new Security(null);

        public SessionManager()
        {
            _context.SetContextValue("SCT_LOGINUSER", "loginuser");
        }

        public string GetDeploymentSegmentationName()
        {
            return string.Empty;
        }

        public IContext GetContextObject() { return _context; }
        public ISecurity GetSecurityObject() { return _security; }
        public IObjectBroker GetObjectBroker() { return _objectBroker; }

        /// <summary>Signs in the user of the stand-in's user data; an unknown name leaves the anonymous context.</summary>
        public void SignIn(string userName)
        {
            XmlDocument users = new XmlDocument();
            using (var stream = typeof(SessionManager).Assembly.GetManifestResourceStream("StubUsers.xml"))
                users.Load(stream);
            XmlElement user = users.DocumentElement.SelectNodes("user").Cast<XmlElement>()
                .FirstOrDefault(u => string.Equals(u.GetAttribute("name"), userName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return;

            _context.SetContextValue("SCT_LOGINUSER", user.GetAttribute("name"));
            _context.SetContextValue("SCT_SESSIONTOKEN", Guid.NewGuid().ToString("N"));
            foreach (XmlElement value in user.SelectNodes("context/c"))
                _context.SetContextValue(value.GetAttribute("n"), value.GetAttribute("v"));
            XmlElement bpcList = (XmlElement)user.SelectSingleNode("BPCList");
            if (user.GetAttribute("bpcListInContext") == "true")
                _context.SetContextValue("SCT_BPCLIST", "<BPCInfo>" + bpcList.OuterXml + "</BPCInfo>");
            _security = new Security(user);
        }
    }

    public class Context : IContext
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object GetContextValue(string name)
        {
            object value;
            return _values.TryGetValue(name, out value) ? value : null;
        }

        public void SetContextValue(string name, object value)
        {
            _values[name] = value;
        }
    }

    /// <summary>Answers from the signed-in user's BPC tree and favourites (none for an anonymous session).</summary>
    public class Security : ISecurity
    {
        private readonly List<XmlElement> _bpcs = new List<XmlElement>();
        private readonly List<XmlElement> _components = new List<XmlElement>();
        private readonly List<XmlElement> _favorites = new List<XmlElement>();

        public Security(XmlElement user)
        {
            if (user == null)
                return;
            _bpcs.AddRange(user.SelectNodes("BPCList/BPC").Cast<XmlElement>());
            _components.AddRange(user.SelectNodes("BPCList/BPC/Component").Cast<XmlElement>()
                .GroupBy(c => c.GetAttribute("CompName")).Select(g => g.First()));
            _favorites.AddRange(user.SelectNodes("favorites/a").Cast<XmlElement>());
        }

        public void GetAllBPCInfo(ref string bpcInfo)
        {
            bpcInfo = _bpcs.Count == 0 ? string.Empty : "<BPCLIST>" + string.Concat(_bpcs.Select(b => b.OuterXml)) + "</BPCLIST>";
        }

        public long GetNumBPCs() { return _bpcs.Count; }

        public void GetBPC(long index, ref string bpcId, ref string bpcDesc, ref string bpcUrl)
        {
            XmlElement bpc = _bpcs[(int)index - 1];
            bpcId = bpc.GetAttribute("ID");
            bpcDesc = bpc.GetAttribute("Desc");
            bpcUrl = string.Empty;
        }

        public long GetNumPermittedComponents() { return _components.Count; }

        public void GetPermittedComponent(long index, ref string compName, ref string compDesc)
        {
            compName = _components[(int)index - 1].GetAttribute("CompName");
            compDesc = _components[(int)index - 1].GetAttribute("CompDesc");
        }

        private List<XmlElement> Activities(string compName)
        {
            return _bpcs.SelectMany(b => b.SelectNodes("Component[@CompName='" + compName + "']/Activity").Cast<XmlElement>()).ToList();
        }

        public long GetNumPermittedActivities(string compName) { return Activities(compName).Count; }

        public void GetPermittedActivity(string compName, long index, ref string actId, ref long actGrpInstId, ref string actDesc, ref string ilboCode, ref int launchableStatus)
        {
            XmlElement activity = Activities(compName)[(int)index - 1];
            actId = activity.GetAttribute("ActID");
            actDesc = activity.GetAttribute("ActDesc");
            ilboCode = activity.GetAttribute("ilbocode");
            launchableStatus = activity.GetAttribute("IsEdk") == "1" ? 1 : 0;
        }

        public long GetNumFavoriteActivities() { return _favorites.Count; }

        public void GetFavoriteActivityEx(long index, ref string compName, ref string bpcId, ref string actId, ref string actDesc, ref string ilboCode, ref int edkFlag, ref string eLearningFlag, ref string meType, ref string assetId, ref string features)
        {
            XmlElement favorite = _favorites[(int)index - 1];
            compName = favorite.GetAttribute("comp");
            bpcId = favorite.GetAttribute("bpc");
            actId = favorite.GetAttribute("act");
            actDesc = favorite.GetAttribute("desc");
            ilboCode = favorite.GetAttribute("ilbo");
            edkFlag = favorite.GetAttribute("edk") == "1" ? 1 : 0;
            eLearningFlag = favorite.GetAttribute("elearning");
            meType = favorite.GetAttribute("metype");
            assetId = favorite.GetAttribute("asset");
            features = favorite.GetAttribute("features");
        }
    }

    /// <summary>Keeps the session's screens (activity + ILBO) and their controls' values.</summary>
    public class ObjectBroker : IObjectBroker
    {
        private readonly Dictionary<string, ILBO> _screens = new Dictionary<string, ILBO>(StringComparer.OrdinalIgnoreCase);

        public void Rearrange(string activity, string ilbo)
        {
            if (string.IsNullOrEmpty(activity) && string.IsNullOrEmpty(ilbo))
                _screens.Clear();
            else
                _screens.Remove(activity + "|" + ilbo);
        }

        public IILBO GetScreenObject(string activity, string ilbo)
        {
            ILBO screen;
            if (!_screens.TryGetValue(activity + "|" + ilbo, out screen))
                _screens[activity + "|" + ilbo] = screen = new ILBO();
            return screen;
        }
    }

    public class ILBO : IILBO
    {
        private readonly Dictionary<string, Control> _controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);

        public IControl GetControl(string controlName)
        {
            Control control;
            if (!_controls.TryGetValue(controlName ?? string.Empty, out control))
                _controls[controlName ?? string.Empty] = control = new Control();
            return control;
        }
    }

    public class Control : IControl
    {
        private string _value = string.Empty;

        public string GetControlValue(string controlName) { return _value; }
        public void SetControlValue(string controlName, string value) { _value = value ?? string.Empty; }
    }

    /// <summary>Sign-in stand-in served at ~/ilrt/RVW_Startup.aspx: a new session manager in Session["SessionManager"],
    /// signed in as RVWRTQS_REQUSER when the user data holds that user, else anonymous.</summary>
    public class RVW_Startup : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var sessionManager = new SessionManager();
            sessionManager.SignIn(context.Request.QueryString["RVWRTQS_REQUSER"]);
            sessionManager.GetContextObject().SetContextValue("SCT_SESSIONID", context.Session.SessionID);
            context.Session["SessionManager"] = sessionManager;
        }
    }
}
