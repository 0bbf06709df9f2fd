using System;

namespace Elvidor.Util
{
    /// <summary>
    /// 设备/驱动模块中无法继续的致命错误
    /// </summary>
    public class TelleliaFatalException : Exception
    {
        public TelleliaFatalException(string message)
            : base(message)
        {
        }
    }
}
