/*
 * Compares a bound value with a parameter by their text, for two-way binding between an enum and a
 * bool.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WELBETOR.Activation
{
    public class EnumEqualityConverter : IValueConverter
    {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            if ( value == null || parameter == null )
                return false;

            string checkValue = parameter.ToString();
            return value.ToString() == checkValue;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // Only a true value writes back, parsing the parameter into the target enum type.
            // False, a null parameter or a non-enum target returns Binding.DoNothing, which leaves
            // the source unchanged.
            if ( value is bool && (bool)value && ( parameter != null ) && ( targetType != null ) )
            {
                string useValue = parameter.ToString();
                if ( targetType.IsEnum )
                    return Enum.Parse( targetType, useValue );
            }

            return Binding.DoNothing;
        }
    }
}
