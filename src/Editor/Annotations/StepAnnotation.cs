using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Caldevel.Editor.Annotations;

/// <summary>
/// A numbered badge placed with one click. The label is not stored: the document counts the steps
/// before this one, so the numbers follow deleting, reordering and undo.
/// </summary>
public sealed class StepAnnotation : Annotation
{
    private static readonly (int Value, string Symbol)[] RomanDigits =
    [
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
        (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    ];

    public Point Center { get; set; }

    public override ToolKind Kind => ToolKind.Step;

    public override Rect Bounds => new(
        Center.X - Style.Size / 2,
        Center.Y - Style.Size / 2,
        Style.Size,
        Style.Size);

    /// <summary>Only the circle counts, not the corners of its square.</summary>
    public override bool HitTest(Point point, double tolerance)
        => (point - Center).Length <= Style.Size / 2 + tolerance;

    public override void Render(DrawingContext dc, EditorDocument document)
    {
        double radius = Style.Size / 2;
        RenderHelpers.DrawWithShadow(dc, new EllipseGeometry(Center, radius, radius),
            RenderHelpers.BrushOrNull(Style.Fill), null, Style.Shadow);

        string label = document.GetStepLabel(this);
        var text = RenderHelpers.FormatText(label, Style.Size / 2, Style.Foreground, bold: true);
        // Long labels such as VIII or aa are shrunk to stay inside the circle.
        double room = Style.Size * 0.8;
        if (text.Width > room)
            text = RenderHelpers.FormatText(label, Style.Size / 2 * room / text.Width, Style.Foreground, bold: true);
        dc.DrawText(text, new Point(Center.X - text.Width / 2, Center.Y - text.Height / 2));
    }

    public override void Move(Vector delta) => Center += delta;

    /// <summary>The label of the step at 1-based <paramref name="index"/>: 1, 2, 3 / a, b, c / A, B, C / I, II, III.</summary>
    public static string FormatLabel(int index, StepNumbering numbering) => numbering switch
    {
        StepNumbering.LowerAlpha => Letters(index, 'a'),
        StepNumbering.UpperAlpha => Letters(index, 'A'),
        StepNumbering.Roman => Roman(index),
        _ => index.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>After z comes aa, as spreadsheet columns count: there is no zero letter.</summary>
    private static string Letters(int index, char first)
    {
        var label = string.Empty;
        for (; index > 0; index = (index - 1) / 26)
            label = (char)(first + (index - 1) % 26) + label;
        return label;
    }

    private static string Roman(int index)
    {
        var label = new StringBuilder();
        foreach (var (value, symbol) in RomanDigits)
            for (; index >= value; index -= value)
                label.Append(symbol);
        return label.ToString();
    }
}
