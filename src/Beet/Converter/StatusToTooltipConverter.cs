/*
 * Builds the multi-line tooltip text for a network status in a WPF binding. The text holds the
 * scope, then the labelled volume, then the labelled throughput, then any detail. It returns null
 * when the status is missing or its level is not Ok.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Net.NetworkInformation;
using Beet.i18n;

namespace Beet.Converter
{
    public class StatusToTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = null;
            // A direct cast, so a bound value of any other type throws here, while null passes and
            // yields null text.
            NetworkStatus status = (NetworkStatus)value;

            if (null != status && StatusLevel.Ok == status.Level)
            {
                text = status.Scope
                    + Environment.NewLine + Message.Format("MainWindow.LabelVolume") + " " + status.Volume
                    + Environment.NewLine + Message.Format("MainWindow.LabelThroughput") + " " + status.Throughput;

                var detail = status.Detail;
                if (null != detail)
                {
                    text += Environment.NewLine + detail;
                }
            }
            return text;
        }

        /// <summary>
        /// Conversion is one-way, and nothing is ever written back to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
