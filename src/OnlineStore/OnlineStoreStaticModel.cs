using System;
using System.Collections.Generic;
using System.Configuration;
using Elvidor.Config;

namespace Elvidor.OnlineStore
{
    /// <summary>
    /// 在线商店的网页地址（正式或测试服务器，见sysprofile.ini的debug_server_env），
    /// 以及各商店页面最近打开的地址
    /// </summary>
    static class OnlineStoreStaticModel
    {
        private static readonly string StoreUrl = ConfigurationManager.AppSettings["StoreUrl"];
        private static readonly string StoreUrlDebug = ConfigurationManager.AppSettings["StoreUrlDebug"];

        private static readonly Dictionary<int, string> _lastOpenedUrls = new Dictionary<int, string>();

        /// <summary>
        /// 弹出过“必备应用”提示后，第一次进入“应用”页时先打开装机必备
        /// </summary>
        public static bool AutoNavigationNecessary { get; set; }

        public static string AppHomeUrl()
        {
            return StoreBaseUrl() + "index.html?type=app";
        }

        public static string GameHomeUrl()
        {
            return StoreBaseUrl() + "index.html?type=game";
        }

        /// <summary>
        /// 装机必备分类
        /// </summary>
        public static string CatenecessaryURL()
        {
            return StoreBaseUrl() + "category.html?type=app&category=necessary";
        }

        public static string GenerateEncodedSearchUrl(string keyword)
        {
            return StoreBaseUrl() + "search.html?type=app&keyword=" + Uri.EscapeDataString(keyword);
        }

        /// <summary>
        /// 记下商店页面（以页面的HashCode区分）最近导航到的地址
        /// </summary>
        public static void SetLastOpenedUrl(int pageHashCode, string url)
        {
            lock (_lastOpenedUrls)
            {
                _lastOpenedUrls[pageHashCode] = url;
            }
        }

        /// <summary>
        /// 商店页面最近导航到的地址，页面还没有导航过时为about:blank
        /// </summary>
        public static string GetLastOpenedUrl(int pageHashCode)
        {
            lock (_lastOpenedUrls)
            {
                string url;
                return _lastOpenedUrls.TryGetValue(pageHashCode, out url) ? url : "about:blank";
            }
        }

        private static string StoreBaseUrl()
        {
            return ConfigService.SysProfile.IsDebugWebServer() ? StoreUrlDebug : StoreUrl;
        }
    }
}
