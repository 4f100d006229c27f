/*
 * Keeps an angle in degrees, 0 pointing up and growing clockwise, plus a radial flag, and redraws
 * the knob, needle, small preview arrow, text box and tooltip from them in UpdateVisuals whenever
 * either changes. Pointer input goes through AngleAt, which snaps the raw angle. A press captures
 * the canvas, dragging sends Preview calls, and losing capture ends the drag with one Commit. The
 * wheel and the text box commit directly. Preview and Commit both clear the radial flag, so only
 * the radial toggle can turn it on.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Caldevel.Infrastructure;
using Caldevel.Resources;

namespace Caldevel.Editor;

/// <summary>
/// Angle dial in a popup: snaps to 45 degrees while dragging, takes typed angles
/// and the mouse wheel, and has a toggle for a radial gradient.
/// </summary>
public partial class GradientAngleDial : UserControl
{
    /// <summary>
    /// Knob and needle positions are measured from the point (Center, Center) in DialCanvas
    /// coordinates, and Radius is the needle length.
    /// </summary>
    const double Center = 70, Radius = 50;

    /// <summary>Fires while the angle is being dragged.</summary>
    public event Action<double>? AngleChanging;

    /// <summary>Fires once when the user has finished with a value, by dragging, the wheel or the keyboard.</summary>
    public event Action<double>? AngleCommitted;

    /// <summary>Fires when radial is switched on or off from within the dial.</summary>
    public event Action<bool>? RadialChanged;

    /// <summary>
    /// Kept normalized to [0, 360) at one decimal place; 180 points straight down.
    /// </summary>
    double _angle = 180;
    /// <summary>
    /// _dragging is true only while DialCanvas holds the capture taken on a press.
    /// </summary>
    bool _isRadial, _dragging;

    public GradientAngleDial()
    {
        InitializeComponent();
        BuildTicks();
        UpdateVisuals();
    }

    public double Angle
    {
        get => _angle;
        // Normalizing here means -90 is stored as 270 and 360 as 0.
        set { _angle = Normalize(value); UpdateVisuals(); }
    }

    public bool IsRadial
    {
        get => _isRadial;
        set { _isRadial = value; UpdateVisuals(); }
    }

    static double Normalize(double angle)
    {
        // Brings negatives into range: -30 % 360 is -30, plus 360 gives 330, and % 360 keeps 330;
        // 725 becomes 5.
        angle = (angle % 360 + 360) % 360;
        // Rounding can reach 360, for example 359.97 rounds to 360.0, so that case is mapped to 0.
        return Math.Round(angle, 1) >= 360 ? 0 : Math.Round(angle, 1);
    }

    static Vector Direction(double angle)
    {
        var rad = angle * Math.PI / 180.0;
        // Screen Y grows downward, so 0 gives (0, -1), pointing up, and 90 gives (1, 0), pointing
        // right.
        return new Vector(Math.Sin(rad), -Math.Cos(rad));
    }

    void BuildTicks()
    {
        for (var i = 0; i < 8; i++)
        {
            var dir = Direction(i * 45);
            var inner = 54;
            var outer = Radius + (i % 2 == 0 ? 11 : 8);   // longer on the cardinal directions
            // The stroke is set on Children[i] right after the add, which holds only while Ticks
            // starts empty; the resource reference lets the stroke follow the brush if the
            // resource changes.
            Ticks.Children.Add(new Line
            {
                X1 = Center + dir.X * inner, Y1 = Center + dir.Y * inner,
                X2 = Center + dir.X * outer, Y2 = Center + dir.Y * outer,
                StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
            });
            ((Line)Ticks.Children[i]).SetResourceReference(Shape.StrokeProperty, "SubtleTextBrush");
        }
    }

    void UpdateVisuals()
    {
        // angle: pointing up is 0, increasing clockwise, same as CSS
        var dir = Direction(_angle);
        // For 180 the direction is about (0, 1), so the end is about (70, 120).
        var end = new Point(Center, Center) + dir * Radius;

        Canvas.SetLeft(Knob, end.X - Knob.Width / 2);
        Canvas.SetTop(Knob, end.Y - Knob.Height / 2);
        Needle.X2 = end.X;
        Needle.Y2 = end.Y;
        // The dial is only dimmed while radial is on; it still takes input, and any angle input
        // turns radial off.
        DialCanvas.Opacity = _isRadial ? 0.45 : 1;

        SmallRotate.Angle = _angle;
        SmallArrow.Visibility = _isRadial ? Visibility.Collapsed : Visibility.Visible;
        SmallRadial.Visibility = _isRadial ? Visibility.Visible : Visibility.Collapsed;
        RadialToggle.IsChecked = _isRadial;

        // Leaves the text alone while the user is typing in the box, so an update from outside
        // does not overwrite their edit.
        if (!AngleBox.IsKeyboardFocusWithin)
        {
            AngleBox.Text = _angle.ToString("0.#", CultureInfo.CurrentCulture);
        }

        Toggle.ToolTip = _isRadial
            ? Strings.Gradient_DirectionRadial
            : string.Format(Strings.Gradient_Direction, _angle.ToString("0.#", CultureInfo.CurrentCulture));
    }

    /// <summary>Angle at the pointer; alt gives whole degrees, shift 15° steps, otherwise 45° within a 6° catch.</summary>
    double AngleAt(Point p)
    {
        var delta = p - new Point(Center, Center);
        // Within a pixel of the centre the direction is undefined, so the current angle is kept.
        if (delta.Length < 1) return _angle;

        // Atan2(dx, -dy) measures clockwise from up: a pointer to the right gives 90, one above
        // gives 0, and one to the left gives -90, normalized to 270.
        var raw = Normalize(Math.Atan2(delta.X, -delta.Y) * 180.0 / Math.PI);

        var modifiers = Keyboard.Modifiers;
        // Alt is tested first, so it wins when Alt and Shift are both held.
        if (modifiers.HasFlag(ModifierKeys.Alt)) return Normalize(Math.Round(raw));   // 1°
        if (modifiers.HasFlag(ModifierKeys.Shift)) return Normalize(Math.Round(raw / 15) * 15);  // 15°

        // Example: raw 49 rounds to 45 and is 4 off, so it snaps to 45; raw 52 is 7 off and stays
        // 52; raw 358 snaps to 360, which Normalize turns into 0.
        var snapped = Math.Round(raw / 45) * 45;
        return Normalize(Math.Abs(raw - snapped) <= 6 ? snapped : Math.Round(raw));            // anything within 6° snaps
    }

    void Dial_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var angle = AngleAt(e.GetPosition(DialCanvas));
        // If capture fails there is no drag, and the press commits at once.
        _dragging = DialCanvas.CaptureMouse();

        if (_dragging) Preview(angle);
        else Commit(angle);

        e.Handled = true;
    }

    void Dial_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragging) Preview(AngleAt(e.GetPosition(DialCanvas)));
    }

    void Dial_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing capture raises LostMouseCapture, which does the commit.
        if (_dragging) DialCanvas.ReleaseMouseCapture();
    }

    void Dial_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can also be lost without a mouse up; either way the drag ends by committing the
        // last previewed angle.
        if (!_dragging) return;
        _dragging = false;
        Commit(_angle);
    }

    void Dial_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? 1.0 : 15.0;
        var target = e.Delta > 0 ? _angle + step : _angle - step;
        // The 15 degree step is rounded to a multiple of 15: from 50 up gives 65, which rounds to
        // 60, and down gives 35, which rounds to 30.
        Commit(step == 15 ? Math.Round(target / 15) * 15 : target);
        e.Handled = true;
    }

    void Preview(double angle)
    {
        // The field is cleared before Angle is set, so the setter's UpdateVisuals already shows
        // the linear state.
        _isRadial = false;
        Angle = angle;
        AngleChanging?.Invoke(_angle);
    }

    void Commit(double angle)
    {
        _isRadial = false;
        Angle = angle;
        AngleCommitted?.Invoke(_angle);
    }

    void AngleBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ApplyTypedAngle();
            AngleBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape throws away the typed text and unchecks Toggle without committing anything.
            AngleBox.Text = _angle.ToString("0.#", CultureInfo.CurrentCulture);
            Toggle.IsChecked = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// After Enter, losing focus parses the same text again, but the inequality check in
    /// ApplyTypedAngle stops a second commit.
    /// </summary>
    void AngleBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ApplyTypedAngle();

    void ApplyTypedAngle()
    {
        // Trailing degree signs are stripped, so "45°" becomes "45".
        var text = AngleBox.Text.Trim().TrimEnd('°');
        // In a culture with a comma decimal, "12.5" fails the first parse, because Float does not
        // allow group separators, and the invariant parse reads it as 12.5.
        if ((double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var angle)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out angle))
            && (Normalize(angle) != _angle || _isRadial))
        {
            Commit(angle);
        }
        else
        {
            // Unparsable or unchanged input is replaced with the stored value's own formatting, so
            // "90.0" becomes "90".
            AngleBox.Text = _angle.ToString("0.#", CultureInfo.CurrentCulture);
        }
    }

    void Radial_Click(object sender, RoutedEventArgs e)
    {
        // Only the flag changes; the stored angle is kept for when radial is switched off.
        _isRadial = RadialToggle.IsChecked == true;
        UpdateVisuals();
        RadialChanged?.Invoke(_isRadial);
    }
}
