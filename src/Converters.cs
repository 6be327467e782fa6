/*
 * WPF value converters that turn bound values into Visibility or bool for display. Only
 * EqualsConverter converts back: it returns its parameter when the bound value becomes true and
 * Binding.DoNothing otherwise, so a checked control writes its parameter into the source and an
 * unchecked one leaves the source alone.
 */
using System.Windows;
using System.Windows.Data;

namespace ImportMediaPro;

public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is null || (value is string s && s.Length == 0) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => throw new NotSupportedException();
}

public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => object.Equals(value?.ToString(), p?.ToString());

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is bool b && b ? p : Binding.DoNothing;
}

public sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => object.Equals(value?.ToString(), p?.ToString()) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => throw new NotSupportedException();
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c)
        => throw new NotSupportedException();
}
