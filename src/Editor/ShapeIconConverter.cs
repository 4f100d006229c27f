using System.Globalization;
using System.Windows.Data;
namespace Caldevel.Editor;

/// <summary>Turns a <see cref="ShapeKind"/> into the geometry icon the floating bar draws.</summary>
public sealed class ShapeIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Annotations.ShapeGeometries.For(value is ShapeKind kind ? kind : ShapeKind.Triangle);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
