// Stand-in for the manager interface of the vendor's Yzf.Http library (not served by any registry).
namespace Yzf.Http
{
    public interface IHttpManager
    {
        /// <summary>
        /// "ContinuableDownloadStrategy"：断点续传到文件；"OverrideDownloadStrategy"：重新下载（到内存或覆盖文件）。
        /// </summary>
        IHttpDownload CreateDownload(string strategyName);

        /// <summary>
        /// "WebServiceStrategy"：普通的 GET/POST 请求。
        /// </summary>
        IHttpService CreateWebService(string strategyName);

        /// <summary>
        /// 中止所有进行中的请求。
        /// </summary>
        void Shutdown();
    }
}
