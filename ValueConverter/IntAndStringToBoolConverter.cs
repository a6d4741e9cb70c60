/*
 * A WPF multi-value converter that gives true only for a nonzero int followed by a string with
 * non-blank text; converting back throws, so it is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ValueConverter
{
    internal class IntAndStringToBoolConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-int first value, a null or non-string second value, or fewer than two values
            // all throw here and end as false.
            try
            {
                int iFocalNumIndex = (int)values[0];
                string strMarkColor = values[1] as string;

                if (iFocalNumIndex == 0 || strMarkColor.Trim().Length == 0)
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

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
