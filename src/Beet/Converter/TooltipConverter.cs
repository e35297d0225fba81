/*
 * Turns a NetworkStatus into multi-line tooltip text for a binding. ConvertBack returns null, so
 * the binding works one way only.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;
using Beet.i18n;

namespace Beet.Converter
{
    class TooltipConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //Convert the Status to a string for the tooltip
            string tooltip = Message.Format("MainWindow.Title");
            // A null value skips both extra lines and leaves only the title, while a value of
            // another type throws InvalidCastException.
            NetworkStatus stat = (NetworkStatus )value;
            if( stat != null )
            {
                var trans = Translator.Instance;
                tooltip += Environment.NewLine + stat.Info;
                // The device count is added only at StatusLevel.Ok, as a third line: the label, a
                // space, then a count such as 3.
                if (stat.Level == StatusLevel.Ok)
                    tooltip += Environment.NewLine + trans.Find("MainWindow.LabelConnectedDevices") + " "
                    + stat.ConnectedDevices;
            }
            return tooltip;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
