using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using log4net;

namespace Elvidor.WebService
{
    /// <summary>
    /// 厂商web服务的客户端。请求体与应答都是protobuf（ws.*）字节：有请求消息时POST，否则GET。
    /// 服务地址取自App.config的appSettings，可在运行时改写（如指向127.0.0.1）。
    /// </summary>
    public static class WebServiceApi
    {
        private static readonly ILog _logger = LogManager.GetLogger("WebService");

        /// <summary>
        /// web服务的根地址，各接口为 BaseUrl/接口名
        /// </summary>
        public static string BaseUrl { get; set; } = ConfigurationManager.AppSettings["WebServiceBaseUrl"];

        /// <summary>
        /// OTA查询（xml接口）的地址
        /// </summary>
        public static string OtaXmlQueryUrl { get; set; } = ConfigurationManager.AppSettings["OtaXmlQueryUrl"];

        /// <summary>
        /// OTA查询（json接口）的地址
        /// </summary>
        public static string OtaJsonQueryUrl { get; set; } = ConfigurationManager.AppSettings["OtaJsonQueryUrl"];

        /// <summary>
        /// 提交用户反馈
        /// </summary>
        public static ws.AdviceReturn AdviceApi(ws.Advice advice, int timeout)
        {
            byte[] result = Invoke("advice", advice.ToByteArray(), timeout, true);
            return result == null ? null : GetDataByBytes<ws.AdviceReturn>(result);
        }

        /// <summary>
        /// 查询最热门的count个应用
        /// </summary>
        public static ws.AppTopReturn QueryAppTop(int count, int timeout)
        {
            byte[] result = Invoke("apptop?count=" + count, null, timeout);
            return result == null ? null : GetDataByBytes<ws.AppTopReturn>(result);
        }

        /// <summary>
        /// 查询手机上应用的可升级版本
        /// </summary>
        public static ws.AppUpgradeReturn AppUpgradeReqApi(ws.AppUpgradeReq req, int timeout)
        {
            byte[] result = Invoke("appupgrade", req.ToByteArray(), timeout);
            return result == null ? null : GetDataByBytes<ws.AppUpgradeReturn>(result);
        }

        /// <summary>
        /// 查询弹框配置
        /// </summary>
        public static ws.PopupConfigReturn PopupConfigApi(int timeout)
        {
            byte[] result = Invoke("popupconfig", null, timeout);
            return result == null ? null : GetDataByBytes<ws.PopupConfigReturn>(result);
        }

        /// <summary>
        /// 查询updateTime之后更新的内存清理配置，返回ws.MemoryCleanConfig的字节
        /// </summary>
        public static byte[] QueryMemoryCleanConfigApi(string updateTime, int timeout)
        {
            return Invoke("memorycleanconfig?updateTime=" + Uri.EscapeDataString(updateTime), null, timeout);
        }

        /// <summary>
        /// 查询updateTime之后更新的自启动清理配置，返回ws.AutorunCleanConfig的字节
        /// </summary>
        public static byte[] QueryAutorunAppCleanConfigApi(string updateTime, int timeout)
        {
            return Invoke("autoruncleanconfig?updateTime=" + Uri.EscapeDataString(updateTime), null, timeout);
        }

        /// <summary>
        /// 查询推荐应用列表。应答中字段1为重复的ws.RecommendApp；失败返回null
        /// </summary>
        public static List<ws.RecommendApp> QueryRecommendApps(int timeout)
        {
            byte[] result = Invoke("recommendapps", null, timeout);
            if (result == null)
            {
                return null;
            }
            try
            {
                var apps = new List<ws.RecommendApp>();
                var input = new Google.Protobuf.CodedInputStream(result);
                uint tag;
                while ((tag = input.ReadTag()) != 0)
                {
                    if (Google.Protobuf.WireFormat.GetTagFieldNumber(tag) == 1)
                    {
                        apps.Add(ws.RecommendApp.ParseFrom(input.ReadBytes().ToByteArray()));
                    }
                    else
                    {
                        input.SkipLastField();
                    }
                }
                return apps;
            }
            catch (Exception ex)
            {
                _logger.Error("QueryRecommendApps parse response failed. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// 把protobuf字节解析为消息T（T的静态ParseFrom(byte[])），数据无效时返回null
        /// </summary>
        public static T GetDataByBytes<T>(byte[] data) where T : class
        {
            try
            {
                MethodInfo parseFrom = typeof(T).GetMethod("ParseFrom",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(byte[]) }, null);
                return (T)parseFrom.Invoke(null, new object[] { data });
            }
            catch (Exception ex)
            {
                _logger.Error("GetDataByBytes<" + typeof(T).Name + "> failed. " + (ex.InnerException ?? ex).Message);
                return null;
            }
        }

        /// <param name="throwNetworkError">为true时网络不通（连接失败、超时）抛出WebException，由调用者区分网络故障</param>
        private static byte[] Invoke(string method, byte[] body, int timeout, bool throwNetworkError = false)
        {
            string url = BaseUrl.TrimEnd('/') + "/" + method;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                if (body != null)
                {
                    request.Method = "POST";
                    request.ContentType = "application/x-protobuf";
                    request.ContentLength = body.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }
                using (WebResponse response = request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    responseStream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Request " + url + " failed. " + ex.Message);
                if (throwNetworkError && ex is WebException && ((WebException)ex).Status != WebExceptionStatus.ProtocolError)
                {
                    throw;
                }
                return null;
            }
        }
    }
}
