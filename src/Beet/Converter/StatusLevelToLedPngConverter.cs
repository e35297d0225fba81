/*
 * Maps a bound StatusLevel value to an LED image path for WPF bindings; ConvertBack returns null,
 * so only the forward direction yields a value.
 */
using System;
using System.Windows.Data;

namespace Beet.Converter
{
	class StatusLevelToLedPngConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			StatusLevel level = (StatusLevel)value;
			// Lowercases the enum name, e.g. StatusLevel.Error becomes /img/led-error.png.
			return "/img/led-" + level.ToString().ToLower() + ".png";
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}
}
