// Stand-in for Yzf.Http.Configurator of the vendor's Yzf.Http library (not served by any registry).
namespace Yzf.Http
{
    public static class Configurator
    {
        private static readonly HttpManager s_manager = new HttpManager();

        public static IHttpManager GetManager()
        {
            return s_manager;
        }
    }
}
