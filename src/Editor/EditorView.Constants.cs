/*
 * Defines static, read-only tables for the editor. They cover the values offered for widths, font
 * and item sizes, corners, dashes, numbering, cursors, blur, text and shape kinds, cloud bubbles
 * and backgrounds, plus the factory toolbar item order, id sets that group those items, and enums
 * for drag and stacking states. Every EditorView instance shares these tables, and readonly fixes
 * only the array references, so their elements can still be written.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Caldevel.Editor
{
    /// <summary>
    /// The whole annotation editor: toolbars, per-tool properties,
    /// rulers and the zoomable canvas.
    /// </summary>
    public partial class EditorView : UserControl
    {
        /// <summary>
        /// Twelve ascending widths from 0 to 32, with 0 included as a choice.
        /// </summary>
        private static readonly double[] ThicknessValues = { 0, 1, 2, 3, 4, 6, 8, 12, 16, 20, 24, 32 };
        // Eraser widths reach well past the shared list.
        private static readonly double[] EraserThicknessValues = { 4, 8, 12, 16, 20, 24, 32, 48, 64, 96 };
        /// <summary>
        /// Twelve ascending font sizes, from 10 to 64.
        /// </summary>
        private static readonly double[] FontSizeValues = { 10, 12, 14, 16, 18, 20, 24, 28, 32, 40, 48, 64 };
        private static readonly double[] SizeValues = { 16, 20, 24, 28, 32, 40, 48, 56, 64, 80 };
        /// <summary>
        /// Emoji sizes start at 24 and reach 128, larger than the general SizeValues list.
        /// </summary>
        private static readonly double[] EmojiSizeValues = { 24, 32, 48, 64, 96, 128 };
        private static readonly double[] CornerValues = { 0, 4, 10, 20 };
        private static readonly LineDash[] DashValues = { LineDash.Solid, LineDash.Dash, LineDash.Dot };
        private static readonly StepNumbering[] NumberingValues = { StepNumbering.Numbers, StepNumbering.LowerAlpha, StepNumbering.UpperAlpha, StepNumbering.Roman };
        private static readonly CursorKind[] CursorKindValues = { CursorKind.Arrow, CursorKind.Click, CursorKind.Hand };
        private static readonly BlurMode[] BlurModeValues = { BlurMode.Pixelate, BlurMode.Blur };
        /// <summary>
        /// TextShape.None comes first, so a no-shape choice is part of the list.
        /// </summary>
        private static readonly TextShape[] TextShapeValues = { TextShape.None, TextShape.Frame, TextShape.Balloon, TextShape.Oval, TextShape.Cloud };
        /// <summary>
        /// Eleven shape kinds; C# allows the trailing comma after Spiral.
        /// </summary>
        private static readonly ShapeKind[] ShapeKindValues =
        {
            ShapeKind.Triangle, ShapeKind.BlockArrow, ShapeKind.Star, ShapeKind.Cloud,
            ShapeKind.Balloon, ShapeKind.Heart, ShapeKind.Moon, ShapeKind.Drop,
            ShapeKind.Egg, ShapeKind.Lightning, ShapeKind.Spiral,
        };
        /// <summary>
        /// Bubble counts step by one up to 8, then jump to 10, 12, 15 and 20.
        /// </summary>
        private static readonly int[] CloudBubblesValues = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 12, 15, 20 };
        private static readonly BackgroundKind[] BackgroundKindValues = { BackgroundKind.None, BackgroundKind.Color, BackgroundKind.Gradient, BackgroundKind.Image };

        // Factory defaults for the toolbar item order.
        private static readonly string[] DefaultSplitOrder =
        {
            "SplitSpacer1", "Select", "Sep1", "Rectangle", "Ellipse", "Shape",
            "Line", "Arrow", "Text", "Step", "Cursor", "Emoji", "Highlight", "Blur", "Eraser", "Sep2",
            "Crop", "Sep3", "Undo", "Redo", "Delete", "Sep4",
            "Clear", "SplitSpacer2",
            "Folders", "Print", "Settings", "New", "Screencast", "OcrSnip", "Spacer",
            "Save", "Upload", "Copy", "Sep5", "Spacer2",
            "Rulers", "ZoomOut", "Zoom", "ZoomIn",
        };
        // Items that belong on the bottom toolbar.
        private static readonly HashSet<string> SplitBottomIds =
            new() { "New", "Screencast", "OcrSnip", "Spacer", "Save", "Upload", "Copy", "Sep5", "Spacer2", "Rulers", "ZoomOut", "Zoom", "ZoomIn" };
        /// <summary>
        /// Both spacer ids appear in DefaultSplitOrder, one first and one just before Folders, and
        /// neither is in SplitBottomIds.
        /// </summary>
        private static readonly HashSet<string> SplitOnlyIds =
            new() { "SplitSpacer1", "SplitSpacer2" };

        // Capture entrypoints.
        private static readonly HashSet<string> CaptureBarIds =
            new() { "New", "Screencast", "OcrSnip" };

        /// <summary>
        /// None means no drag is under way; each other member names one kind of pointer drag.
        /// </summary>
        private enum DragMode { None, Creating, Moving, Handle, Rotating, Cropping, Guide, Erasing }

        /// <summary>
        /// Four stacking targets, listed from front to back.
        /// </summary>
        private enum ZOrder { Front, Forward, Backward, Back }
    }
}
