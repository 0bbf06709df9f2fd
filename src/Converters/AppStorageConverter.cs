/*
 * Maps a PackageStorage value to a display string for WPF bindings: Memory gives "手机内存" and every
 * other value gives "SD卡". ConvertBack returns PackageStorage.Memory whatever value it is given.
 */
namespace Elvidor.Converters
{
    using System;
    using System.Windows.Data;
    using Elvidor.Phone;

    [ValueConversion(typeof(PackageStorage), typeof(string))]
    public class AppStorageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            PackageStorage storage = (PackageStorage) value;
            if (PackageStorage.Memory == storage)
            {
                return "手机内存";
            }
            return "SD卡";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return PackageStorage.Memory;
        }
    }
}
