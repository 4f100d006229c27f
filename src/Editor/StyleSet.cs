/*
 * Names the editor's tools and style options, holds one annotation's look in a StyleSet, and gives
 * the colours the picker offers. DefaultFor starts each tool from the class defaults and overrides
 * only what that tool needs, so a Text style still gets Size 32 and FontSize 20. PropsFor is a
 * separate map from the same tool to the property-bar groups it shows, so a tool can carry values
 * it never lets the user change. Clone copies every member, and since all of them are values or
 * strings, the copy can be edited without touching the original.
 */
using System.Windows;
using System.Windows.Media;
using Caldevel.Editor.Emoji;

namespace Caldevel.Editor;

/// <summary>
/// DefaultFor and PropsFor switch on this; Select and Crop fall to both default arms, so they get a
/// plain StyleSet and StyleProps.None.
/// </summary>
public enum ToolKind { Select, Rectangle, Ellipse, Shape, Line, Arrow, Text, Step, Cursor, Emoji, Highlight, Blur, Crop, Eraser }

/// <summary>Triangle is 0: the default shape and the fallback of the shape icon.</summary>
public enum ShapeKind { Triangle, BlockArrow, Star, Cloud, Balloon, Heart, Moon, Drop, Egg, Lightning, Spiral }

/// <summary>
/// Dash has no initializer, so every new StyleSet starts at Solid, the zero member.
/// </summary>
public enum LineDash { Solid, Dash, Dot }

/// <summary>
/// StepAnnotation.FormatLabel maps the other three to letters and Roman numerals; Numbers is its
/// fallback arm.
/// </summary>
public enum StepNumbering { Numbers, LowerAlpha, UpperAlpha, Roman }

public enum CursorKind { Arrow, Click, Hand }

public enum BlurMode { Pixelate, Blur }

public enum TextShape { None, Frame, Balloon, Oval, Cloud }

public enum BackgroundKind { None, Color, Gradient, Image }

public enum GradientDirection { Linear, Radial }

public enum EraserMode { Brush, WholeShape }

/// <summary>The groups of the property bar that a tool shows.</summary>
[Flags]
public enum StyleProps
{
    None = 0,
    /// <summary>
    /// One bit per group, eighteen in all, so PropsFor combines them with | and the bar can test
    /// each group on its own.
    /// </summary>
    Stroke = 1 << 0,
    Fill = 1 << 1,
    Foreground = 1 << 2,
    Thickness = 1 << 3,
    Dash = 1 << 4,
    Corner = 1 << 5,
    Font = 1 << 6,
    Numbering = 1 << 7,
    CursorKind = 1 << 8,
    Emoji = 1 << 9,
    Size = 1 << 10,
    Blur = 1 << 11,
    EraserMode = 1 << 12,
    Tolerance = 1 << 13,
    Straight = 1 << 14,
    Shadow = 1 << 15,
    ShapeKind = 1 << 16,
    TextShape = 1 << 17,
}

/// <summary>The look of one annotation, or of the next one a tool draws.</summary>
public sealed class StyleSet
{
    /// <summary>
    /// Palette.Red is read when each StyleSet is made; Color is a struct, so a later change to this
    /// Stroke never reaches the palette.
    /// </summary>
    public Color Stroke { get; set; } = Palette.Red;
    public Color Fill { get; set; } = Colors.Transparent;
    public Color Foreground { get; set; } = Colors.Black;
    public double Thickness { get; set; } = 3;
    public LineDash Dash { get; set; }
    public double CornerRadius { get; set; }
    public double FontSize { get; set; } = 20;
    public bool Bold { get; set; }
    public TextAlignment TextAlign { get; set; } = TextAlignment.Left;
    public TextShape TextShape { get; set; }
    /// <summary>0 lets the cloud choose its bubble count from its size.</summary>
    public int CloudBubbles { get; set; }
    public ShapeKind ShapeKind { get; set; }
    public StepNumbering StepNumbering { get; set; }
    public CursorKind CursorKind { get; set; }
    /// <summary>
    /// For a step badge this is the diameter: at 32 the circle has radius 16, the label is drawn at
    /// 16, and a label wider than 25.6 is shrunk to fit.
    /// </summary>
    public double Size { get; set; } = 32;
    /// <summary>The Twemoji code of the emoji, e.g. "1f44d".</summary>
    public string Emoji { get; set; } = "1f44d";
    public SkinTone SkinTone { get; set; }
    public BlurMode BlurMode { get; set; }
    public int BlurStrength { get; set; } = 5;
    public EraserMode EraserMode { get; set; }
    /// <summary>Per-channel colour distance, 0-100, that the smart eraser still counts as background.</summary>
    public int Tolerance { get; set; } = 30;
    /// <summary>
    /// Off in the class; DefaultFor turns it on for steps and for rectangles, ellipses, shapes,
    /// lines, arrows and cursors.
    /// </summary>
    public bool Shadow { get; set; }

    /// <summary>
    /// A shallow copy is enough here because no member can be changed in place.
    /// </summary>
    public StyleSet Clone() => (StyleSet)MemberwiseClone();

    /// <summary>A tool's look before the user changes it.</summary>
    public static StyleSet DefaultFor(ToolKind tool) => tool switch
    {
        ToolKind.Text => new() { Stroke = Palette.Red, Fill = Colors.White, Foreground = Palette.Red, Thickness = 2, CornerRadius = 4 },
        ToolKind.Step => new() { Fill = Palette.Red, Foreground = Colors.White, Size = 32, Shadow = true },
        ToolKind.Emoji => new() { Size = 48 },
        ToolKind.Highlight => new() { Stroke = Color.FromRgb(0xFF, 0xEB, 0x3B), Thickness = 20 },
        ToolKind.Eraser => new() { Thickness = 16 },
        ToolKind.Rectangle or ToolKind.Ellipse or ToolKind.Shape or ToolKind.Line or ToolKind.Arrow or ToolKind.Cursor
            => new() { Shadow = true },
        _ => new(),
    };

    /// <summary>
    /// For Step the result is Numbering | Fill | Foreground | Size | Shadow, that is 128 + 2 + 4 +
    /// 1024 + 32768 = 33926. Highlight shows no Shadow group, and Blur shows only its own group
    /// even though it keeps the default stroke.
    /// </summary>
    public static StyleProps PropsFor(ToolKind kind) => kind switch
    {
        ToolKind.Rectangle => StyleProps.Stroke | StyleProps.Fill | StyleProps.Thickness | StyleProps.Dash | StyleProps.Corner | StyleProps.Shadow,
        ToolKind.Ellipse => StyleProps.Stroke | StyleProps.Fill | StyleProps.Thickness | StyleProps.Dash | StyleProps.Shadow,
        ToolKind.Shape => StyleProps.ShapeKind | StyleProps.Stroke | StyleProps.Fill | StyleProps.Thickness | StyleProps.Dash | StyleProps.Shadow,
        ToolKind.Line or ToolKind.Arrow => StyleProps.Stroke | StyleProps.Thickness | StyleProps.Dash | StyleProps.Shadow,
        ToolKind.Text => StyleProps.Foreground | StyleProps.Font | StyleProps.TextShape | StyleProps.Stroke | StyleProps.Fill
            | StyleProps.Thickness | StyleProps.Dash | StyleProps.Corner | StyleProps.Shadow,
        ToolKind.Step => StyleProps.Numbering | StyleProps.Fill | StyleProps.Foreground | StyleProps.Size | StyleProps.Shadow,
        ToolKind.Cursor => StyleProps.CursorKind | StyleProps.Size | StyleProps.Shadow,
        ToolKind.Emoji => StyleProps.Emoji | StyleProps.Size | StyleProps.Shadow,
        ToolKind.Highlight => StyleProps.Stroke | StyleProps.Thickness | StyleProps.Straight,
        ToolKind.Blur => StyleProps.Blur,
        ToolKind.Eraser => StyleProps.EraserMode | StyleProps.Thickness | StyleProps.Tolerance,
        _ => StyleProps.None,
    };
}

public static class Palette
{
    /// <summary>
    /// Accent also appears in Swatches, at the start of the third row of eight.
    /// </summary>
    public static Color Accent { get; } = Color.FromRgb(0x00, 0x78, 0xD4);
    public static Color Red { get; } = Color.FromRgb(0xE8, 0x11, 0x23);

    /// <summary>Shown in rows of eight by the colour picker.</summary>
    public static IReadOnlyList<Color> Swatches { get; } =
    [
        Colors.Black, Color.FromRgb(0x60, 0x60, 0x60), Color.FromRgb(0xA0, 0xA0, 0xA0), Colors.White,
        Red, Color.FromRgb(0xFF, 0x8C, 0x00), Color.FromRgb(0xFF, 0xEB, 0x3B), Color.FromRgb(0x10, 0x89, 0x3E),
        Accent, Color.FromRgb(0x00, 0xB7, 0xC3), Color.FromRgb(0x88, 0x17, 0x98), Color.FromRgb(0xE3, 0x00, 0x8C),
        Color.FromRgb(0x8E, 0x56, 0x2E), Color.FromRgb(0x03, 0x2B, 0x5C), Color.FromRgb(0xFF, 0xB9, 0xB9), Color.FromRgb(0xB9, 0xF6, 0xCA),
    ];
}
