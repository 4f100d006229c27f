/*
 * Keeps the editor's toolbars and tools in step with the user and the stored settings, and starts
 * every pointer gesture on the drawing surface. Toolbar choices made through the context menu or
 * by reordering are written to `_settings` first, and then the matching Apply or Update method
 * rebuilds the bars from them. After each change to width, order or visibility, the action labels
 * are measured again. Selecting a tool goes through its radio button, and the button's Checked
 * handler switches the active tool. A left press on the surface snapshots the document into
 * `_pending`, picks a drag mode from handles, guides or the current tool, and captures the mouse
 * until the drag ends.
 */
using Caldevel.Editor.Annotations;
using Caldevel.Resources;
using Caldevel.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Caldevel.Editor;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Only width matters, because the label fit test compares a bar's single-line length against
    /// its width.
    /// </summary>
    void Toolbar_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) UpdateToolbarLayout();
    }

    /// <summary>Hides labels of actions that no longer fit on one line of their bar, and shows them again when
    /// there is room. Vertical bars never show labels, so they keep the icons and tooltips.</summary>
    void UpdateToolbarLayout()
    {
        // Each bar is judged on its own, so one bar can lose its labels while another keeps them.
        UpdateActionLabels(Toolbar, ToolbarItems);
        UpdateActionLabels(ActionBar, ActionItems);
        UpdateActionLabels(CaptureBar, CaptureItems);
    }

    void UpdateActionLabels(Border bar, ToolbarPanel panel)
    {
        // Labels are matched to a panel by walking up the visual tree, not by where they were
        // declared. A label whose button was dragged into another bar is handled with that bar.
        var labels = new[] { NewLabel, ClearLabel, ScreencastLabel, SaveLabel, UploadLabel, OcrLabel, CopyLabel }
            .Where(label => PanelOf(label) == panel).ToList();
        // A bar that holds none of these labels has nothing to hide, so it is not measured at all.
        if (labels.Count == 0) return;
        // A floating capture bar drops its labels like a vertical one does.
        if (panel.Orientation == Orientation.Vertical
            || (panel == CaptureItems && _settings.CaptureBarFloating))
        {
            SetActionLabelsVisible(panel, labels, false);
            return;
        }
        // The bar's content width: its padding and border belong to the bar itself, not to the
        // items lined up on one strip whose width we measure.
        var available = bar.ActualWidth - bar.Padding.Left - bar.Padding.Right
                        - bar.BorderThickness.Left - bar.BorderThickness.Right;
        // Every label counts as shown while the verdict is reached, so the measurement doesn't
        // depend on the previous state and the labels don't flicker on every resize.
        SetActionLabelsVisible(panel, labels, true);
        // Measuring with unbounded space makes the panel report the length it needs on one strip,
        // not a length wrapped to the bar.
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The decision covers all labels in the bar at once. Example: with 400 available and a
        // single-line length of 430, every label in that bar is collapsed, even if hiding one
        // would have been enough.
        SetActionLabelsVisible(panel, labels, panel.SingleLineLength <= available);
    }

    /// <summary>
    /// Starts with the element itself and returns the nearest ToolbarPanel ancestor, or null when
    /// there is none.
    /// </summary>
    static ToolbarPanel? PanelOf(DependencyObject element)
    {
        for (var e = element; e != null; e = VisualTreeHelper.GetParent(e))
            if (e is ToolbarPanel panel) return panel;
        return null;
    }

    static void SetActionLabelsVisible(ToolbarPanel panel, IEnumerable<TextBlock> labels, bool visible)
    {
        var value = visible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var label in labels)
        {
            label.Visibility = value;
            // Collapsing a label doesn't re-measure the ancestors between it and the panel:
            // invalidate each one so the fit test measures the change.
            for (DependencyObject? e = label; e != null && e != panel; e = VisualTreeHelper.GetParent(e))
                (e as UIElement)?.InvalidateMeasure();
        }
        // The loop above stops short of the panel, so the panel is invalidated here to make its
        // next Measure see the new label sizes.
        panel.InvalidateMeasure();
    }

    /// <summary>
    /// In a split layout the order is saved from every bar together, so moves between bars persist.
    /// Otherwise only the main bar's items are saved. The layout is then recomputed because
    /// reordering can change what fits.
    /// </summary>
    void ToolbarItems_OrderChanged(object? sender, EventArgs e)
    {
        if (IsSplitLayout)
            _settings.SplitToolbarOrder = AllToolbarItems.Select(ItemId).ToList();
        else
            _settings.ToolbarOrder = ToolbarItems.Items.Select(ItemId).ToList();
        UpdateToolbarLayout();
    }

    /// <summary>
    /// The setting is stored before applying, since the Apply method rebuilds the bars from
    /// `_settings`.
    /// </summary>
    void SetEditorLayout(EditorLayout layout)
    {
        _settings.EditorLayout = layout;
        ApplyToolbarLayout();
    }

    /// <summary>
    /// The menu is cleared and rebuilt on every opening, so the checkmarks always reflect the
    /// current settings.
    /// </summary>
    void Toolbar_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The menu follows whichever bar was right-clicked; the floating tile belongs to the capture bar.
        var bar = (Border)sender;
        var panel = bar == ActionBar ? ActionItems
            : bar == CaptureBar || bar == CaptureFloat ? CaptureItems
            : ToolbarItems;
        var menu = bar.ContextMenu!;
        menu.Items.Clear();
        var lockItem = new MenuItem
        {
            Header = Strings.Toolbar_Lock,
            IsCheckable = true, IsChecked = _settings.ToolbarLocked,
        };
        // A checkable item has already toggled IsChecked when Click fires, so the handler passes
        // on the new state.
        lockItem.Click += (_, _) => SetToolbarLocked(lockItem.IsChecked);
        menu.Items.Add(lockItem);
        // The floating capture bar gets its own lock.
        if (IsThreeSplit && _settings.CaptureBarFloating)
        {
            var floatLock = new MenuItem
            {
                Header = Strings.Toolbar_LockFloating,
                IsCheckable = true, IsChecked = _settings.CaptureBarFloatLocked,
            };
            floatLock.Click += (_, _) => SetCaptureFloatLocked(floatLock.IsChecked);
            menu.Items.Add(floatLock);
        }
        var layout = new MenuItem { Header = Strings.Toolbar_Layout };
        foreach (var (value, name) in new[]
        {
            (EditorLayout.Split, Strings.Settings_SplitLayout),
            (EditorLayout.ThreeSplit, Strings.Toolbar_ThreeSplit),
            (EditorLayout.Single, Strings.Toolbar_Single),
        })
        {
            var item = new MenuItem
            {
                Header = name, IsCheckable = true,
                IsChecked = _settings.EditorLayout == value,
            };
            item.Click += (_, _) => SetEditorLayout(value);
            layout.Items.Add(item);
        }
        menu.Items.Add(layout);
        if (IsThreeSplit)
        {
            var capturePosition = new MenuItem
            {
                Header = Strings.Toolbar_CaptureBarPosition,
            };
            foreach (var (dock, name) in new (Dock? dock, string name)[]
            {
                (Dock.Left, Strings.Common_Left),
                (Dock.Right, Strings.Common_Right),
                (Dock.Top, Strings.Common_Top),
                (Dock.Bottom, Strings.Common_Bottom),
                (null, Strings.Common_Floating),
            })
            {
                // The Floating entry is checked when the bar floats, and a side entry only when
                // the bar is docked at that side. This way at most one entry is ticked.
                var isChecked = dock is null ? _settings.CaptureBarFloating
                    : !_settings.CaptureBarFloating && _settings.CaptureBarPosition == dock;
                var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = isChecked };
                item.Click += (_, _) => SetCaptureBarPosition(dock);
                capturePosition.Items.Add(item);
            }
            menu.Items.Add(capturePosition);
        }
        // Moving the single toolbar makes sense only outside the split layouts, so the entry is
        // left out there.
        if (!IsSplitLayout)
        {
            var position = new MenuItem { Header = Strings.Toolbar_Position };
            foreach (var (dock, name) in new[]
            {
                (Dock.Top, Strings.Common_Top),
                (Dock.Bottom, Strings.Common_Bottom),
                (Dock.Left, Strings.Common_Left),
                (Dock.Right, Strings.Common_Right),
            })
            {
                var item = new MenuItem
                {
                    Header = name, IsCheckable = true, IsChecked = _settings.ToolbarPosition == dock,
                };
                item.Click += (_, _) =>
                {
                    _settings.ToolbarPosition = dock;
                    ApplyToolbarPosition();
                };
                position.Items.Add(item);
            }
            menu.Items.Add(position);
        }
        // Without a spacer the panel has only one group, so swapping would change nothing and the
        // entry is omitted.
        if (panel.Items.Any(i => i is ToolbarSpacer))
        {
            var swap = new MenuItem { Header = Strings.Toolbar_SwapGroups };
            swap.Click += (_, _) => SwapToolbarGroups(panel);
            menu.Items.Add(swap);
        }
        var shown = new MenuItem { Header = Strings.Toolbar_ShowButtons };
        foreach (var element in AllToolbarItems)
        {
            // Items without a title cannot be named in the menu, and the upload button is not
            // listed when uploading is unavailable.
            if (ToolbarPanel.GetTitle(element) is not { } title
                || (element == UploadButton && !CanUpload)) continue;
            var item = new MenuItem
            {
                Header = title, IsCheckable = true, IsChecked = element.Visibility == Visibility.Visible,
                StaysOpenOnClick = true,
            };
            // StaysOpenOnClick lets the user toggle several buttons without reopening the menu.
            item.Click += (_, _) => SetToolbarItemVisible(element, item.IsChecked);
            shown.Items.Add(item);
        }
        menu.Items.Add(shown);
        menu.Items.Add(new Separator());
        var reset = new MenuItem { Header = Strings.Toolbar_Reset };
        reset.Click += (_, _) => ResetToolbar();
        menu.Items.Add(reset);
    }

    void SetToolbarLocked(bool locked)
    {
        _settings.ToolbarLocked = locked;
        ApplyToolbarLock();
    }

    void SetToolbarItemVisible(UIElement element, bool visible)
    {
        element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        var id = ItemId(element);
        // Removing before a conditional add keeps the id in the hidden list at most once. It stays
        // there only when the item is hidden.
        _settings.ToolbarHidden.Remove(id);
        if (!visible) _settings.ToolbarHidden.Add(id);
        UpdateToolbarLayout();
    }

    /// <summary>
    /// Reverses the order of the groups the spacers separate, keeping the spacers between them.
    /// </summary>
    void SwapToolbarGroups(ToolbarPanel panel)
    {
        // The list starts with one empty group, and each spacer opens a new one, so n spacers
        // always yield n + 1 groups, some possibly empty.
        var groups = new List<List<UIElement>> { new() };
        var spacers = new List<UIElement>();
        foreach (var item in panel.Items)
        {
            if (item is ToolbarSpacer)
            {
                spacers.Add(item);
                groups.Add([]);
            }
            else groups[^1].Add(item);
        }
        // Example: items A, B, spacer, C form the groups [A, B] and [C]. After the reverse, the
        // result is C, spacer, A, B. With several spacers, they keep their original order between
        // the reversed groups.
        groups.Reverse();
        var ordered = new List<UIElement>(groups[0]);
        for (var i = 0; i < spacers.Count; i++)
        {
            ordered.Add(spacers[i]);
            ordered.AddRange(groups[i + 1]);
        }
        // The children are replaced wholesale. The order handler is then called directly, so the
        // new order is saved and the labels are fitted again.
        panel.Children.Clear();
        ordered.ForEach(item => panel.Children.Add(item));
        ToolbarItems_OrderChanged(this, EventArgs.Empty);
    }

    void ResetToolbar()
    {
        // Empty order lists stand for the default order here. All settings are reset before
        // ApplyToolbarLayout reads them.
        _settings.ToolbarOrder = [];
        _settings.SplitToolbarOrder = [];
        _settings.ToolbarHidden = [];
        _settings.ToolbarPosition = Dock.Top;
        _settings.CaptureBarPosition = Dock.Left;
        _settings.CaptureBarFloating = true;
        _settings.CaptureBarFloatX = 0;
        _settings.CaptureBarFloatY = 0.5;
        _settings.CaptureBarFloatLocked = false;
        _settings.ToolbarLocked = true;
        ApplyToolbarLayout();
        // Every item is made visible first, and ApplyUploadButton then applies the upload button's
        // own visibility on top of that.
        foreach (var element in _toolbarItems.Values) element.Visibility = Visibility.Visible;
        ApplyUploadButton();
        ApplyToolbarLock();
    }

    /// <summary>
    /// The radio buttons carry the tool name in Tag. Checking one raises its Checked handler, which
    /// performs the actual switch. When no tag matches, nothing changes.
    /// </summary>
    void SelectTool(ToolKind tool)
    {
        foreach (var radio in _toolbarItems.Values.OfType<RadioButton>())
        {
            if ((string?)radio.Tag == tool.ToString())
            {
                radio.IsChecked = true;
                return;
            }
        }
    }

    void Tool_Checked(object sender, RoutedEventArgs e)
    {
        // Senders that are not tagged radio buttons, or whose tag is not a tool name, are ignored.
        if (sender is not RadioButton { Tag: string tag } || !Enum.TryParse(tag, out ToolKind tool)) return;
        // Any text edit in progress and any drag are finished before the tool changes, so neither
        // continues under the new tool.
        CommitTextEdit();
        CancelDrag();
        _tool = tool;
        _settings.LastTool = tool;
        // Only the Select tool keeps a selection.
        if (tool != ToolKind.Select) SetSelected(null);
        Surface.Cursor = CursorForTool(tool);
        // The preview ring is cleared here and is set again only by UpdateBrushPreview when the
        // pointer moves with the brush eraser.
        Surface.BrushPreview = null;
        if (tool == ToolKind.Emoji) Caldevel.Editor.Emoji.EmojiCatalog.Preload();
        UpdatePropsPanel();
        UpdateHint();
    }

    Cursor CursorForTool(ToolKind tool) => tool switch
    {
        // The arrow invites selecting; shapes being drawn use the crosshair;
        // click-to-place tools show a hand.
        ToolKind.Select => Cursors.Arrow,
        ToolKind.Text => Cursors.IBeam,
        ToolKind.Step or ToolKind.Cursor or ToolKind.Emoji => Cursors.Hand,
        // The brush eraser hides the system cursor behind its own preview ring.
        ToolKind.Eraser when IsBrushEraser => Cursors.None,
        _ => Cursors.Cross,
    };

    StyleSet StyleFor(ToolKind tool) => _settings.StyleFor(tool);

    bool IsBrushEraser => StyleFor(ToolKind.Eraser).EraserMode == EraserMode.Brush;

    /// <summary>
    /// The new annotation gets a clone of the tool's stored style, not the stored style itself.
    /// Drawn items start as zero-size shapes at the press point and grow during the drag. Tools
    /// without an entry here, such as Select, Text, Crop or Eraser, yield null, and callers check
    /// for that.
    /// </summary>
    Annotation? CreateAnnotation(ToolKind tool, Point p)
    {
        var style = StyleFor(tool).Clone();
        return tool switch
        {
            ToolKind.Rectangle => new ShapeAnnotation(false) { Rect = new Rect(p, p), Style = style },
            ToolKind.Ellipse => new ShapeAnnotation(true) { Rect = new Rect(p, p), Style = style },
            ToolKind.Shape => new FigureAnnotation { Rect = new Rect(p, p), Style = style },
            ToolKind.Line => new LineAnnotation(false) { Start = p, End = p, Style = style },
            ToolKind.Arrow => new LineAnnotation(true) { Start = p, End = p, Style = style },
            ToolKind.Highlight => new HighlightAnnotation { Points = { p, p }, Straight = _settings.StraightHighlight, Style = style },
            ToolKind.Blur => new BlurAnnotation { Rect = new Rect(p, p), Style = style },
            ToolKind.Step => new StepAnnotation { Center = p, Style = style },
            ToolKind.Cursor => new CursorAnnotation { Position = p, Style = style },
            ToolKind.Emoji => new EmojiAnnotation { Center = p, Style = style },
            _ => null,
        };
    }

    /// <summary>
    /// Four screen pixels expressed in document units. At a ViewScale of 2 the tolerance is 2, so
    /// the grab distance looks the same at any zoom.
    /// </summary>
    double HitTolerance => 4 / Surface.ViewScale;

    Annotation? HitTest(Point p)
    {
        // The search runs from the end of the list, so the last item that accepts the point is the
        // one returned.
        for (var i = _doc.Items.Count - 1; i >= 0; i--)
            if (_doc.Items[i].HitTest(p, HitTolerance)) return _doc.Items[i];
        return null;
    }

    /// <summary>
    /// The press is checked in priority order: the rotate handle of the selection, then its other
    /// handles, then guides, then the current tool.
    /// </summary>
    void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CommitTextEdit();
        Surface.Focus();
        var p = e.GetPosition(Surface);
        _dragStart = _lastPoint = p;
        _dragChanged = false;
        _createdOnDown = false;
        // This snapshot is taken before anything changes. Branches that will not commit a change
        // set it to null.
        _pending = _doc.CaptureState();
        if (_selected != null && Surface.HitRotateHandle(_selected, p))
        {
            if (e.ClickCount == 2)
            {
                // A double-click on the rotate handle resets the angle instead of starting a
                // rotation.
                SetAngle(_selected, 0);
                _pending = null;
            }
            else StartDrag(DragMode.Rotating);
            return;
        }
        if (_selected != null)
        {
            var hit = Surface.HitHandle(_selected, p);
            // A double-click on a handle that the annotation agrees to remove is committed at
            // once, without any drag.
            if (hit >= 0 && e.ClickCount == 2 && _selected.RemoveHandle(hit))
            {
                Commit(_pending);
                _pending = null;
                Surface.InvalidateVisual();
                return;
            }
            if (hit >= 0)
            {
                _handleIndex = hit;
                _selected.BeginHandleDrag(hit);
                StartDrag(DragMode.Handle);
                return;
            }
        }
        // Guides take priority over the select tool's own click while they are shown.
        if (_tool == ToolKind.Select && Surface.ShowGuides)
        {
            var g = Surface.HitGuide(p, out var vertical);
            if (g >= 0)
            {
                _pending = null;
                _guideDrag = vertical ? _guidesX : _guidesY;
                _guideIndex = g;
                StartDrag(DragMode.Guide);
                return;
            }
        }
        switch (_tool)
        {
            case ToolKind.Select:
                var hitAnnotation = HitTest(p);
                SetSelected(hitAnnotation);
                if (hitAnnotation is TextAnnotation text && e.ClickCount == 2)
                {
                    BeginTextEdit(text, false, _pending);
                    return;
                }
                if (hitAnnotation is not null) StartDrag(DragMode.Moving);
                break;
            case ToolKind.Crop:
                // Crop snaps the start point, and the drag origin is kept equal to the snapped
                // point.
                p = _dragStart = _lastPoint = SnapPoint(p);
                Surface.CropRect = new Rect(p, p);
                StartDrag(DragMode.Cropping);
                break;
            case ToolKind.Eraser:
                if (IsBrushEraser)
                {
                    PrepareRasterEdit();
                    EraseStroke(p, p);
                    StartDrag(DragMode.Erasing);
                }
                else
                {
                    PrepareRasterEdit();
                    var region = PixelEraser.FloodErase(_doc.Pixels, _doc.Width, _doc.Height,
                        (int)Math.Floor(p.X), (int)Math.Floor(p.Y), StyleFor(ToolKind.Eraser).Tolerance);
                    // Flattening removes all annotations. If items existed before the press, that
                    // alone is a change worth committing, even when the flood fill found no
                    // region.
                    var clearedAll = _doc.Items.Count == 0 && _pending?.Items.Count > 0;
                    _doc.EndPixelEdit();
                    if (region.HasValue || clearedAll) Commit(_pending);
                    _pending = null;
                    UpdatePropsPanel();
                }
                break;
            case ToolKind.Text:
                // Clicking an existing text box edits it in place; anywhere else creates a new one.
                if (HitTest(p) is TextAnnotation existing)
                {
                    SetSelected(existing);
                    BeginTextEdit(existing, false, _pending);
                }
                else
                {
                    var t = new TextAnnotation { Position = p, Style = StyleFor(ToolKind.Text).Clone() };
                    t.TailTip = t.DefaultTailTip(t.Box);
                    // The new box joins the document before editing begins, so it is drawn and
                    // hit-tested while it is typed into.
                    _doc.Items.Add(t);
                    // The new box is already in the list when editing begins. The isNew flag lets
                    // the editor tell it apart from an existing box.
                    BeginTextEdit(t, isNew: true, _pending);
                }
                return;
            case ToolKind.Step or ToolKind.Cursor or ToolKind.Emoji:
                // One click places the item; dragging on from there moves it.
                var instant = CreateAnnotation(_tool, p);
                if (instant is null) return;
                _doc.Items.Add(instant);
                SetSelected(instant);
                _createdOnDown = true;
                StartDrag(DragMode.Moving);
                break;
            default:
                p = _dragStart = _lastPoint = SnapPoint(p);
                // The snapped start point also seeds `_strokePoints`, so a stroke built from the
                // drag starts exactly where the shape does.
                _active = CreateAnnotation(_tool, p);
                if (_active is null) return;
                _strokePoints = new List<Point> { p };
                _doc.Items.Add(_active);
                SetSelected(null);
                StartDrag(DragMode.Creating);
                break;
        }
        Surface.InvalidateVisual();
    }

    void PrepareRasterEdit()
    {
        // The selection is dropped first, because flattening turns every annotation into pixels.
        SetSelected(null);
        if (_doc.Items.Count > 0)
        {
            // Annotations are rendered into the pixels before raster erasing, so the eraser works
            // on what the user sees. A hint announces this.
            _doc.Flatten(DocumentRenderer.Export(_doc, false));
            ShowTemporaryHint(Strings.Editor_FlattenedForEraser);
        }
        _doc.BeginPixelEdit();
    }

    void EraseStroke(Point from, Point to)
    {
        // The stored thickness is a diameter. For example, a thickness of 20 erases within a
        // radius of 10 around the segment.
        var radius = StyleFor(ToolKind.Eraser).Thickness / 2;
        // Only the changed region is invalidated, and only when the segment actually erased
        // something.
        if (PixelEraser.EraseSegment(_doc.Pixels, _doc.Width, _doc.Height, from, to, radius) is { } dirty)
            _doc.InvalidatePixels(dirty);
    }

    void UpdateBrushPreview(Point? p)
    {
        // The ring is shown only for the brush eraser while a point is known. Passing null hides
        // it.
        Surface.BrushPreview = p is { } point && _tool == ToolKind.Eraser && IsBrushEraser
            ? (point, StyleFor(ToolKind.Eraser).Thickness / 2)
            : null;
    }

    void StartDrag(DragMode mode)
    {
        _drag = mode;
        // The bounds at the start of a move are kept for use while the move goes on.
        if (mode == DragMode.Moving && _selected != null) _moveStartBounds = _selected.Bounds;
        // Capturing the mouse keeps move and release events coming to the surface even when the
        // pointer leaves it mid-drag.
        Surface.CaptureMouse();
    }
}
