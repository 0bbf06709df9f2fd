/*
 * Orders SMS records by phone number and then by ascending timestamp, and throws ArgumentException
 * when either record is null.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Collections.Generic;
    using Elvidor.Backup;

    /// <summary>
    /// 短信比较器
    /// </summary>
    internal class SmsComparer : IComparer<SMS>
    {
        /// <summary>
        /// 按号码和时间比较两个短信实体对象的先后顺序
        /// </summary>
        /// <param name="x">短信实体对象x</param>
        /// <param name="y">短信实体对象y</param>
        /// <returns>小于0表明x在前，0表明顺序相同，大于0表明x在后</returns>
        public int Compare(SMS x, SMS y)
        {
            if (x == null || y == null)
            {
                throw new ArgumentException("参数不能为空");
            }

            // Numbers that differ only in letter case fall through to the timestamp test. Other
            // numbers are ordered by the case-sensitive String.CompareTo. For equal numbers,
            // timestamps 5 and 9 give -1.
            if (string.Compare(x.PhoneNumber, y.PhoneNumber, true) != 0)
            {
                return x.PhoneNumber.CompareTo(y.PhoneNumber);
            }

            if (x.Timestamp > y.Timestamp)
            {
                return 1;
            }

            if (x.Timestamp < y.Timestamp)
            {
                return -1;
            }

            return 0;
        }
    }
}
