/*
 * Turns a port's open flag into the label for its toggle button, so the button offers the opposite
 * action. It works one-way only.
 */
namespace VBB_Tester
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    internal class OpenOrClosedTextConverter : IValueConverter
    {
        #region Implemented Interfaces

        #region IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed bool, since a null or any other type makes the cast throw.
            // For example, true gives "Close Port".
            return (bool)value ? "Close Port" : "Open Port";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Bindings using this converter must be one-way, because converting back always
            // throws.
            throw new NotSupportedException();
        }

        #endregion

        #endregion
    }
}
