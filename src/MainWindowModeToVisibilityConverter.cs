/*
 * Value converter that shows a bound element only when the bound window mode equals the mode named
 * by the converter parameter, and collapses it otherwise. A static list of hidden modes, filled
 * through AddHiddenVisibilityMode, is shared by every converter instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace WELBETOR.Activation {
    /// <summary>
    /// Converter between MainWindowMode and Visibility
    /// </summary>
    public class MainWindowModeToVisibilityConverter : IValueConverter {
        private static List<MainWindowMode> _hiddenModes = new List<MainWindowMode>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With no parameter the target is Activation; otherwise the parameter's text is parsed
            // as an enum member name, so a name matching no member throws.
            MainWindowMode targetMode = parameter == null ? MainWindowMode.Activation : (MainWindowMode)Enum.Parse(typeof(MainWindowMode), parameter.ToString());
            if ((MainWindowMode)value == targetMode) return Visibility.Visible;
            if (_hiddenModes.Contains(targetMode)) return Visibility.Collapsed;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter works only one way, so it suits OneWay bindings.
            throw new NotImplementedException();
        }

        /// <summary>
        /// Adding a mode that is already listed leaves the list unchanged, so repeated calls keep
        /// one entry per mode.
        /// </summary>
        public static void AddHiddenVisibilityMode(MainWindowMode mode) {
            if(!_hiddenModes.Contains(mode))
                _hiddenModes.Add(mode);
        }
    }
}
