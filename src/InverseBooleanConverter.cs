/*
 * Value converter for bindings that inverts a bool in both directions, with a fixed fallback for
 * any input that is not a bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Converter that represents reversed value of Boolean
    /// </summary>
    public class InverseBooleanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A null or non-bool value converts to true here, while ConvertBack falls back to
            // false for the same input.
            return value is bool bl ? !bl : true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return value is bool bl ? !bl : false;
        }
    }
}
