// Stand-in for the runtime's com.norvano.vw.config assembly: reads the site's web.config appSettings.
using System.Configuration;

namespace com.norvano.vw.config
{
    public class Cwebconfig
    {
        public string GetAppSettings(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
