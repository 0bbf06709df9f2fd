// Stand-in for Yzf.Statistics.Service of the vendor's statistics SDK (not served by any registry): Start creates
// the recording service, Stop writes what it recorded into the configured data folder; nothing is uploaded.
namespace Yzf.Statistics
{
    public static class Service
    {
        private static readonly object s_lock = new object();
        private static DeamonService s_instance;

        public static void Start()
        {
            lock (s_lock)
            {
                if (s_instance == null)
                {
                    s_instance = new DeamonService(Configurator.AppName, Configurator.AppVersion, Configurator.DataPath);
                }
            }
        }

        public static void Stop()
        {
            DeamonService instance;
            lock (s_lock)
            {
                instance = s_instance;
                s_instance = null;
            }
            if (instance != null)
            {
                instance.Flush();
            }
        }

        public static IDeamonService GetRunningInstance()
        {
            lock (s_lock)
            {
                return s_instance;
            }
        }
    }
}
