/*
 * Turns a null binding value into Collapsed and any other value into Visible, so an element shows
 * only while its bound value exists; converting back throws.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace MelnoRa.Converters;

/// <summary>
/// null 时隐藏，否则显示。
/// </summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value == null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
