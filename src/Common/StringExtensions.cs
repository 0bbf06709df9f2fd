using Elvidor.Helper;

namespace Elvidor.Common
{
    /// <summary>
    /// 字符串的扩展方法
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 去掉路径中的非法字符
        /// </summary>
        public static string RemoveInvalidPathChars(this string s)
        {
            return PathHelper.RemoveInvalidPathChars(s);
        }
    }
}
