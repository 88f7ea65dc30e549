/*
 * Turns a null binding value into Visible and any other value into Collapsed, the reverse of
 * NullToVisibilityConverter; converting back is not supported and throws.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace MelnoRa.Converters;

/// <summary>
/// null 时显示，否则隐藏（用于图标缺失时的占位图标）。
/// </summary>
public sealed class InverseNullToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
        => value == null ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
