using log4net;
using log4net.Config;

namespace Elvidor.Log
{
    /// <summary>
    /// 日志模块：按App.config中的log4net配置把日志写到程序数据目录下
    /// </summary>
    static class ModuleInterface
    {
        /// <summary>
        /// 读取App.config中的log4net配置；appDataPath为日志文件所在的程序数据目录（配置中的%property{AppDataPath}）
        /// </summary>
        public static void Initialize(string appDataPath)
        {
            GlobalContext.Properties["AppDataPath"] = appDataPath;
            XmlConfigurator.Configure();
        }

        public static ILog GetLogger(string name)
        {
            return LogManager.GetLogger(name);
        }
    }
}
