using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Caldevel.Editor;

/// <summary>
/// Lays the toolbar items out on lines along <see cref="Orientation"/> and starts a new line when
/// the next item doesn't fit. Spacers share out the free room of their line. While unlocked, an
/// item can be dragged to another place in the panel.
/// </summary>
public sealed class ToolbarPanel : Panel
{
    /// <summary>The room a spacer keeps on a full line, so its groups never touch.</summary>
    private const double SpacerGap = 8;

    public static readonly DependencyProperty OrientationProperty =
        DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(ToolbarPanel),
            new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>The id the saved toolbar order and the hidden list know an item by.</summary>
    public static readonly DependencyProperty ItemIdProperty =
        DependencyProperty.RegisterAttached("ItemId", typeof(string), typeof(ToolbarPanel));

    /// <summary>The name of an item in the "show buttons" menu; items without one are not listed.</summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached("Title", typeof(string), typeof(ToolbarPanel));

    public static string? GetItemId(UIElement element) => (string?)element.GetValue(ItemIdProperty);
    public static void SetItemId(UIElement element, string value) => element.SetValue(ItemIdProperty, value);
    public static string? GetTitle(UIElement element) => (string?)element.GetValue(TitleProperty);
    public static void SetTitle(UIElement element, string value) => element.SetValue(TitleProperty, value);

    private UIElement? _pressed;
    private Point _pressPoint;
    private bool _dragging;
    private bool _moved;

    /// <summary>Raised once a drag has put an item in another place.</summary>
    public event EventHandler? OrderChanged;

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public bool IsLocked { get; set; } = true;

    /// <summary>The length all visible items take on one unbroken line, as of the last measure.</summary>
    public double SingleLineLength { get; private set; }

    /// <summary>The items in display order, hidden ones included; a copy, so the caller may change the panel while reading it.</summary>
    public IReadOnlyList<UIElement> Items => InternalChildren.Cast<UIElement>().ToList();

    private bool Horizontal => Orientation == Orientation.Horizontal;

    private static bool IsOpenSpacer(UIElement item) => item is ToolbarSpacer && item.Visibility != Visibility.Collapsed;

    private double LengthOf(UIElement item) =>
        IsOpenSpacer(item) ? SpacerGap : Horizontal ? item.DesiredSize.Width : item.DesiredSize.Height;

    private double ThicknessOf(UIElement item) => Horizontal ? item.DesiredSize.Height : item.DesiredSize.Width;

    /// <summary>Breaks the measured items into lines no longer than <paramref name="limit"/>, except
    /// where one item alone is longer.</summary>
    private List<(List<UIElement> Items, double Length, double Thickness)> Lines(double limit)
    {
        var lines = new List<(List<UIElement> Items, double Length, double Thickness)>();
        var items = new List<UIElement>();
        double length = 0, thickness = 0;
        foreach (UIElement item in InternalChildren)
        {
            double itemLength = LengthOf(item);
            if (items.Count > 0 && length + itemLength > limit)
            {
                lines.Add((items, length, thickness));
                items = [];
                length = thickness = 0;
            }
            items.Add(item);
            length += itemLength;
            thickness = Math.Max(thickness, ThicknessOf(item));
        }
        if (items.Count > 0) lines.Add((items, length, thickness));
        return lines;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Each item asks for its natural size; the line decides how thick it is drawn.
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (UIElement item in InternalChildren)
            item.Measure(unbounded);
        SingleLineLength = InternalChildren.Cast<UIElement>().Sum(LengthOf);

        double longest = 0, total = 0;
        foreach (var line in Lines(Horizontal ? availableSize.Width : availableSize.Height))
        {
            longest = Math.Max(longest, line.Length);
            total += line.Thickness;
        }
        return Horizontal ? new Size(longest, total) : new Size(total, longest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double limit = Horizontal ? finalSize.Width : finalSize.Height;
        double across = 0;
        foreach (var line in Lines(limit))
        {
            int spacers = line.Items.Count(IsOpenSpacer);
            double share = spacers > 0 ? Math.Max(0, limit - line.Length) / spacers : 0;
            double along = 0;
            foreach (var item in line.Items)
            {
                double length = LengthOf(item) + (IsOpenSpacer(item) ? share : 0);
                item.Arrange(Horizontal
                    ? new Rect(along, across, length, line.Thickness)
                    : new Rect(across, along, line.Thickness, length));
                along += length;
            }
            across += line.Thickness;
        }
        return finalSize;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        if (IsLocked) return;
        // Nothing is handled yet, so a press without a drag still clicks the button.
        _pressed = ItemFrom(e.OriginalSource as DependencyObject);
        _pressPoint = e.GetPosition(this);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);
        if (_pressed is null) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag();
            return;
        }
        var p = e.GetPosition(this);
        if (!_dragging)
        {
            if (Math.Abs(p.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(p.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Taking the capture from the pressed button also keeps it from clicking on release.
            _dragging = CaptureMouse();
            if (!_dragging)
            {
                _pressed = null;
                return;
            }
        }
        MoveTo(p);
        e.Handled = true;
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        if (!_dragging)
        {
            _pressed = null;
            return;
        }
        e.Handled = true;
        // Losing the capture ends the drag.
        ReleaseMouseCapture();
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // The pressed button losing its capture to this panel bubbles here too; only the panel's own loss ends the drag.
        if (ReferenceEquals(e.OriginalSource, this)) EndDrag();
    }

    private void EndDrag()
    {
        bool moved = _moved;
        _pressed = null;
        _dragging = _moved = false;
        if (moved) OrderChanged?.Invoke(this, EventArgs.Empty);
    }

    private UIElement? ItemFrom(DependencyObject? element)
    {
        for (var e = element; e is Visual; e = VisualTreeHelper.GetParent(e))
            if (e is UIElement item && ReferenceEquals(VisualTreeHelper.GetParent(e), this)) return item;
        return null;
    }

    /// <summary>Puts the dragged item in the place of the item under the pointer.</summary>
    private void MoveTo(Point p)
    {
        foreach (UIElement item in InternalChildren)
        {
            if (item == _pressed || item.Visibility != Visibility.Visible) continue;
            var rect = new Rect((Point)VisualTreeHelper.GetOffset(item), item.RenderSize);
            if (!rect.Contains(p)) continue;
            int from = InternalChildren.IndexOf(_pressed), to = InternalChildren.IndexOf(item);
            // The item passes its neighbour only beyond the neighbour's middle; otherwise a short
            // item dragged over a long one would swap back and forth.
            double middle = Horizontal ? rect.X + rect.Width / 2 : rect.Y + rect.Height / 2;
            double pos = Horizontal ? p.X : p.Y;
            if (to > from ? pos < middle : pos > middle) return;
            InternalChildren.RemoveAt(from);
            InternalChildren.Insert(to, _pressed);
            _moved = true;
            return;
        }
    }
}

/// <summary>Splits a toolbar into groups: a gap that takes a share of its line's free room.</summary>
public sealed class ToolbarSpacer : FrameworkElement
{
}
