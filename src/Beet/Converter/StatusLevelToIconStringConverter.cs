/*
 * Maps a bound StatusLevel value to an icon path for WPF bindings; ConvertBack returns null, so
 * only the forward direction yields a value.
 */
using System;
using System.Windows.Data;

namespace Beet.Converter
{
	class StatusLevelToIconStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			StatusLevel level = (StatusLevel)value;
			// Lowercases the enum name, e.g. StatusLevel.Ok becomes /icons/16ok.ico.
			return "/icons/16" + level.ToString().ToLower() + ".ico";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
