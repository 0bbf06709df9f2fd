using System;
using System.Windows;
using System.Windows.Threading;

namespace Elvidor
{
    /// <summary>
    /// 程序内的消息框; 可以从任何线程调用, 总在界面线程上显示
    /// </summary>
    internal static class MessageBoxUI
    {
        private const string DefaultCaption = "提示";

        public static MessageBoxResult Show(string message)
        {
            return Show(null, message, DefaultCaption, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string message, string caption, MessageBoxButton button)
        {
            return Show(null, message, caption, button);
        }

        /// <summary>
        /// owner 为所属窗口(Window), 为 null 时消息框不属于任何窗口
        /// </summary>
        public static MessageBoxResult Show(object owner, string message, string caption, MessageBoxButton button)
        {
            Dispatcher dispatcher = Application.Current.Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                return (MessageBoxResult)dispatcher.Invoke(
                    new Func<MessageBoxResult>(() => Show(owner, message, caption, button)));
            }

            Window window = owner as Window;
            if (window != null)
            {
                return MessageBox.Show(window, message, caption, button);
            }
            return MessageBox.Show(message, caption, button);
        }
    }
}
