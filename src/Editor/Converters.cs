using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>Scales a corner radius for the preview, capped at 14, rounding only the top-left corner.</summary>
public sealed class CornerPreviewConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        double radius = value is double d ? d : 0;
        // Only the top-left corner is rounded, at 70% of the value and at most 14; for example 10
        // gives 7 and 30 gives 14. Non-double input yields 0.
        return new CornerRadius(Math.Min(14, radius * 0.7), 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>CursorKind → icon geometry.</summary>
public sealed class CursorIconConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a CursorKind falls back to the Arrow geometry.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => CursorGeometries.For(value is CursorKind k ? k : CursorKind.Arrow);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
