/*
 * Two WPF value converters turn a numeric text into a flag, and turn the flag back into "1" or
 * "0".
 */
using System;
using Smart.Paneles;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace Smart.Objetos
{
	public class RangeToBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// A null value gives false; a value that is not a string throws on the cast.
			var Value = (string) value;
			return Value != null && (!Value.StartsWith("-"));
		}


		public object ConvertBack(object value, Type targetType,
			object parameter, CultureInfo culture)
		{
			var Value = (bool) value;
			return !Value ? "0" : "1";
		}
	}
	
	/// <summary>
	/// Also rejects texts that start with "0.": "0.5" gives false, while "1.5" and "0" give true.
	/// </summary>
	public class RateToBooleanConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var Value = (string) value;
			return Value != null && (!Value.StartsWith("-") && !Value.StartsWith("0."));
		}


		public object ConvertBack( object value, Type targetType, 
			object parameter, CultureInfo culture )
		{
			var Value = (bool) value;
			return !Value ? "0" : "1";
		}
	}
}
