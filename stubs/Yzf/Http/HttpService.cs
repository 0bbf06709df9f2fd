// Stand-in for the web service client of the vendor's Yzf.Http library (not served by any registry): a real
// HTTP POST (or GET without data) that returns the response body.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using log4net;

namespace Yzf.Http
{
    internal class HttpService : IHttpService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpService));

        private readonly HttpManager _manager;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();
        private string _lastError = "";

        public HttpService(HttpManager manager)
        {
            _manager = manager;
        }

        public void SetHeader(string name, string value)
        {
            _headers[name] = value;
        }

        public byte[] Invoke(string url, byte[] data)
        {
            _lastError = "";
            HttpWebRequest request = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = data == null ? "GET" : "POST";
                foreach (var header in _headers)
                {
                    // User-Agent 只能通过属性设置
                    if (string.Equals(header.Key, "UserAgent", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(header.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                    {
                        request.UserAgent = header.Value;
                    }
                    else
                    {
                        request.Headers[header.Key] = header.Value;
                    }
                }
                _manager.Register(request);
                if (data != null)
                {
                    request.ContentLength = data.Length;
                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, data.Length);
                    }
                }
                using (var response = request.GetResponse())
                using (var responseStream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    responseStream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                Log.Warn("Request " + url + " failed: " + ex.Message);
                return null;
            }
            finally
            {
                if (request != null)
                {
                    _manager.Unregister(request);
                }
            }
        }

        public string GetLastErrorMessage()
        {
            return _lastError;
        }
    }
}
