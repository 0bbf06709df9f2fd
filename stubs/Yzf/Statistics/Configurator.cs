// Stand-in for Yzf.Statistics.Configurator of the vendor's statistics SDK (not served by any registry):
// it keeps the settings that the service then reports with its records.
namespace Yzf.Statistics
{
    public static class Configurator
    {
        internal static string AppName { get; private set; }

        internal static string AppVersion { get; private set; }

        internal static string DataPath { get; private set; }

        public static void Config(string appName, string appVersion, string dataPath, string serverUrl)
        {
            AppName = appName;
            AppVersion = appVersion;
            DataPath = dataPath;
        }
    }
}
