/*
 * A WPF value converter that maps a nonzero int to true and zero to false; converting back throws,
 * so it is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ValueConverter
{
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unboxing to int throws for null or any other type, such as long or string, and that
            // case returns false.
            try
            {
                int iFocalNumIndex = (int)value;

                if (iFocalNumIndex == 0)
                {
                    return false;
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
