/*
 * WPF value converter that turns an integer day count into display text. With no recognized
 * parameter it returns the count itself; "Rest", "OneWord" and "Rest2" instead return a word or
 * phrase that agrees with the number. Under a Russian UI culture, agreement follows the number's
 * last digit, with 11 to 19 treated separately. Other languages distinguish only 1 from other
 * counts. ConvertBack is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace WELBETOR.Activation
{
    public class DaysConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int; anything else makes this cast throw.
            var val = (int)value;

            // Counts of zero or below are shown as 1; for example, -3 becomes 1.
            if (val < 1)
                val = 1;

            // "Rest" returns a Russian verb form agreeing with the count, and an empty string in
            // other languages.
            if (parameter != null && parameter.ToString() == "Rest")
            {
                if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru")
                {
                    if (val < 1)
                        return "Осталось";

                    if (val == 1)
                        return "Остался";

                    // For example, 112 % 100 = 12, so 112 takes this branch rather than the case
                    // its last digit, 2, would pick.
                    if (val % 100 > 10 && val % 100 < 20)
                        return "Осталось";

                    // For example, 21 ends in 1 and gives the first form, while 25 ends in 5 and
                    // falls to default.
                    switch (val % 10)
                    {
                        case 1: return "Остался";
                        case 2:
                        case 3:
                        case 4: return "Осталось";
                        default: return "Осталось";
                    }
                }
                else
                {
                    return string.Empty;
                }
            }

            // "OneWord" returns only the day noun, without the number.
            if (parameter != null && parameter.ToString() == "OneWord")
            {
                if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru")
                {
                    if (val < 1)
                        return Properties.Resources.Days;

                    if (val == 1)
                        return Properties.Resources.Day;

                    if (val % 100 > 10 && val % 100 < 20)
                        return Properties.Resources.Days;

                    switch (val % 10)
                    {
                        case 1: return Properties.Resources.Day;
                        case 2:
                        case 3:
                        // Days2 is used for endings 2 to 4; for example, 104 % 100 = 4 and 104 %
                        // 10 = 4.
                        case 4: return Properties.Resources.Days2;
                        default: return Properties.Resources.Days;
                    }
                }
                else
                {
                    if (val == 1)
                        return Properties.Resources.Day;

                    return Properties.Resources.Days;
                }
            }

            // In Russian, "Rest2" picks the noun exactly as "OneWord" does. Other languages get a
            // whole phrase, with the count inserted into DaysLeft through string.Format.
            if (parameter != null && parameter.ToString() == "Rest2")
            {
                if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru")
                {
                    if (val < 1)
                        return Properties.Resources.Days;

                    if (val == 1)
                        return Properties.Resources.Day;

                    if (val % 100 > 10 && val % 100 < 20)
                        return Properties.Resources.Days;

                    switch (val % 10)
                    {
                        case 1: return Properties.Resources.Day;
                        case 2:
                        case 3:
                        case 4: return Properties.Resources.Days2;
                        default: return Properties.Resources.Days;
                    }
                }
                else
                {
                    if (val == 1)
                        return Properties.Resources.DayLeft;

                    return string.Format(Properties.Resources.DaysLeft, val);
                }
            }
            // The count is returned as text after the clamp above, so 0 shows as "1".
            return val.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
