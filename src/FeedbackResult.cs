using System.Windows;

namespace Elvidor
{
    // 反馈结果
    public enum FeedbackResult
    {
        Succeed, // 成功
        /// <summary>
        /// This covers the timeout case. Unknown covers any other error.
        /// </summary>
        BadInternetConnect, // 超时
        Unknown // 未知错误
    }
}
