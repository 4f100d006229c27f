using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Caldevel.Editor.Annotations;
using Caldevel.Resources;

namespace Caldevel.Editor;

public partial class EditorView
{
    #region Document edits

    /// <summary>Records the state from before a change as one undo step; null means nothing changed.</summary>
    private void Commit(DocumentState? before)
    {
        if (before is null) return;
        _undo.Push(before);
        SetDirty(true);
    }

    private void SetSelected(Annotation? item)
    {
        _selected = item;
        // The surface draws the handles of its own Selected, so both are kept in step.
        Surface.Selected = item;
        UpdateCommandStates();
        UpdatePropsPanel();
        Surface.InvalidateVisual();
    }

    private void DeleteSelected()
    {
        if (_selected is null) return;
        Commit(_doc.CaptureState());
        _doc.Items.Remove(_selected);
        SetSelected(null);
    }

    private void DeleteAll()
    {
        if (_doc.Items.Count == 0) return;
        Commit(_doc.CaptureState());
        _doc.Items.Clear();
        SetSelected(null);
    }

    /// <summary>Later items are drawn in front, so moving forward means moving towards the end of the list.</summary>
    private void Reorder(Annotation item, ZOrder order)
    {
        int index = _doc.Items.IndexOf(item);
        if (index < 0) return;
        int last = _doc.Items.Count - 1;
        int target = order switch
        {
            ZOrder.Front => last,
            ZOrder.Forward => Math.Min(index + 1, last),
            ZOrder.Backward => Math.Max(index - 1, 0),
            _ => 0,
        };
        if (target == index) return;
        Commit(_doc.CaptureState());
        _doc.Items.RemoveAt(index);
        _doc.Items.Insert(target, item);
        // Commit refreshed the forward/backward buttons before the move; they follow the new place.
        UpdateCommandStates();
        Surface.InvalidateVisual();
    }

    private void SetAngle(Annotation item, double angle)
    {
        angle = Annotation.NormalizeAngle(angle);
        if (!item.CanRotate || item.Angle == angle) return;
        Commit(_doc.CaptureState());
        item.Angle = angle;
        Surface.InvalidateVisual();
    }

    private void Flip(Annotation item, bool horizontal)
    {
        if (!item.CanFlip) return;
        Commit(_doc.CaptureState());
        Point before = Center(item.Bounds);
        item.Flip(horizontal);
        // Lines and highlights mirror about the image origin, so every item is put back over the
        // centre it had.
        item.Move(before - Center(item.Bounds));
        Surface.InvalidateVisual();
    }

    private static Point Center(Rect r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);

    /// <summary>Lines the item's bounds up with the image: 0 the left or top edge, 0.5 the centre,
    /// 1 the right or bottom edge; null leaves that axis alone.</summary>
    private void AlignToImage(Annotation item, double? x, double? y)
    {
        Rect b = item.Bounds;
        var shift = new Vector(x is { } fx ? fx * (_doc.Width - b.Width) - b.X : 0,
            y is { } fy ? fy * (_doc.Height - b.Height) - b.Y : 0);
        if (shift == default) return;
        Commit(_doc.CaptureState());
        item.Move(shift);
        Surface.InvalidateVisual();
    }

    /// <summary>Burns the annotations into the image pixels as one undo step.</summary>
    private void Flatten()
    {
        CommitTextEdit();
        CancelDrag();
        if (_doc.Items.Count == 0) return;
        Commit(_doc.CaptureState());
        // The canvas background stays a separate layer, as it does for the eraser.
        _doc.Flatten(DocumentRenderer.Export(_doc, false));
        SetSelected(null);
        ShowTemporaryHint(Strings.Editor_Flattened);
    }

    #endregion

    #region Pointer gestures

    private void Surface_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(Surface);
        HRuler.SetMarker(p.X);
        VRuler.SetMarker(p.Y);
        if (_drag == DragMode.None)
        {
            if (_tool == ToolKind.Eraser)
            {
                UpdateBrushPreview(p);
                Surface.InvalidateVisual();
            }
            if (_selected is not null && Surface.HitRotateHandle(_selected, p))
                ShowTemporaryHint(Strings.Editor_RotationHint);
            return;
        }
        // WPF also raises a move when the capture starts; a move that goes nowhere changes nothing.
        if (p == _lastPoint) return;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Snap lines show only while this move snaps; the snapping helpers set them again.
        Surface.SnapX = Surface.SnapY = null;
        switch (_drag)
        {
            case DragMode.Creating:
                switch (_active)
                {
                    case RectAnnotation box:
                        box.Rect = RectAnnotation.FromAnchor(_dragStart, SnapPoint(p), shift);
                        break;
                    case LineAnnotation line:
                        line.End = shift ? RenderHelpers.SnapAngle(line.Start, p) : SnapPoint(p);
                        break;
                    case HighlightAnnotation { Straight: true } bar:
                        bar.MoveHandle(1, SnapPoint(p), shift);
                        break;
                    case HighlightAnnotation stroke when _strokePoints is not null:
                        // The freehand stroke draws from the gesture's own point list.
                        _strokePoints.Add(p);
                        stroke.Points = _strokePoints;
                        break;
                }
                break;
            case DragMode.Moving when _selected is not null:
                // Measured from where the move started, so snapping never accumulates drift.
                Rect target = Rect.Offset(_moveStartBounds, p - _dragStart);
                _selected.Move(target.TopLeft + SnapMove(target) - _selected.Bounds.TopLeft);
                break;
            case DragMode.Handle when _selected is not null:
                _selected.MoveHandle(_handleIndex, SnapPoint(p), shift);
                break;
            case DragMode.Rotating when _selected is not null:
                // The knob sits straight above the pivot at angle 0; Shift turns in 15° steps.
                Point pivot = _selected.Pivot;
                double angle = Math.Atan2(p.Y - pivot.Y, p.X - pivot.X) * 180 / Math.PI + 90;
                if (shift) angle = Math.Round(angle / 15) * 15;
                _selected.Angle = Annotation.NormalizeAngle(angle);
                break;
            case DragMode.Cropping:
                Surface.CropRect = ClampToImage(RectAnnotation.FromAnchor(_dragStart, SnapPoint(p), shift));
                break;
            case DragMode.Guide when _guideDrag is not null:
                // Guides sit on whole pixels, so what snaps to them lands on pixel edges.
                _guideDrag[_guideIndex] = Math.Round(ReferenceEquals(_guideDrag, _guidesX) ? p.X : p.Y);
                UpdateRulers();
                break;
            case DragMode.Erasing:
                EraseStroke(_lastPoint, p);
                UpdateBrushPreview(p);
                break;
        }
        _lastPoint = p;
        _dragChanged = true;
        Surface.InvalidateVisual();
    }

    private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == DragMode.None) return;
        var mode = _drag;
        // Cleared before the capture is released, so the LostMouseCapture that raises does not
        // cancel the finished gesture.
        _drag = DragMode.None;
        Surface.ReleaseMouseCapture();
        switch (mode)
        {
            case DragMode.Creating when _active is not null:
                // A stray click leaves no empty shape behind and no undo step.
                if (_active.IsDegenerate) _doc.Items.Remove(_active);
                else
                {
                    Commit(_pending);
                    SetSelected(_active);
                }
                break;
            case DragMode.Moving or DragMode.Handle or DragMode.Rotating:
                // A click-placed item counts as a change even when it was not dragged on.
                if (_dragChanged || _createdOnDown) Commit(_pending);
                break;
            case DragMode.Cropping:
                ApplyCrop();
                break;
            case DragMode.Guide:
                DropGuide();
                break;
            case DragMode.Erasing:
                _doc.EndPixelEdit();
                Commit(_pending);
                break;
        }
        ResetDragState();
        Surface.InvalidateVisual();
        e.Handled = true;
    }

    private void Surface_LostMouseCapture(object sender, MouseEventArgs e) => CancelDrag();

    private void Surface_MouseLeave(object sender, MouseEventArgs e)
    {
        HRuler.SetMarker(null);
        VRuler.SetMarker(null);
        UpdateBrushPreview(null);
        Surface.InvalidateVisual();
    }

    /// <summary>Ends the current drag and undoes what it changed so far.</summary>
    private void CancelDrag()
    {
        if (_drag == DragMode.None) return;
        var mode = _drag;
        _drag = DragMode.None;
        Surface.ReleaseMouseCapture();
        switch (mode)
        {
            case DragMode.Cropping:
                Surface.CropRect = null;
                break;
            case DragMode.Guide:
                // Guides are not part of the document; the guide stays where it was let go.
                DropGuide();
                break;
            default:
                // A new shape or an erase changed the document on the press already.
                if (_pending is not null && (mode is DragMode.Creating or DragMode.Erasing || _dragChanged || _createdOnDown))
                {
                    // Restore replaces the items with copies, so the selection moves to the copy
                    // in the same place; a shape that came with this gesture is gone.
                    int index = _selected is null ? -1 : _doc.Items.IndexOf(_selected);
                    _doc.Restore(_pending);
                    SetSelected(index >= 0 && index < _doc.Items.Count ? _doc.Items[index] : null);
                }
                break;
        }
        ResetDragState();
        Surface.InvalidateVisual();
    }

    private void ResetDragState()
    {
        _drag = DragMode.None;
        _active = null;
        _pending = null;
        _strokePoints = null;
        _handleIndex = -1;
        _guideDrag = null;
        _guideIndex = -1;
        _dragChanged = false;
        _createdOnDown = false;
        Surface.SnapX = Surface.SnapY = null;
    }

    #endregion

    #region Rulers and guides

    private void ApplyRulers()
    {
        bool show = _settings.ShowRulers;
        SetVisible(HRuler, show);
        SetVisible(VRuler, show);
        SetVisible(RulerCorner, show);
        RulersToggle.IsChecked = show;
        Surface.ShowGuides = show;
        Surface.InvalidateVisual();
        // Rulers that have just been shown have no layout yet to measure against.
        Dispatcher.BeginInvoke(UpdateRulers, DispatcherPriority.Loaded);
    }

    /// <summary>Puts the picture's extent, the zoom and the guides on both rulers.</summary>
    private void UpdateRulers()
    {
        // Before the view is loaded the surface and the rulers share no visual ancestor to
        // measure through; the first layout raises ScrollChanged, which comes back here.
        if (!_settings.ShowRulers || !Surface.IsLoaded) return;
        // The surface's corner as seen from each ruler follows scrolling, centring and zoom alike.
        HRuler.SetView(Surface.TranslatePoint(default, HRuler).X, Surface.ViewScale, _doc.Width);
        VRuler.SetView(Surface.TranslatePoint(default, VRuler).Y, Surface.ViewScale, _doc.Height);
        HRuler.SetGuides(_guidesX);
        VRuler.SetGuides(_guidesY);
    }

    private void ToggleRulers()
    {
        _settings.ShowRulers = !_settings.ShowRulers;
        ApplyRulers();
        if (_settings.ShowRulers) ShowTemporaryHint(Strings.Editor_GuideHint);
    }

    private void RulersToggle_Click(object sender, RoutedEventArgs e) => ToggleRulers();

    private void ClearGuides()
    {
        _guidesX.Clear();
        _guidesY.Clear();
        UpdateRulers();
        Surface.InvalidateVisual();
    }

    // Dragging out of the top ruler gives a horizontal guide, out of the side ruler a vertical one.
    private void HRuler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginNewGuide(_guidesY, e);

    private void VRuler_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => BeginNewGuide(_guidesX, e);

    private void BeginNewGuide(List<double> guides, MouseButtonEventArgs e)
    {
        CommitTextEdit();
        var p = e.GetPosition(Surface);
        _dragStart = _lastPoint = p;
        // Guides are not part of the document, so moving them records no undo step.
        _pending = null;
        guides.Add(Math.Round(ReferenceEquals(guides, _guidesX) ? p.X : p.Y));
        _guideDrag = guides;
        _guideIndex = guides.Count - 1;
        // The surface takes the capture, so the rest of the drag runs through its handlers.
        StartDrag(DragMode.Guide);
        UpdateRulers();
        Surface.InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>A guide let go outside the picture, back on its ruler, is removed.</summary>
    private void DropGuide()
    {
        if (_guideDrag is null || _guideIndex < 0 || _guideIndex >= _guideDrag.Count) return;
        double limit = ReferenceEquals(_guideDrag, _guidesX) ? _doc.Width : _doc.Height;
        double value = _guideDrag[_guideIndex];
        if (value < 0 || value > limit) _guideDrag.RemoveAt(_guideIndex);
        UpdateRulers();
    }

    #endregion

    #region Arrange

    private void Arrange_FlipH_Click(object sender, RoutedEventArgs e) { if (_selected is not null) Flip(_selected, true); }
    private void Arrange_FlipV_Click(object sender, RoutedEventArgs e) { if (_selected is not null) Flip(_selected, false); }
    private void Arrange_RotateLeft_Click(object sender, RoutedEventArgs e) { if (_selected is not null) SetAngle(_selected, _selected.Angle - 90); }
    private void Arrange_RotateRight_Click(object sender, RoutedEventArgs e) { if (_selected is not null) SetAngle(_selected, _selected.Angle + 90); }
    private void Arrange_Forward_Click(object sender, RoutedEventArgs e) { if (_selected is not null) Reorder(_selected, ZOrder.Forward); }
    private void Arrange_Backward_Click(object sender, RoutedEventArgs e) { if (_selected is not null) Reorder(_selected, ZOrder.Backward); }
    private void Arrange_Left_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, 0, null); }
    private void Arrange_Right_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, 1, null); }
    private void Arrange_Top_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, null, 0); }
    private void Arrange_Bottom_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, null, 1); }
    private void Arrange_CenterH_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, 0.5, null); }
    private void Arrange_CenterV_Click(object sender, RoutedEventArgs e) { if (_selected is not null) AlignToImage(_selected, null, 0.5); }

    #endregion

    #region Menus

    private MenuItem MenuItem(string header, string glyph, string gesture, Action action, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = header,
            InputGestureText = gesture,
            IsEnabled = enabled,
            // Segoe MDL2 glyph in the app's icon text style.
            Icon = new TextBlock { Text = glyph, Style = (Style)FindResource("IconText"), FontSize = 14 },
        };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>The canvas menu acts on the item under the click, and pastes at the click.</summary>
    private void Surface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag != DragMode.None) return;
        CommitTextEdit();
        var p = e.GetPosition(Surface);
        SetSelected(HitTest(p));
        var menu = new ContextMenu { PlacementTarget = Surface };
        Annotation? item = _selected;
        if (item is not null)
        {
            menu.Items.Add(MenuItem(Strings.Menu_Copy, "\uE8C8", "Ctrl+Shift+C", () => CopyAnnotation(item)));
            menu.Items.Add(MenuItem(Strings.Menu_Cut, "\uE8C6", "Ctrl+X", () => CutAnnotation(item)));
        }
        menu.Items.Add(MenuItem(Strings.Menu_Paste, "\uE77F", "Ctrl+V", () => Paste(p), CanPaste()));
        if (item is not null)
        {
            int index = _doc.Items.IndexOf(item);
            int last = _doc.Items.Count - 1;
            menu.Items.Add(MenuItem(Strings.Menu_Duplicate, "\uE710", "Ctrl+D", () => Duplicate(item)));
            menu.Items.Add(MenuItem(Strings.Menu_Delete, "\uE74D", "Del", DeleteSelected));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItem(Strings.Menu_BringToFront, "\uE898", "Home", () => Reorder(item, ZOrder.Front), index < last));
            menu.Items.Add(MenuItem(Strings.Menu_BringForward, "\uE74A", "PgUp", () => Reorder(item, ZOrder.Forward), index < last));
            menu.Items.Add(MenuItem(Strings.Menu_SendBackward, "\uE74B", "PgDn", () => Reorder(item, ZOrder.Backward), index > 0));
            menu.Items.Add(MenuItem(Strings.Menu_SendToBack, "\uE896", "End", () => Reorder(item, ZOrder.Back), index > 0));
            if (item.CanRotate)
            {
                menu.Items.Add(MenuItem(Strings.Menu_ResetRotation, "\uE72C", "", () => SetAngle(item, 0), item.Angle != 0));
                menu.Items.Add(MenuItem(Strings.Menu_RotateRight, "\uE7AD", "", () => SetAngle(item, item.Angle + 90)));
            }
            var align = new MenuItem { Header = Strings.Menu_AlignToImage };
            align.Items.Add(MenuItem(Strings.Arrange_Left, "\uE8E4", "", () => AlignToImage(item, 0, null)));
            align.Items.Add(MenuItem(Strings.Arrange_Right, "\uE8E2", "", () => AlignToImage(item, 1, null)));
            align.Items.Add(MenuItem(Strings.Arrange_Top, "\uE74A", "", () => AlignToImage(item, null, 0)));
            align.Items.Add(MenuItem(Strings.Arrange_Bottom, "\uE74B", "", () => AlignToImage(item, null, 1)));
            align.Items.Add(MenuItem(Strings.Menu_CenterHorizontally, "\uE8E3", "", () => AlignToImage(item, 0.5, null)));
            align.Items.Add(MenuItem(Strings.Menu_CenterVertically, "\uE8E3", "", () => AlignToImage(item, null, 0.5)));
            align.Items.Add(MenuItem(Strings.Menu_CenterOfImage, "\uE8E3", "", () => AlignToImage(item, 0.5, 0.5)));
            menu.Items.Add(align);
        }
        menu.Items.Add(new Separator());
        bool any = _doc.Items.Count > 0;
        menu.Items.Add(MenuItem(Strings.Menu_DeleteAll, "\uE894", "Shift+Del", DeleteAll, any));
        menu.Items.Add(MenuItem(Strings.Menu_Flatten, "\uE81E", "Ctrl+Shift+F", Flatten, any));
        menu.Items.Add(_toolbarsHidden
            ? MenuItem(Strings.Menu_ShowToolbars, "\uE890", "Ctrl+H", ToggleToolbars)
            : MenuItem(Strings.Menu_HideToolbars, "\uED1A", "Ctrl+H", ToggleToolbars));
        menu.IsOpen = true;
        e.Handled = true;
    }

    #endregion
}
