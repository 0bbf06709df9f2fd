/*
 * Supplies WPF value converters that turn the backup workflow's state enums into values a binding
 * can use. Two yield a bool that is true for exactly one BackupState, and two map BackupState or
 * BackupItemState values to Chinese status text. Each Convert unboxes its input straight to the
 * enum. Every ConvertBack ignores its input and returns one fixed enum member, so these converters
 * give meaningful results only in one-way bindings.
 */
using System;
using System.Windows.Data;

namespace Elvidor.Backup.Internal
{
    #region Backup的状态显示值转换

    /// <summary>
    /// Yields true only while data is being loaded from the phone. Every other state yields false,
    /// including the state for a connection lost during loading.
    /// </summary>
    [ValueConversion(typeof(BackupState), typeof(bool))]
    public class TestBackupLoadingState : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Because this is an unboxing cast, a null binding value throws NullReferenceException
            // before the comparison is reached.
            BackupState state = (BackupState)value;

            if (BackupState.BS_DataLoading == state)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returns the loading state whatever bool arrives, so a two-way binding would write
            // BS_DataLoading back even for false.
            return BackupState.BS_DataLoading;
        }
    }

    [ValueConversion(typeof(BackupState), typeof(string))]
    public class BackupStateDisplay : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BackupState state = (BackupState)value;

            // Two states map to the same failure text: a connection lost in general and a
            // connection lost during backup. Any value not listed falls through to the default
            // unknown-state text.
            switch (state)
            {
                case BackupState.BS_DataLoading:
                    return "正在获取手机数据...";
                case BackupState.BS_DataLoadSucceed:
                    return "手机数据获取完成";
                case BackupState.BS_DoingBackup:
                    return "正在备份中，请勿断开USB数据线...";
                case BackupState.BS_ConnectionLosed:
                    return "USB连接中断，备份失败";
                case BackupState.BS_ConnectionLoseWhenLoadingData:
                    return "USB连接中断，请重新连接手机";
                case BackupState.BS_ConnectionLoseWhenBackuping:
                    return "USB连接中断，备份失败";
                case BackupState.BS_BackupSucceed:
                    return "备份完成";
                case BackupState.BS_DoingZipCompress:
                    return "正在打包数据包，请稍后...";
                case BackupState.BS_ZipCompressFailed:
                    return "数据包压缩失败，备份失败";
                default:
                    return "未知状态";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Constant result, because a display string cannot be parsed back into a state.
            return BackupState.BS_BackupSucceed;
        }
    }

    /// <summary>
    /// Counterpart of the loading test: true only for BS_BackupSucceed, and false for every failure
    /// and in-progress state.
    /// </summary>
    [ValueConversion(typeof(BackupState), typeof(bool))]
    public class TestBackupSucceedState : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BackupState state = (BackupState)value;

            if (BackupState.BS_BackupSucceed == state)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return BackupState.BS_BackupSucceed;
        }
    }

    #endregion

    #region 备份项状态显示值的转换

    /// <summary>
    /// 定义ItemState到string的转换,用作UI中项的状态显示
    /// </summary>
    [ValueConversion(typeof(BackupItemState), typeof(string))]
    public class BackupItemStateDisplay : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            BackupItemState itemState = (BackupItemState)value;

            // Only the two failure cases use the converter parameter. When a binding supplies one,
            // its ToString text is appended after the failure message. For example, a parameter of
            // "timeout" on BIS_BackupFailed gives the backup-failed text, a comma and "timeout".
            // Without a parameter, the bare message is returned.
            switch (itemState)
            {
                case BackupItemState.BIS_WaitLoadFromMobile:
                    return "等待加载数据";
                case BackupItemState.BIS_LoadingFromMobile:
                    return "正在加载数据";
                case BackupItemState.BIS_LoadFailed:
                    if(parameter!=null)
                    {
                        return "加载数据失败，" +parameter.ToString();
                    }
                    return "加载数据失败";
                case BackupItemState.BIS_LoadSucceed:
                    return "已加载数据";
                case BackupItemState.BIS_WaitBackup:
                    return "等待备份";
                case BackupItemState.BIS_DoingBackup:
                    return "正在备份";
                case BackupItemState.BIS_BackupFailed:
                    if(parameter != null)
                    {
                        return "备份失败, " + parameter.ToString();
                    }
                    return "备份失败";
                case BackupItemState.BIS_BackupComplete:
                    return "备份成功";
                default:
                    return "未知状态";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Constant like the other ConvertBack methods; the incoming string is ignored.
            return BackupItemState.BIS_BackupComplete;
        }
    }

    #endregion
}
