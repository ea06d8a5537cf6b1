using System;
using System.Globalization;
using System.Windows.Data;

namespace ZenviVioUi.Util
{
    /// <summary>
    /// Hands the values of a MultiBinding on as one object[], the parameter of the commands that
    /// take a pair such as { window, item } or { model, code }.
    /// </summary>
    public class CommandParametersConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
