/*
 * Converts between DateTime and whole seconds counted from 1 January 1970, and turns a receiver
 * connection state into a brush for one-way WPF bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LMaxFeeder.Converters
{
    public static class DateConverters
    {
        public static DateTime MT4BaseDate = new DateTime(1970, 1, 1);

        /// <summary>
        /// Example: 86400 gives 2 January 1970; negative values give dates before the base.
        /// </summary>
        public static DateTime FromMT4Time(long time)
        {
            return MT4BaseDate.AddSeconds(time);
        }

        public static long ToMT4Time(DateTime time)
        {
            // Earlier dates are clamped to the base, so the result is never negative.
            if (time < MT4BaseDate)
                time = MT4BaseDate;
            // The cast truncates fractional seconds, so 1.9 seconds past the base gives 1.
            return (long)(time - MT4BaseDate).TotalSeconds;
        }
    }

    public class StateToColorConverter : IValueConverter
    {
        private static System.Windows.Media.SolidColorBrush redBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
        private static System.Windows.Media.SolidColorBrush blueBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Blue);
        private static System.Windows.Media.SolidColorBrush greenBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkGreen);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A value that is null or not this enum fails the cast, and the empty catch falls
                // through to red.
                var state = (PrisaNex.DorvevikReceiverState)value;

                if (state == PrisaNex.DorvevikReceiverState.Disconnected)
                    return redBrush;
                else if (state == PrisaNex.DorvevikReceiverState.Connecting)
                    return greenBrush;
                else if (state == PrisaNex.DorvevikReceiverState.Connected)
                    return blueBrush;
                else if (state == PrisaNex.DorvevikReceiverState.Reconnecting)
                    return greenBrush;
            }
            catch { }

            // Also reached for any state value not matched above.
            return redBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
