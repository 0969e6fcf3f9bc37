/*
 * Maps a bool to Visible or Collapsed for WPF bindings; anything not true, including null or a
 * non-bool value, becomes Collapsed, and only Visible converts back to true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AcademicPaperAssistant
{
    public class BoolToVisConverter : IValueConverter
    {
        public static readonly BoolToVisConverter Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Visibility v && v == Visibility.Visible;
    }
}
