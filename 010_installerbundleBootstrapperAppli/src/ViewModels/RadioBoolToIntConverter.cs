/*
 * Lets radio buttons share one bound value, each checked when the value matches its converter
 * parameter.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace installer_bundle.BootstrapperApplication.ViewModels
{
    public class RadioBoolToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // string.Equals(object) needs a string parameter: value 2 with parameter "2" gives
            // true, with integer 2 false.
            return value.ToString().Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // When a button is unchecked, the source is left unchanged; only the checked one
            // writes its parameter.
            if (!value.Equals(true))
                return Binding.DoNothing;
            else
                return parameter;
        }
    }
}
