// Stand-in for Yzf.Http.IHttpDownload of the vendor's Yzf.Http library (not served by any registry).
using System;
using System.Threading;

namespace Yzf.Http
{
    public interface IHttpDownload
    {
        event EventHandler<HttpProgressEventArgs> ProgressChanged;

        /// <summary>
        /// 下载 url；filePath 为 null 时下载到内存（GetDownloadedData），否则写入文件。失败或取消返回 false。
        /// </summary>
        bool Invoke(string url, string filePath, CancellationToken cancellationToken);

        byte[] GetDownloadedData();

        string GetLastErrorMessage();
    }
}
