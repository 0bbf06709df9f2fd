using System;

namespace Elvidor.Util
{
    /// <summary>
    /// 程序无法继续的致命错误（如注册表关键项打不开）
    /// </summary>
    public class ZjbFatalException : Exception
    {
        public ZjbFatalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
