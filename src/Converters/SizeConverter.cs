/*
 * Turns a byte count into a short size label for WPF bindings, in three variants. Each converts
 * the value to long and then picks a unit by threshold: under 1 gives zero, under 1024 gives one
 * kilobyte, under 1024000 kilobytes, under 1048576000 megabytes, and gigabytes above that.
 * SizeGarbageConverter rounds KB and MB to whole numbers, and CleanSizeGarbageConverter adds a
 * prefix chosen by the converter parameter.
 */
using System;
using System.Windows.Data;

namespace Elvidor.Converters
{
	[ValueConversion(typeof(int), typeof(string))]
	public class SizeConverter : IValueConverter
	{
		#region IValueConverter Members


		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A null value converts to 0, which lands in the zero case.
			long intValue = System.Convert.ToInt64(value);

			if (intValue < 1)
			{
				return "0Kb";
			}
			else if (intValue < 1024)
			{
				return "1Kb";
			}
			// The megabyte step starts at 1024000, not 1048576, so 1040000 bytes becomes about
			// 0.99 and is shown as "1.0Mb".
			if (intValue < 1024000)
			{
				// For example, 1536 bytes gives 1.5, which is formatted as "1.5Kb".
				double num = intValue / 1024.0;
				return string.Format("{0:F1}Kb", num);
			}
			else if (intValue < 1048576000)
			{
				double num = intValue / 1024.0 / 1024.0;
				return string.Format("{0:F1}Mb", num);
			}
			else
			{
				double num = intValue / 1024.0 / 1024.0 / 1024.0;
				return string.Format("{0:F1}Gb", num);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return 0;
		}

		#endregion
	}

	[ValueConversion(typeof(int), typeof(string))]
	public class SizeGarbageConverter : IValueConverter
	{
		#region IValueConverter Members


		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			long intValue = System.Convert.ToInt64(value);

			if (intValue < 1)
			{
				return "0KB";
			}
			else if (intValue < 1024)
			{
				return "1KB";
			}
			if (intValue < 1024000)
			{
				// Convert.ToInt32 rounds halves to the nearest even number, so 1536 bytes (1.5)
				// gives "2KB" and 2560 bytes (2.5) also gives "2KB".
				var num = System.Convert.ToInt32(intValue / 1024.0);
				return string.Format("{0}KB", num);
			}
			else if (intValue < 1048576000)
			{
				var num = System.Convert.ToInt32(intValue / 1024.0 / 1024.0);
				return string.Format("{0}MB", num);
			}
			else
			{
				// Gigabytes keep one decimal, while KB and MB are whole numbers.
				double num = intValue / 1024.0 / 1024.0 / 1024.0;
				return string.Format("{0:F1}GB", num);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return 0;
		}

		#endregion
	}

	[ValueConversion(typeof(int), typeof(string))]
	public class CleanSizeGarbageConverter : IValueConverter
	{
		#region IValueConverter Members


		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string context = string.Empty;
			long intValue = System.Convert.ToInt64(value);

			if (intValue < 1)
			{
				context = "0KB";
			}
			else if (intValue < 1024)
			{
				return "1KB";
			}
			else if (intValue < 1024000)
			{
				var num = System.Convert.ToInt32(intValue / 1024.0);
				context = string.Format("{0}KB", num);
			}
			else if (intValue < 1048576000)
			{
				var num = System.Convert.ToInt32(intValue / 1024.0 / 1024.0);
				context = string.Format("{0}MB", num);
			}
			else
			{
				double num = intValue / 1024.0 / 1024.0 / 1024.0;
				context = string.Format("{0:F1}GB", num);
			}

			// A non-null parameter that is not a string throws InvalidCastException.
			string param = (parameter == null) ? "" : (string)parameter;
			// Only the exact, case-sensitive "Memory" selects the memory prefix; any other value
			// gets the space prefix.
			if (param == "Memory")
			{
				return string.Format("可清理内存 {0}", context);
			}

			return string.Format("可清理空间 {0}", context);

		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return 0;
		}

		#endregion
	}
}
