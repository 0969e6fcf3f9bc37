/*
 * Maps a boxed true to Visible and anything else, including null, false or a non-bool, to
 * Collapsed; ConvertBack gives true only for Visible, so Hidden becomes false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AcademicPaperAssistant.Windows;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is bool and true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is Visibility.Visible ? true : false;
    }
}
