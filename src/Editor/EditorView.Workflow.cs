/*
 * Holds the editor's workflow handlers: ruler menus, snapping to guides and canvas edges,
 * annotation clipboard, duplicate and nudge, undo/redo, crop, the in-place text editor, and the
 * property and background panels. Every edit that changes the document calls Commit with a state
 * captured before the change, so one undo step restores it. Snapping writes the matched guide
 * lines to Surface.SnapX/SnapY for the canvas to draw. Panel refresh methods set
 * _suppressStyleEvents while they write control values, so the change handlers ignore those writes
 * and push nothing into history.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Caldevel.Editor.Annotations;

namespace Caldevel.Editor;

/// <summary>選択・クリップボード・スナップ・お絵描き中のキー操作。</summary>
public partial class EditorView
{
    private void RulerCorner_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = RulerCorner };
        // The clear-guides item is enabled only when at least one horizontal or vertical guide
        // exists.
        menu.Items.Add(MenuItem(Caldevel.Resources.Strings.Menu_ClearGuides, "\uE894", "",
            ClearGuides, (_guidesX.Count + _guidesY.Count) > 0));
        menu.Items.Add(MenuItem(Caldevel.Resources.Strings.Menu_HideRulers, "\uED1A", "Ctrl+R", ToggleRulers));
        menu.IsOpen = true;
        // Marking the event handled stops the right-click from reaching other handlers once this
        // menu is open.
        e.Handled = true;
    }

    private void RulerFolder_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = RulerFolderButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(MenuItem(Caldevel.Resources.Strings.Menu_OpenScreenshotFolder, "\uE91B", "",
            () => History.HistoryActions.OpenFolder(ScreenshotFolder)));
        menu.Items.Add(MenuItem(Caldevel.Resources.Strings.Menu_OpenScreencastFolder, "\uE714", "",
            () => History.HistoryActions.OpenFolder(App.Instance.VideoFolder)));
        menu.IsOpen = true;
    }

    /// <summary>ショートカットで保存するときの既定フォルダー</summary>
    private string ScreenshotFolder => new[] { _settings.SnipSaveFolder, _settings.LastSaveFolder, Capture.CaptureCoordinator.ScreenshotsFolder }
        .FirstOrDefault(folder => folder?.Length > 0 && Directory.Exists(folder)) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    // --- スナップ ---
    private bool SnapEnabled => _settings.ShowRulers && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

    /// <summary>距離が最も近い候補の (そのままの差, 線の位置)。近くに何もなければ null。</summary>
    private double? SnapOffset(bool vertical, double[] values, out double line)
    {
        // Vertical lines are matched against X values, so their far edge is the document width;
        // horizontal lines use the height.
        double limit = vertical ? _doc.Width : _doc.Height;
        // The threshold is in screen pixels, so it is divided by the zoom to get document units;
        // at ViewScale 2 a threshold of 8 becomes 4.
        double threshold = SnapDistance / Surface.ViewScale;
        double? best = null;
        line = 0;
        // Besides user guides, each axis always offers the start edge, the centre and the far edge
        // as snap targets.
        foreach (double candidate in (vertical ? _guidesX : _guidesY).Concat(new[] { 0, limit / 2, limit }))
        {
            foreach (double value in values)
            {
                // The result is signed and meant to be added: a guide at 100 with a value of 97
                // gives +3, and adding it puts the value on the line.
                double offset = candidate - value;
                if (Math.Abs(offset) > threshold) continue;
                // Strict less-than keeps the first candidate found when two are equally near.
                if (best == null || Math.Abs(offset) < Math.Abs(best.Value))
                {
                    best = offset;
                    line = candidate;
                }
            }
        }
        return best;
    }

    private Point SnapPoint(Point p)
    {
        // Guide markers are cleared on every call, so a stale line never stays drawn once the
        // point moves away.
        Surface.SnapX = Surface.SnapY = null;
        if (!SnapEnabled) return p;
        // Each axis snaps on its own, so a point can snap in X only, Y only, both or neither.
        if (SnapOffset(true, [p.X], out var x) is { } dx) { p.X += dx; Surface.SnapX = x; }
        if (SnapOffset(false, [p.Y], out var y) is { } dy) { p.Y += dy; Surface.SnapY = y; }
        return p;
    }

    private Vector SnapMove(Rect bounds)
    {
        Surface.SnapX = Surface.SnapY = null;
        Vector shift = default;
        if (!SnapEnabled) return shift;
        // The left edge, centre and right edge all compete; whichever lies nearest a line decides
        // the shift for the whole rectangle.
        if (SnapOffset(true, [bounds.Left, bounds.Left + bounds.Width / 2, bounds.Right], out var x) is { } dx)
        { shift.X = dx; Surface.SnapX = x; }
        if (SnapOffset(false, [bounds.Top, bounds.Top + bounds.Height / 2, bounds.Bottom], out var y) is { } dy)
        { shift.Y = dy; Surface.SnapY = y; }
        return shift;
    }

    // --- クリップボード ---
    private void CopyAnnotation(Annotation item)
    {
        if (!AnnotationClipboard.Set(item))
            ShowTemporaryHint(Caldevel.Resources.Strings.Common_CopyFailedBusy);
    }

    private void CutAnnotation(Annotation item)
    {
        // The item is deleted only after it reached the clipboard, so a busy clipboard leaves the
        // document untouched.
        if (AnnotationClipboard.Set(item)) { SetSelected(item); DeleteSelected(); }
        else ShowTemporaryHint(Caldevel.Resources.Strings.Editor_CutFailedBusy);
    }

    private void Paste(Point? at = null)
    {
        var item = AnnotationClipboard.Get();
        // With no annotation on the clipboard, pasting falls through to image paste.
        if (item is null) { PasteImage(); return; }
        // The state is captured before the item is added so undo removes the pasted item.
        Commit(_doc.CaptureState());
        var bounds = item.Bounds;
        // With a target point the item's centre lands on that point; otherwise it is offset by 12
        // screen pixels, so it stays visibly apart at any zoom.
        Vector shift = at is { } p
            ? p - new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2)
            : new Vector(12 / Surface.ViewScale, 12 / Surface.ViewScale);
        item.Move(shift);
        _doc.Items.Add(item);
        SetSelected(item);
    }

    /// <summary>貼り付けられる（アノテーションまたは画像）状態かどうか。右クリック時に評価する。</summary>
    private static bool CanPaste()
    {
        if (AnnotationClipboard.Get() is not null)
            return true;

        // Clipboard queries can throw ExternalException when another process holds the clipboard;
        // that is treated as nothing to paste.
        try
        {
            // Raw PNG data and file drop lists count as pasteable as well as standard bitmap data.
            return Clipboard.ContainsImage() || Clipboard.ContainsData("PNG") || Clipboard.ContainsFileDropList();
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    /// <summary>TAB：ツールバー類をまとめて隠す／戻す</summary>
    private void ToggleToolbars()
    {
        _toolbarsHidden = !_toolbarsHidden;
        var v = _toolbarsHidden ? Visibility.Collapsed : Visibility.Visible;
        Toolbar.Visibility = v;
        PropsBar.Visibility = v;
        // The action bar is shown only in the split layout, whatever the hidden state.
        ActionBar.Visibility = IsSplitLayout ? v : Visibility.Collapsed;
        // The capture bar's position depends on which bars are visible, so it is recalculated
        // after each toggle.
        ApplyCaptureBarPosition();
        if (_toolbarsHidden) ShowTemporaryHint(Caldevel.Resources.Strings.Editor_ToolbarsHidden);
    }

    private void Duplicate(Annotation item)
    {
        Commit(_doc.CaptureState());
        var copy = item.Clone();
        // The copy moves 12 screen pixels regardless of zoom; at ViewScale 2 that is 6 document
        // units.
        double offset = 12 / Surface.ViewScale;
        copy.Move(new Vector(offset, offset));
        _doc.Items.Add(copy);
        SetSelected(copy);
    }

    private void Nudge(Vector delta)
    {
        if (_selected is null) return;
        // Nudges on the same item less than 1.5 seconds apart share one undo step. The tracking
        // fields are shared with style edits, so a style change in between starts a new step.
        if (!(_lastStyleTarget == _selected && _lastStyleProp == "nudge" &&
              DateTime.Now - _lastStyleTime < TimeSpan.FromSeconds(1.5)))
            Commit(_doc.CaptureState());
        _lastStyleTarget = _selected;
        _lastStyleProp = "nudge";
        _lastStyleTime = DateTime.Now;
        _selected.Move(delta);
        Surface.InvalidateVisual();
    }

    private void Undo()
    {
        // A text edit in progress is committed and any drag cancelled first, so neither is applied
        // on top of the restored state.
        CommitTextEdit();
        CancelDrag();
        // When null comes back, the document stays as it is.
        var state = _undo.Undo(_doc.CaptureState());
        if (state is not null) RestoreState(state);
    }

    private void Redo()
    {
        CommitTextEdit();
        CancelDrag();
        var state = _undo.Redo(_doc.CaptureState());
        if (state is not null) RestoreState(state);
    }

    private void RestoreState(DocumentState state)
    {
        // The size comparison must happen before Restore, since afterwards the document already
        // reports the restored size.
        bool resized = state.Image.PixelWidth != _doc.Width || state.Image.PixelHeight != _doc.Height;
        _doc.Restore(state);
        SetDirty(true);
        SetSelected(null);
        if (resized) OnDocumentSizeChanged();
    }

    // --- クロップ ---
    private void ApplyCrop()
    {
        var rect = Surface.CropRect;
        // The crop overlay is cleared before validation, so it disappears even when the crop is
        // rejected.
        Surface.CropRect = null;
        if (rect is not { } r) return;
        var targetRect = new Int32Rect((int)Math.Round(r.X), (int)Math.Round(r.Y),
            (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        // Width and height are clipped to the image's right and bottom edges; on an 800-wide image
        // a rect at X 700 with width 150 keeps width 100.
        targetRect.Width = Math.Min(targetRect.Width, _doc.Width - targetRect.X);
        targetRect.Height = Math.Min(targetRect.Height, _doc.Height - targetRect.Y);
        // A result narrower or shorter than 4 pixels is dropped without any history entry.
        if (targetRect.Width < 4 || targetRect.Height < 4) return;
        // The history entry uses _pending, not a fresh capture of the document.
        Commit(_pending);
        _doc.Crop(targetRect);
        SetSelected(null);
        OnDocumentSizeChanged();
        ShowTemporaryHint(Caldevel.Resources.Strings.Editor_Cropped);
    }

    private Rect ClampToImage(Rect r)
    {
        r.Intersect(new Rect(0, 0, _doc.Width, _doc.Height));
        // When the rectangle lies wholly outside the image, a zero-size rectangle at the drag
        // start is returned instead of an empty one.
        return r.IsEmpty ? new Rect(_dragStart, _dragStart) : r;
    }

    private void OnDocumentSizeChanged()
    {
        Surface.InvalidateMeasure();
        // Fitting waits for Loaded priority so it runs after the new measure pass has sized the
        // surface.
        if (_fitMode) Dispatcher.BeginInvoke(ZoomToFit, System.Windows.Threading.DispatcherPriority.Loaded);
        UpdateInfo();
    }

    // --- テキスト編集（その場の TextBox）---
    private void BeginTextEdit(TextAnnotation text, bool isNew, DocumentState stateBefore)
    {
        _editingText = text;
        _textIsNew = isNew;
        // The state from before the edit is kept until commit, so creating or changing the text
        // becomes a single undo step.
        _textPending = stateBefore;
        _textOriginal = text.Text;
        text.IsHidden = true;   // キャンバス上の描画と重ならないよう TextBox 側に表示を任せる
        SetSelected(text);

        var editor = new TextBox
        {
            Text = text.Text,
            AcceptsReturn = true,
            AcceptsTab = false,
            FontFamily = new("Segoe UI")
        };
        ApplyTextEditorStyle(editor, text);
        // Each keystroke writes straight into the annotation and restyles the box, so wrap width
        // and size track the text as it grows.
        editor.TextChanged += (_, _) =>
        {
            text.Text = editor.Text;
            ApplyTextEditorStyle(editor, text);
            Surface.InvalidateVisual();
        };
        editor.PreviewKeyDown += (_, e) =>
        {
            // Esc または Ctrl+Enter で確定、Enter は改行
            if (e.Key == Key.Escape
                || e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CommitTextEdit();
                Surface.Focus();
                e.Handled = true;
            }
        };
        // Any focus change other than the cases below commits the edit.
        editor.LostKeyboardFocus += (_, e) =>
        {
            // メニュー表示・ダイアログ表示・他ウィンドウを叩いただけで確定しない
            if (e.NewFocus is null || Window.GetWindow(this)?.IsActive != true) return;
            // Moving focus to the properties panel keeps editing, so style changes can apply to
            // the text still being typed.
            if (e.NewFocus is DependencyObject dependency && IsInside(dependency, PropsPanel)) return;
            // コンボのドロップダウンや色選択は Popup 内に表示され可視ツリー外のため、上の判定をすり抜ける
            if (e.NewFocus is System.Windows.Controls.Primitives.Popup) return;
            if (e.NewFocus is DependencyObject popupChild && IsInsidePopup(popupChild)) return;
            CommitTextEdit();
        };

        TextLayer.Children.Add(editor);
        _textEditor = editor;
        // Focus is deferred to Input priority because the TextBox has only just been added and
        // cannot take focus yet; SelectAll then leaves the whole text selected.
        Dispatcher.BeginInvoke(() =>
        {
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
            editor.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
        Surface.InvalidateVisual();
        UpdateHint();
    }

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Visuals climb the visual tree and fall back to the logical parent at its top; other
        // elements only have a logical parent.
        for (var current = element; current is not null;
             current = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current == container) return true;
        }
        return false;
    }

    /// <summary>Popup（ドロップダウン・色選択）内にあるか</summary>
    private static bool IsInsidePopup(DependencyObject element)
    {
        for (var current = element; current is not null;
             current = current is System.Windows.Media.Visual
                 ? VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            // The popup's root visual is matched by type name; once it is reached, the element
            // lies inside a popup.
            if (current is System.Windows.Controls.Primitives.Popup || current.GetType().Name == "PopupRoot")
                return true;
        }
        return false;
    }

    /// <summary>確定後の見た目を絵に一致させる（パディング・背景枠・折り返し幅）</summary>
    private static void ApplyTextEditorStyle(TextBox editor, TextAnnotation text)
    {
        var style = text.Style;
        editor.FontSize = style.FontSize;
        editor.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        editor.TextAlignment = style.TextAlign;
        editor.Foreground = new SolidColorBrush(style.Foreground);
        editor.CaretBrush = new SolidColorBrush(style.Foreground);
        editor.Padding = default;
        // A text shape counts as shaped only if its fill or stroke would actually be drawn; an
        // invisible shape gets the plain framed box.
        bool shaped = style.TextShape != TextShape.None
            && (style.Fill.A > 0 || (style.Thickness > 0 && style.Stroke.A > 0));
        double border = shaped ? 0 : 1;
        // Over a drawn shape the box is transparent and borderless so the shape on the canvas
        // shows through; otherwise a faint white backing and accent border mark the edit area.
        editor.Background = shaped ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
        editor.BorderBrush = shaped ? Brushes.Transparent : new SolidColorBrush(Palette.Accent);
        editor.BorderThickness = new Thickness(border);
        var origin = text.TextOrigin;
        // Shifting left by 2 plus the border, and top by the border, lines the TextBox glyphs up
        // with where the annotation draws its text.
        Canvas.SetLeft(editor, origin.X - 2 - border);
        Canvas.SetTop(editor, origin.Y - border);
        if (text.WrapWidth is { } wrap)
        {
            editor.TextWrapping = TextWrapping.Wrap;
            editor.MinWidth = 0;
            // Width is the wrap width plus the same 4-pixel allowance and both borders; a 200 wrap
            // with a 1 border gives 206.
            editor.Width = wrap + 4 + 2 * border;
        }
        else
        {
            editor.TextWrapping = TextWrapping.NoWrap;
            editor.MinWidth = shaped ? 0 : 40;
            editor.Width = double.NaN;   // 隠していた間に縮められた幅を戻す（無いと逃げてしまう）
        }
    }

    private void CommitTextEdit()
    {
        if (_textEditor is null || _editingText is null) return;
        var editor = _textEditor;
        var text = _editingText;
        // The fields are cleared before the TextBox is removed; removal may raise
        // LostKeyboardFocus, and the null check above then makes the repeated call do nothing.
        _textEditor = null;
        _editingText = null;
        TextLayer.Children.Remove(editor);
        text.IsHidden = false;

        // Trailing whitespace and newlines are dropped before the empty check and before saving.
        string value = editor.Text.TrimEnd();
        if (string.IsNullOrWhiteSpace(value))
        {
            // 空なら新規時は何も追加しない／既存は削除を履歴に積む
            if (!_textIsNew) Commit(_textPending);
            _doc.Items.Remove(text);
            SetSelected(null);
        }
        else
        {
            text.Text = value;
            // An existing text left unchanged adds no history entry.
            if (_textIsNew || value != _textOriginal) Commit(_textPending);
            SetSelected(text);
        }
        _textPending = null;
        Surface.InvalidateVisual();
        UpdateHint();
    }

    // --- プロパティパネル ---
    private void UpdatePropsPanel()
    {
        var kind = _selected?.Kind ?? _tool;
        var style = _selected?.Style ?? StyleFor(_tool);
        // Group visibility starts from the style flags for the kind, then plain text, open shapes
        // and eraser modes narrow it further.
        var props = StyleSet.PropsFor(kind);

        SetVisible(ShapeGroup, props.HasFlag(StyleProps.ShapeKind));
        SetVisible(TextShapeGroup, props.HasFlag(StyleProps.TextShape));
        SetVisible(CloudBubblesCombo, style.TextShape == TextShape.Cloud);
        bool plainText = kind == ToolKind.Text && style.TextShape == TextShape.None;
        SetVisible(StrokeGroup, props.HasFlag(StyleProps.Stroke) && !plainText);
        // Open shapes cannot be filled, so the fill group is hidden for them.
        bool filled = !plainText && !(kind == ToolKind.Shape && ShapeGeometries.IsOpen(style.ShapeKind));
        SetVisible(FillGroup, props.HasFlag(StyleProps.Fill) && filled);
        SetVisible(ForegroundGroup, props.HasFlag(StyleProps.Foreground));
        SetVisible(ThicknessGroup, props.HasFlag(StyleProps.Thickness) && !plainText);
        SetVisible(DashGroup, props.HasFlag(StyleProps.Dash) && !plainText);
        SetVisible(CornerGroup, props.HasFlag(StyleProps.Corner) && !plainText);
        SetVisible(FontGroup, props.HasFlag(StyleProps.Font));
        SetVisible(NumberingGroup, props.HasFlag(StyleProps.Numbering));
        SetVisible(CursorGroup, props.HasFlag(StyleProps.CursorKind));
        SetVisible(EmojiGroup, props.HasFlag(StyleProps.Emoji));
        SetVisible(SizeGroup, props.HasFlag(StyleProps.Size));
        SetVisible(BlurGroup, props.HasFlag(StyleProps.Blur));
        bool brushEraser = style.EraserMode == EraserMode.Brush;
        SetVisible(EraserModeGroup, props.HasFlag(StyleProps.EraserMode));
        SetVisible(ToleranceGroup, props.HasFlag(StyleProps.Tolerance) && !(kind == ToolKind.Eraser && brushEraser));
        // This runs after the thickness line above and overrides it: a smart eraser has no size.
        if (kind == ToolKind.Eraser && !brushEraser) SetVisible(ThicknessGroup, false);
        SetVisible(StraightGroup, props.HasFlag(StyleProps.Straight));
        SetVisible(ShadowGroup, props.HasFlag(StyleProps.Shadow));

        bool selecting = kind == ToolKind.Select;
        NoPropsText.Text = kind switch
        {
            ToolKind.Select => Caldevel.Resources.Strings.Editor_SelectProps,
            ToolKind.Crop => Caldevel.Resources.Strings.Editor_CropProps,
            _ => string.Empty
        };
        SetVisible(NoPropsText, props == StyleProps.None);
        // Background settings appear only with the select tool active and nothing selected.
        UpdateBackgroundGroup(selecting && _selected == null);

        bool penLike = kind is ToolKind.Highlight;
        StrokePicker.ShowAsOutline = !penLike;
        StrokePicker.ToolTip = penLike ? Caldevel.Resources.Strings.Common_Color : Caldevel.Resources.Strings.Prop_StrokeColor;
        FillPicker.ToolTip = kind switch
        {
            ToolKind.Text => Caldevel.Resources.Strings.Prop_BackgroundColor,
            ToolKind.Step => Caldevel.Resources.Strings.Common_Color,
            _ => Caldevel.Resources.Strings.Prop_FillColor
        };
        ThicknessCombo.ToolTip = kind switch
        {
            ToolKind.Text => Caldevel.Resources.Strings.Prop_BorderThickness,
            ToolKind.Eraser => Caldevel.Resources.Strings.Prop_EraserSize,
            _ => Caldevel.Resources.Strings.Prop_Thickness
        };

        // While this is set, the change handlers ignore the control writes below, so a refresh
        // never records a style edit.
        _suppressStyleEvents = true;
        try
        {
            StrokePicker.SelectedColor = style.Stroke;
            FillPicker.SelectedColor = style.Fill;
            ForegroundPicker.SelectedColor = style.Foreground;
            var thicknesses = kind == ToolKind.Eraser ? EraserThicknessValues : ThicknessValues;
            // The item source is replaced only when the list differs, which avoids resetting the
            // combo on every refresh.
            if (!ReferenceEquals(ThicknessCombo.ItemsSource, thicknesses))
                ThicknessCombo.ItemsSource = thicknesses;
            // Values snap to the nearest entry in the list, so a style value that is not in the
            // list still shows a selection.
            ThicknessCombo.SelectedItem = Nearest(thicknesses, style.Thickness);
            FontSizeCombo.SelectedItem = Nearest(FontSizeValues, style.FontSize);
            var sizes = kind == ToolKind.Emoji ? EmojiSizeValues : SizeValues;
            if (!ReferenceEquals(SizeCombo.ItemsSource, sizes))
                SizeCombo.ItemsSource = sizes;
            SizeCombo.SelectedItem = Nearest(sizes, style.Size);
            EmojiPicker.Emoji = style.Emoji;
            EmojiPicker.SkinTone = style.SkinTone;
            DashCombo.SelectedItem = style.Dash;
            CornerCombo.SelectedItem = Nearest(CornerValues, style.CornerRadius);
            NumberingCombo.SelectedItem = style.StepNumbering;
            CursorKindCombo.SelectedItem = style.CursorKind;
            TextShapeCombo.SelectedItem = style.TextShape;
            ShapeKindCombo.SelectedItem = style.ShapeKind;
            // Cloud bubble count picks the closest listed value; OrderBy keeps the first of equal
            // distances.
            CloudBubblesCombo.SelectedItem = CloudBubblesValues.OrderBy(v => Math.Abs(v - style.CloudBubbles)).First();
            BlurModeCombo.SelectedItem = style.BlurMode;
            BlurStrengthSlider.Value = style.BlurStrength;
            EraserSmartToggle.IsChecked = !brushEraser;
            EraserBrushToggle.IsChecked = brushEraser;
            ToleranceSlider.Value = style.Tolerance;
            ToleranceText.Text = style.Tolerance.ToString();
            BoldToggle.IsChecked = style.Bold;
            SyncTextAlignToggles(style.TextAlign);
            ShadowCheck.IsChecked = style.Shadow;
            StraightCheck.IsChecked = _settings.StraightHighlight;
        }
        finally { _suppressStyleEvents = false; }
    }

    /// <summary>背景スタイルのグループを状態に合わせて出し分け、見本と設定の値を書き込む</summary>
    private void UpdateBackgroundGroup(bool canvasProps)
    {
        // The background only shows through transparent pixels, so the group is hidden for fully
        // opaque images.
        bool shown = canvasProps && _doc.HasTransparency;
        SetVisible(BackgroundGroup, shown);
        if (!shown) return;

        var background = _doc.Background;
        var kind = background.Kind;
        SetVisible(BackgroundColorPicker, kind is BackgroundKind.Color or BackgroundKind.Gradient);
        SetVisible(BackgroundColor2Picker, kind == BackgroundKind.Gradient);
        SetVisible(GradientDial, kind == BackgroundKind.Gradient);
        SetVisible(BackgroundImageButton, kind == BackgroundKind.Image);

        BackgroundColorPicker.ToolTip = kind == BackgroundKind.Gradient
            ? Caldevel.Resources.Strings.Background_FirstColor : Caldevel.Resources.Strings.Common_Color;
        BackgroundImageThumb.Source = background.Image;
        SetVisible(BackgroundImageThumb, background.Image is not null);
        SetVisible(BackgroundImageIcon, background.Image is null);

        // The previous flag is restored instead of cleared, so a call from inside another
        // suppressed refresh does not end that suppression early.
        bool suppress = _suppressStyleEvents;
        _suppressStyleEvents = true;
        try
        {
            BackgroundKindCombo.SelectedItem = kind;
            GradientDial.Angle = background.Angle;
            GradientDial.IsRadial = background.Direction == GradientDirection.Radial;
            BackgroundColorPicker.SelectedColor = background.Color;
            BackgroundColor2Picker.SelectedColor = background.Color2;
        }
        finally { _suppressStyleEvents = suppress; }
    }

    /// <summary>背景スタイルを変更を一つの履歴にまとめて適用する</summary>
    private void ChangeBackground(Func<CanvasBackground, CanvasBackground> change)
    {
        if (_suppressStyleEvents) return;
        var next = change(_doc.Background);
        // CanvasBackground is copied with `with`, and its equality compares values, so an edit
        // that changes nothing adds no history.
        if (next == _doc.Background) return;
        Commit(_doc.CaptureState());
        _doc.Background = next;
        SetDirty(true);
        UpdateBackgroundGroup(true);
        Surface.InvalidateVisual();
    }

    private void BackgroundKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents || BackgroundKindCombo.SelectedItem is not BackgroundKind kind) return;
        if (kind == BackgroundKind.Image && _doc.Background.Image is null)
        {
            // 画像に切り替えた瞬間に選ばせる（何もしなければ単色に戻す）
            if (PickBackgroundImage() is not { } image) { UpdateBackgroundGroup(true); return; }
            ChangeBackground(b => b with { Kind = kind, Image = image });
        }
        else
        {
            ChangeBackground(b => b with { Kind = kind });
        }
    }

    /// <summary>角度ダイアルを回している間は見た目だけ更新する。放したら一回だけ履歴に積む。</summary>
    private void PreviewGradientAngle(double angle)
    {
        // Only the first preview call stores the background, so the pre-drag value survives any
        // number of preview steps.
        _backgroundBeforePreview ??= _doc.Background;
        // Previewing always forces a linear gradient, since the dial angle only applies to linear
        // gradients.
        _doc.Background = _doc.Background with { Direction = GradientDirection.Linear, Angle = angle };
        Surface.InvalidateVisual();
    }

    private void CommitGradient(Func<CanvasBackground, CanvasBackground> change)
    {
        if (_backgroundBeforePreview is { } before)
        {
            _backgroundBeforePreview = null;
            // The change is computed from the previewed background, then the pre-drag background
            // is put back so the history entry holds the value from before the drag; 0° dragged to
            // 90° undoes straight to 0°.
            var updated = change(_doc.Background);
            _doc.Background = before;
            ChangeBackground(_ => updated);
        }
        else
        {
            ChangeBackground(change);
        }
    }
}
