/*
 * Maps a count-like binding value to a WPF Visibility, treating null, a zero int, an empty array
 * or an empty ICollection as empty and any other value as non-empty. The parameter picks which
 * side is Visible. Conversion back is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WELBETOR.Activation
{
    public class CountToVisibilityConverter : IValueConverter
    {
        public enum Parameter
        {
            Normal,
            Inverted
        }

        public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
        {
            // A null parameter keeps Normal; a parameter text that names no member makes
            // Enum.Parse throw.
            Parameter visibilityParam = parameter == null ? Parameter.Normal : (Parameter)Enum.Parse( typeof( Parameter ), parameter.ToString() );
            bool visible = value != null;

            if ( visible )
            {
                if ( value is int )
                    visible = (int)value != 0;
                else if ( value is System.Array )
                    visible = ( value as System.Array ).Length != 0;
                else
                {
                    ICollection c = value as ICollection;
                    if ( c != null )
                        visible = c.Count != 0;
                }
            }

            // Visible when non-emptiness matches Normal mode: for example, a count of 3 with
            // Inverted gives true == false, so the result is Collapsed.
            return (visible == ( visibilityParam == Parameter.Normal )) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
        {
            throw new NotSupportedException();
        }
    }
}
