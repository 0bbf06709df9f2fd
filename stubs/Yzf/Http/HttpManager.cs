// Stand-in for the manager of the vendor's Yzf.Http library (not served by any registry): real HTTP through
// HttpWebRequest; it keeps the requests in progress so that Shutdown can abort them.
using System;
using System.Collections.Generic;
using System.Net;

namespace Yzf.Http
{
    internal class HttpManager : IHttpManager
    {
        private readonly HashSet<HttpWebRequest> _activeRequests = new HashSet<HttpWebRequest>();
        private bool _isShutdown;

        public IHttpDownload CreateDownload(string strategyName)
        {
            switch (strategyName)
            {
                case "ContinuableDownloadStrategy":
                    return new HttpDownload(this, true);
                case "OverrideDownloadStrategy":
                    return new HttpDownload(this, false);
                default:
                    throw new ArgumentException("Unknown download strategy: " + strategyName, "strategyName");
            }
        }

        public IHttpService CreateWebService(string strategyName)
        {
            if (strategyName != "WebServiceStrategy")
            {
                throw new ArgumentException("Unknown web service strategy: " + strategyName, "strategyName");
            }
            return new HttpService(this);
        }

        public void Shutdown()
        {
            List<HttpWebRequest> requests;
            lock (_activeRequests)
            {
                _isShutdown = true;
                requests = new List<HttpWebRequest>(_activeRequests);
                _activeRequests.Clear();
            }
            foreach (var request in requests)
            {
                request.Abort();
            }
        }

        internal void Register(HttpWebRequest request)
        {
            lock (_activeRequests)
            {
                if (_isShutdown)
                {
                    throw new InvalidOperationException("The http manager has been shut down.");
                }
                _activeRequests.Add(request);
            }
        }

        internal void Unregister(HttpWebRequest request)
        {
            lock (_activeRequests)
            {
                _activeRequests.Remove(request);
            }
        }
    }
}
