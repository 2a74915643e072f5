/*
 * Converts between WPF binding text and uint or long seconds counted from Date2000; null shows
 * Date2000 itself, and other types pass through unchanged.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace ControlLibGui.BindingConverter {
	public class DateTimeConverter : IValueConverter
	{
		public static readonly DateTime Date2000 = new DateTime(2000,1,1,0,0,0);
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value==null) {
				return Date2000.ToString();
			}
			if(value is uint) {
				return Date2000.AddSeconds((uint)value).ToString();
			}
			if(value is long) {
				return Date2000.AddSeconds((long)value).ToString();
			}
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try {
				if (value is string)
				{
					// Integer division truncates to whole seconds, so text one day after Date2000
					// gives 86400; a parse failure shows a message box and returns the text
					// unchanged.
					return (uint)((DateTime.Parse(value.ToString()).Ticks-Date2000.Ticks)/TimeSpan.TicksPerSecond);
				}
			} catch (Exception) {
				MessageBox.Show("Invalid date: "+value);
			}
			return value;
		}
	}
}
