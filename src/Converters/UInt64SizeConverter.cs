/*
 * Turns a boxed byte count into a short size label for WPF bindings, picking K, M or G by
 * threshold; ConvertBack ignores its input and returns the integer 0.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Elvidor.Converters
{
    [ValueConversion(typeof(UInt64), typeof(String))]
    public class UInt64SizeConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing requires a boxed ulong; null or another boxed type throws here.
            ulong size = (ulong)value;
            if (size == 0)
                return "0K";
            else if (size < 1024)
                return "1K";
            else if (size < 1048576)
            {
                ulong sizeK = size / 1024;
                return string.Format("{0:D}K", sizeK);
            }
            else if (size < 1048576000)
            {
                // Integer division truncates, so 5,000,000 bytes gives 4M; the G branch uses
                // double, so 2,000,000,000 bytes gives 1.86G.
                ulong sizeM = size / 1024 / 1024;
                return string.Format("{0:D}M", sizeM);
            }
            else
            {
                double sizeG = (double)size / 1024 / 1024 / 1024;
                return string.Format("{0:F}G", sizeG);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }

        #endregion
    }
}
