// Stand-in for Yzf.Http.IHttpService of the vendor's Yzf.Http library (not served by any registry).
namespace Yzf.Http
{
    public interface IHttpService
    {
        void SetHeader(string name, string value);

        /// <summary>
        /// 向 url 发送 data（POST；data 为 null 时 GET），返回应答内容；失败返回 null。
        /// </summary>
        byte[] Invoke(string url, byte[] data);

        string GetLastErrorMessage();
    }
}
