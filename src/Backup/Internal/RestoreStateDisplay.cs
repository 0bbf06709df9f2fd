/*
 * Supplies a WPF binding converter that turns the overall restore state into a one-line status
 * message for the view. States without a case get the generic unknown-state string, and
 * ConvertBack returns a constant.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Elvidor.Backup.Internal
{
	[ValueConversion(typeof(RestoreState), typeof(string))]
	public class RestoreStateDisplay : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Unboxing cast: a null or non-RestoreState value throws rather than falling through
			// to the default text.
			RestoreState state = (RestoreState)value;
			switch(state)
			{
				case RestoreState.RS_SelectBackupFile:
					return "请选择一个备份文件来还原";
				case RestoreState.RS_ParsingFile:
					return "正在解析备份文件，请稍候...";
				case RestoreState.RS_ParseSucceed:
					return "备份文件解析成功，请选择需要还原的数据";
				case RestoreState.RS_ConnectionLosed:
					return "USB连接中断，还原失败";
				// RS_ConnectionLosed and RS_ConnectionLosedIn2ndView map to the same text; only
				// the first-view loss gets a different message.
				case RestoreState.RS_ConnectionLosedIn1stView:
					return "USB连接中断，请重新连接手机";
				case RestoreState.RS_ConnectionLosedIn2ndView:
					return "USB连接中断，还原失败";
				case RestoreState.RS_ParseFailed:
					return "备份文件解析失败，请另外选一个备份文件";
				case RestoreState.RS_DoingRestore:
					return "正在还原中，请稍候...";
				case RestoreState.RS_RestoreSucceed:
					return "还原完成";
			}
			// Reached for any unlisted value, including numbers cast to the enum that match no
			// named member.
			return "未知状态";
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Constant result, so a two-way binding can only ever write back RS_RestoreSucceed.
			return RestoreState.RS_RestoreSucceed;
		}

		#endregion
	}
}
