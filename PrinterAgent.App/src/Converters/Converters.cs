/*
 * One-way XAML value converters that turn licence states, nulls, dates and booleans into brushes,
 * visibility and text for bindings. Each converter checks the value's runtime type and falls back
 * to a fixed result for null or unexpected input. Every ConvertBack throws NotSupportedException,
 * so these can only back one-way bindings.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using PrinterAgent.Core.Enums;

namespace PrinterAgent.App.Converters;

/// <summary>
/// Maps a licence state to a status brush: green for active, blue for inactive, orange for grace
/// period and red for the failed or cancelled states.
/// </summary>
public class LicenseStateToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is LicenseState state)
        {
            return state switch
            {
                LicenseState.Active => new SolidColorBrush(Microsoft.UI.Colors.Green),
                LicenseState.Inactive => new SolidColorBrush(Microsoft.UI.Colors.Blue),
                LicenseState.GracePeriod => new SolidColorBrush(Microsoft.UI.Colors.Orange),
                LicenseState.Unlicensed or LicenseState.Invalid or LicenseState.Expired or LicenseState.UserCancelled => new SolidColorBrush(Microsoft.UI.Colors.Red),
                _ => new SolidColorBrush(Microsoft.UI.Colors.Gray)
            };
        }
        // Null or any non-LicenseState value also gets gray.
        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Reverse conversion is unsupported, so a two-way binding would throw here.
        throw new NotSupportedException();
    }
}

public class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        bool isVisible = value != null;
        // For strings an empty value counts as missing, so "" gives Collapsed, while any other
        // non-null object, even 0 or false, gives Visible.
        if (value is string str)
        {
            isVisible = !string.IsNullOrEmpty(str);
        }
        return isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public class DateTimeFormatConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is DateTime dt)
        {
            // The parameter is used as a composite format string with placeholder {0}, so "{0:t}"
            // yields a short time; without one the short date pattern "d" is used, formatted with
            // the current culture rather than the language argument.
            var format = parameter as string ?? "{0:d}";
            return string.Format(format, dt);
        }
        // Null or any non-DateTime value renders as an empty string.
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public class LicenseStateToActivationVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is LicenseState state)
        {
            // The activation UI shows for Unknown, Unlicensed, Invalid and Expired, and is
            // collapsed for any other state.
            return state switch
            {
                LicenseState.Unknown => Visibility.Visible,
                LicenseState.Unlicensed => Visibility.Visible,
                LicenseState.Invalid => Visibility.Visible,
                LicenseState.Expired => Visibility.Visible,
                _ => Visibility.Collapsed
            };
        }
        // A null or non-state value shows the activation UI.
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// True gives Collapsed and false Visible, for content shown while a flag is off.
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed true collapses; null and non-boolean values give Visible.
        return value is true ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
