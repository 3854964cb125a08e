// Stand-in for the runtime's web core (assembly Norvano.VW.RT.Web.Core), not the runtime itself:
// only the interfaces and members that the platform extension calls.
namespace Norvano.VW.RT.Web.Core
{
    public interface ISessionManager
    {
        IContext GetContextObject();
        ISecurity GetSecurityObject();
        IObjectBroker GetObjectBroker();
    }

    public interface IContext
    {
        object GetContextValue(string name);
        void SetContextValue(string name, object value);
    }

    public interface ISecurity
    {
        void GetAllBPCInfo(ref string bpcInfo);
        long GetNumBPCs();
        void GetBPC(long index, ref string bpcId, ref string bpcDesc, ref string bpcUrl);
        long GetNumPermittedComponents();
        void GetPermittedComponent(long index, ref string compName, ref string compDesc);
        long GetNumPermittedActivities(string compName);
        void GetPermittedActivity(string compName, long index, ref string actId, ref long actGrpInstId, ref string actDesc, ref string ilboCode, ref int launchableStatus);
        long GetNumFavoriteActivities();
        void GetFavoriteActivityEx(long index, ref string compName, ref string bpcId, ref string actId, ref string actDesc, ref string ilboCode, ref int edkFlag, ref string eLearningFlag, ref string meType, ref string assetId, ref string features);
    }

    public interface IObjectBroker
    {
        void Rearrange(string activity, string ilbo);
        IILBO GetScreenObject(string activity, string ilbo);
    }

    public interface IILBO
    {
        Norvano.VW.RT.Web.Controls.IControl GetControl(string controlName);
    }
}

namespace Norvano.VW.RT.Web.Controls
{
    public interface IControl
    {
        string GetControlValue(string controlName);
        void SetControlValue(string controlName, string value);
    }

    // Stand-in grid control: its ClearSort member tells the client that multi-column sort is there.
    public class Multiline
    {
        public void ClearSort()
        {
        }
    }
}
