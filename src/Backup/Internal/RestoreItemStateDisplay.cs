/*
 * Supplies a WPF binding converter that turns each per-item restore state into a fixed display
 * string. Any value not listed falls back to a generic unknown-state string, and ConvertBack
 * ignores its input.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Elvidor.Backup.Internal
{
	[ValueConversion(typeof(RestoreItemState), typeof(string))]
	public class RestoreItemStateDisplay : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing cast: a null or non-RestoreItemState bound value throws here instead of
			// reaching the fallback below.
			RestoreItemState state = (RestoreItemState)value;
			switch(state)
			{
				case RestoreItemState.RIS_WaitLoadFromDisk:
					return "等待解析";
				case RestoreItemState.RIS_LoadingFromDisk:
					return "正在解析";
				case RestoreItemState.RIS_LoadFailed:
					return "解析失败";
				case RestoreItemState.RIS_LoadSucceed:
					return "解析成功";
				case RestoreItemState.RIS_DoingRestore:
					return "正在还原";
				case RestoreItemState.RIS_WaitRestore:
					return "等待还原";
				case RestoreItemState.RIS_RestoreComplete:
					return "还原成功";
				case RestoreItemState.RIS_RestoreFailed:
					return "还原失败";
				case RestoreItemState.RIS_RestoreFailedNeedSdCard:
					return "SD卡未准备好";
			}
			// Reached for any value without a case above, including numbers cast to the enum that
			// match no named member.
			return "未知状态";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Returns a constant whatever the input, so a two-way binding would always write back
			// RIS_RestoreComplete.
			return RestoreItemState.RIS_RestoreComplete;
		}

		#endregion
	}
}
