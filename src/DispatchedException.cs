using System;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Threading;
using log4net;

namespace Elvidor
{
    /// <summary>
    /// 异常的统一处理: 后台线程的异常转交界面线程抛出, 由 App.DispatcherUnhandledException 交给 HandleException 记录
    /// </summary>
    internal static class DispatchedException
    {
        private static ILog _logger = LogManager.GetLogger("App");

        /// <summary>
        /// 界面线程上未处理的异常: 记录后程序继续运行
        /// </summary>
        public static void HandleException(Exception ex)
        {
            _logger.Error("Unhandled exception in GUI thread.", ex);
        }

        /// <summary>
        /// 记录可以忽略的异常; 返回 false 时调用方应重新抛出(进程已无法正常继续的异常)
        /// </summary>
        public static bool RecordException(Exception ex, string where)
        {
            if (IsCritical(ex))
            {
                return false;
            }

            _logger.Error("Exception recorded at " + where + ".", ex);
            return true;
        }

        /// <summary>
        /// 把后台线程捕获的异常转到界面线程重新抛出, 返回 true 表示已接手;
        /// 返回 false(没有界面线程, 或已在界面线程上)时调用方自己重新抛出
        /// </summary>
        public static bool RethrowInGui(this Exception ex, object owner = null)
        {
            Application app = Application.Current;
            if (app == null || IsCritical(ex))
            {
                return false;
            }

            Dispatcher dispatcher = app.Dispatcher;
            if (dispatcher.CheckAccess())
            {
                return false;
            }

            string source = owner == null ? "background thread" : owner.GetType().FullName;
            if (dispatcher.HasShutdownStarted)
            {
                // 界面线程已在退出, 只能记录
                return RecordException(ex, source);
            }

            _logger.Warn("Exception from " + source + " is rethrown in GUI thread: " + ex.Message);
            ExceptionDispatchInfo info = ExceptionDispatchInfo.Capture(ex);
            dispatcher.BeginInvoke(new Action(info.Throw));
            return true;
        }

        private static bool IsCritical(Exception ex)
        {
            return ex is OutOfMemoryException || ex is AccessViolationException;
        }
    }
}
