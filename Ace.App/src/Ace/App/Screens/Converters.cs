/*
 * Three one-way WPF binding converters turn a bool or a string into a Visibility. They use
 * Collapsed rather than Hidden, so a hidden element takes no layout space. Each ConvertBack
 * throws, so they suit only one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ace.App.Screens;

/// <summary>true → Visible, anything else → Collapsed.</summary>
public sealed class BoolToVis : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; false, null and any non-bool value all give Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}

/// <summary>true → Collapsed, anything else → Visible.</summary>
public sealed class NotBoolToVis : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}

/// <summary>Non-empty text → Visible, null or empty → Collapsed.</summary>
public sealed class TextToVis : IValueConverter
{
    /// <summary>
    /// The as cast turns any non-string value, such as a number, into null, so it collapses like
    /// empty text.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => throw new NotSupportedException();
}
