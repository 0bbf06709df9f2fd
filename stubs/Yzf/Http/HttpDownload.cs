// Stand-in for the downloads of the vendor's Yzf.Http library (not served by any registry): a real HTTP download
// to memory or to a file; the continuable strategy resumes a partial file with a Range request.
using System;
using System.IO;
using System.Net;
using System.Threading;
using log4net;

namespace Yzf.Http
{
    internal class HttpDownload : IHttpDownload
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpDownload));

        private readonly HttpManager _manager;
        private readonly bool _continuable;
        private byte[] _data;
        private string _lastError = "";
        private int _lastPercent = -1;

        public HttpDownload(HttpManager manager, bool continuable)
        {
            _manager = manager;
            _continuable = continuable;
        }

        public event EventHandler<HttpProgressEventArgs> ProgressChanged;

        public bool Invoke(string url, string filePath, CancellationToken cancellationToken)
        {
            _data = null;
            _lastError = "";
            _lastPercent = -1;
            try
            {
                if (filePath == null)
                {
                    using (var memory = new MemoryStream())
                    {
                        if (!Transfer(url, memory, 0, cancellationToken))
                        {
                            return false;
                        }
                        _data = memory.ToArray();
                        return true;
                    }
                }

                using (var file = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                {
                    // 续传时从已下载的长度继续
                    return Transfer(url, file, _continuable ? file.Length : 0, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _lastError = cancellationToken.IsCancellationRequested ? "Download canceled." : ex.Message;
                Log.Warn("Download " + url + " failed: " + _lastError);
                return false;
            }
        }

        public byte[] GetDownloadedData()
        {
            return _data;
        }

        public string GetLastErrorMessage()
        {
            return _lastError;
        }

        private bool Transfer(string url, Stream target, long offset, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (offset > 0)
            {
                request.AddRange(offset);
            }
            _manager.Register(request);
            try
            {
                using (cancellationToken.Register(request.Abort))
                using (var response = GetResponse(request))
                {
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // 服务器报告的总长度（"bytes */N"）等于本地长度时文件已完整，否则重新下载
                        string range = response.Headers[HttpResponseHeader.ContentRange];
                        if (range != null && range.EndsWith("/" + offset, StringComparison.Ordinal))
                        {
                            RaiseProgress(100);
                            return true;
                        }
                        response.Close();
                        return Transfer(url, target, 0, cancellationToken);
                    }
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        offset = 0;
                    }
                    target.SetLength(offset);
                    target.Position = offset;

                    long total = response.ContentLength < 0 ? -1 : offset + response.ContentLength;
                    long received = offset;
                    var buffer = new byte[64 * 1024];
                    using (var stream = response.GetResponseStream())
                    {
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            target.Write(buffer, 0, read);
                            received += read;
                            if (total > 0)
                            {
                                RaiseProgress((int)(received * 100 / total));
                            }
                        }
                    }
                    if (total >= 0 && received != total)
                    {
                        _lastError = string.Format("Connection closed after {0} of {1} bytes.", received, total);
                        return false;
                    }
                    RaiseProgress(100);
                    return true;
                }
            }
            finally
            {
                _manager.Unregister(request);
            }
        }

        private static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    return response;
                }
                throw;
            }
        }

        private void RaiseProgress(int percent)
        {
            if (percent == _lastPercent)
            {
                return;
            }
            _lastPercent = percent;
            var handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new HttpProgressEventArgs(percent));
            }
        }
    }
}
