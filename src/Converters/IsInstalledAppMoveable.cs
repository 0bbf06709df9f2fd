namespace Elvidor.Converters
{
    using System;
    using System.Windows.Data;
    using Elvidor.Phone;

    /// <summary>
    /// 应用能否移动到SD卡：手机允许移动（IsCanRemove），且没有正在排队、移动或已移动
    /// 参数：{ IsCanRemove, OperationState }
    /// </summary>
    public class IsInstalledAppMoveable : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length < 2 || !(values[0] is bool) || !(values[1] is InstalledPackageState))
            {
                return false;
            }

            InstalledPackageState state = (InstalledPackageState)values[1];
            return (bool)values[0]
                && state != InstalledPackageState.MJ_WaitMove
                && state != InstalledPackageState.MJ_Moving
                && state != InstalledPackageState.MJ_Moved;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
