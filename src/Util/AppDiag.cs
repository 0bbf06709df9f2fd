using System.Diagnostics;
using log4net;

namespace Elvidor.Util
{
    /// <summary>
    /// 程序自检
    /// </summary>
    public static class AppDiag
    {
        private static ILog _logger = LogManager.GetLogger("App");

        /// <summary>
        /// 条件不成立时记录调用栈；调试版同时弹出断言
        /// </summary>
        public static void DebugAssert(bool condition)
        {
            if (!condition)
            {
                _logger.Error("Assertion failed at " + new StackTrace(1, true));
                Debug.Assert(condition);
            }
        }
    }
}
