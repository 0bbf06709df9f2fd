using System.Collections.Generic;

namespace Elvidor
{
    /// <summary>
    /// 处理命令行或字符串行，获取相应数值
    /// </summary>
    internal class CommandLine
    {
        private static CommandLine _currentInstance;

        /// <summary>
        /// 字段
        /// </summary>
        private Dictionary<string, string> _arguments;

        /// <summary>
        /// 得到命令行输入内容并处理
        /// </summary>
        public static void Init()
        {
            // Current stays null until Init runs. Later calls keep the first instance.
            if (_currentInstance == null)
            {
                string[] args = System.Environment.GetCommandLineArgs();
                _currentInstance = new CommandLine(args);
            }
        }

        public static CommandLine Current
        {
            get { return _currentInstance; }
        }

        /// <summary>
        /// 命令行处理分配，字段及参数
        /// </summary>
        /// <param name="args"></param>
        public CommandLine(string[] args)
        {
            _arguments = new Dictionary<string, string>();
            if (args == null || args.Length == 0)
            {
                return;
            }

            foreach (var arg in args)
            {
                // Only arguments with a single dash are read. "--x" and a bare "-" are skipped, as
                // is args[0] unless it starts with "-".
                if (arg.StartsWith("-") && arg.Length > 1 && arg[1] != '-')
                {
                    int pos = arg.IndexOf('=');
                    if (pos > 0)
                    {
                        // "-open_source=desktop_icon" gives the key "open_source" with the value
                        // "desktop_icon". "-key=" gives an empty value.
                        string key = arg.Substring(1, pos - 1);
                        string val = "";
                        if (pos < arg.Length - 1)
                        {
                            val = arg.Substring(pos + 1);
                        }

                        // Dictionary.Add throws on a duplicate key, so repeating an option makes
                        // the constructor throw. Keys are case-sensitive.
                        _arguments.Add(key, val);
                    }
                    else
                    {
                        // "-flag" is stored with an empty value. HasOption is true, and
                        // GetOptionValue returns "".
                        _arguments.Add(arg.Substring(1), "");
                    }
                }
            }
        }

        /// <summary>
        /// 是否有字段
        /// </summary>
        /// <param name="key">a string represents the option</param>
        /// <returns></returns>
        public bool HasOption(string key)
        {
            return _arguments.ContainsKey(key);
        }

        /// <summary>
        /// 取得参数
        /// </summary>
        /// <param name="key">a string represents the option</param>
        /// <returns></returns>
        public string GetOptionValue(string key)
        {
            string val = null;
            if (_arguments.TryGetValue(key, out val))
            {
                return val;
            }

            // Null means the option is absent. An empty string means it was given without a value.
            return null;
        }
    }
}
