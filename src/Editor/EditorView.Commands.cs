using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Capture;
using Caldevel.Editor.Annotations;
using Caldevel.History;
using Caldevel.Infrastructure;
using Caldevel.Resources;
using Caldevel.Settings;
using Caldevel.Ui;
using Caldevel.Upload;
using Microsoft.Win32;

namespace Caldevel.Editor;

public partial class EditorView
{
    private void BackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        if (PickBackgroundImage() is { } image)
            ChangeBackground(b => b with { Kind = BackgroundKind.Image, Image = image });
    }

    private BitmapSource? PickBackgroundImage()
    {
        string? path = App.Instance.PickImageFile(Window.GetWindow(this));
        if (path is null) return null;
        try
        {
            BitmapSource source = PixelUtil.LoadFile(path);
            // The file is converted to BGRA and rebuilt as a new bitmap, so the background always
            // gets the same pixel format whatever the file held.
            return PixelUtil.CreateBitmap(PixelUtil.ToBgra(source), source.PixelWidth, source.PixelHeight);
        }
        catch (Exception ex)
        {
            // A file that cannot be read shows a warning and leaves the background as it was.
            ShowMessage(string.Format(Strings.Common_CannotOpenFile, Path.GetFileName(path), ex.Message), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private static void SetVisible(UIElement element, bool visible)
        => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The candidate closest to <paramref name="value"/> (all the size choices are positive).</summary>
    private static double Nearest(double[] values, double value)
        => values.OrderBy(v => Math.Abs(v - value)).First();

    private void ChangeStyle(string prop, Action<StyleSet> apply)
    {
        // Set while the panel is filled from a selection, so that loading the controls never
        // counts as a user edit.
        if (_suppressStyleEvents) return;
        if (_selected is not null)
        {
            // A new text box is recorded when it's committed, so styling it records nothing here.
            bool newText = _editingText is not null && _textIsNew;
            // A run of changes to the same property of the same shape, each less than 1.5 seconds
            // after the last, records a single undo step. Dragging a slider therefore undoes in
            // one step, not one step per tick.
            bool alreadyRecorded = ReferenceEquals(_lastStyleTarget, _selected) && _lastStyleProp == prop
                                   && DateTime.Now - _lastStyleTime < TimeSpan.FromSeconds(1.5);
            // The state is captured before apply runs, so undo returns to the values from before
            // the change.
            if (!alreadyRecorded && !newText) Commit(_doc.CaptureState());
            _lastStyleTarget = _selected;
            _lastStyleProp = prop;
            _lastStyleTime = DateTime.Now;
            // The change goes to the shape and also to its kind's remembered style, so the next
            // shape of that kind drawn starts with the same look.
            apply(_selected.Style);
            apply(StyleFor(_selected.Kind));
            SetDirty(true);
            if (_textEditor is not null && _editingText is not null) ApplyTextEditorStyle(_textEditor, _editingText);
        }
        else
        {
            // With nothing selected, only the current tool's style for future shapes changes, and
            // no undo step is recorded.
            apply(StyleFor(_tool));
        }
        Surface.InvalidateVisual();
    }

    private void Thickness_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ThicknessCombo.SelectedItem is double t)
            ChangeStyle("thickness", s => s.Thickness = t);
    }
    private void FontSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FontSizeCombo.SelectedItem is double f)
            ChangeStyle("font", s => s.FontSize = f);
    }
    private void Size_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (SizeCombo.SelectedItem is double z)
            ChangeStyle("size", s => s.Size = z);
    }
    private void Dash_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (DashCombo.SelectedItem is LineDash d)
            ChangeStyle("dash", s => s.Dash = d);
    }
    private void Corner_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CornerCombo.SelectedItem is double r)
            ChangeStyle("corner", s => s.CornerRadius = r);
    }
    private void Numbering_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (NumberingCombo.SelectedItem is StepNumbering n)
            ChangeStyle("numbering", s => s.StepNumbering = n);
    }
    private void TextShape_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TextShapeCombo.SelectedItem is TextShape shape)
        {
            ChangeStyle("textshape", s => s.TextShape = shape);
            // The text shape decides which controls apply, so the panel is rebuilt, but only for a
            // user change.
            if (!_suppressStyleEvents) UpdatePropsPanel();
        }
    }
    private void ShapeKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The check is here, not only inside ChangeStyle, because the icon and fill group must not
        // update while the panel is being loaded.
        if (ShapeKindCombo.SelectedItem is ShapeKind kind && !_suppressStyleEvents)
        {
            ChangeStyle("shape", s => s.ShapeKind = kind);
            UpdateShapeToolIcon();
            // Open shapes have no inside, so the fill controls are hidden for them.
            SetVisible(FillGroup, !ShapeGeometries.IsOpen(kind));
        }
    }

    /// <summary>Draw Shape's rail icon follows the remembered shape.</summary>
    private void UpdateShapeToolIcon()
        => ShapeToolIcon.Data = ShapeGeometries.For(StyleFor(ToolKind.Shape).ShapeKind);
    private void CloudBubbles_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CloudBubblesCombo.SelectedItem is int n)
            ChangeStyle("cloudbubbles", s => s.CloudBubbles = n);
    }
    private void CursorKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CursorKindCombo.SelectedItem is CursorKind kind)
            ChangeStyle("cursor", s => s.CursorKind = kind);
    }
    private void BlurMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (BlurModeCombo.SelectedItem is BlurMode mode)
            ChangeStyle("blurmode", s => s.BlurMode = mode);
    }

    private void BlurStrength_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        int strength = (int)Math.Round(e.NewValue);
        ChangeStyle("blurstrength", s => s.BlurStrength = strength);
    }

    private void EraserMode_Click(object sender, RoutedEventArgs e)
    {
        EraserMode mode = sender == EraserBrushToggle ? EraserMode.Brush : EraserMode.WholeShape;
        ChangeStyle("erasermode", s => s.EraserMode = mode);
        Surface.Cursor = CursorForTool(_tool);
        UpdateBrushPreview(null);
        Surface.InvalidateVisual();
        UpdatePropsPanel();
        UpdateHint();
    }

    private void Tolerance_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        int tol = (int)Math.Round(e.NewValue);
        // Update the readout along with the value.
        if (ToleranceText is not null) ToleranceText.Text = tol.ToString();
        ChangeStyle("tolerance", s => s.Tolerance = tol);
    }

    private void Bold_Changed(object sender, RoutedEventArgs e)
    {
        bool bold = BoldToggle.IsChecked == true;
        ChangeStyle("bold", s => s.Bold = bold);
    }

    private void TextAlign_Click(object sender, RoutedEventArgs e)
    {
        TextAlignment align = sender == TextAlignCenterToggle ? TextAlignment.Center
            : sender == TextAlignRightToggle ? TextAlignment.Right : TextAlignment.Left;
        SyncTextAlignToggles(align);
        ChangeStyle("textalign", s => s.TextAlign = align);
    }

    /// <summary>The three buttons are radios — exactly one is on.</summary>
    private void SyncTextAlignToggles(TextAlignment align)
    {
        TextAlignLeftToggle.IsChecked = align == TextAlignment.Left;
        TextAlignCenterToggle.IsChecked = align == TextAlignment.Center;
        TextAlignRightToggle.IsChecked = align == TextAlignment.Right;
    }
    private void Shadow_Changed(object sender, RoutedEventArgs e)
    {
        bool shadow = ShadowCheck.IsChecked == true;
        ChangeStyle("shadow", s => s.Shadow = shadow);
    }
    private void Straight_Changed(object sender, RoutedEventArgs e)
    {
        // This is an app setting, not a shape style, so it skips ChangeStyle and records no undo
        // step.
        if (_suppressStyleEvents) return;
        _settings.StraightHighlight = StraightCheck.IsChecked == true;
        UpdateHint();
    }

    /// <summary>Device-independent zoom factor: screen pixel = image pixel ÷ <see cref="DpiScale"/> × value.</summary>
    private double DpiScale => VisualTreeHelper.GetDpi(this).DpiScaleX;

    private void SetZoom(double zoom, bool fit = false)
    {
        _fitMode = fit;
        // Zoom is held between 5% and 800%; a wheel or button step past either end stops at the
        // limit instead of going further.
        _zoom = Math.Clamp(zoom, 0.05, 8);
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        // _zoom counts image pixels per physical screen pixel, so the layout scale is divided by
        // the DPI factor. At 150% DPI a zoom of 1 gives a scale of 0.667, which shows the image
        // one to one on the physical screen.
        double value = _zoom / DpiScale;
        ZoomTransform.ScaleX = ZoomTransform.ScaleY = value;
        Surface.ViewScale = value;
        // Enlarging the picture, the pixels should be blown up, not smoothed.
        RenderOptions.SetBitmapScalingMode(Surface, _zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        ZoomText.Text = $"{Math.Round(_zoom * 100)}%";
        Surface.InvalidateVisual();
        UpdateInfo();
    }

    private void ZoomToFit()
    {
        // The 64 pixels hold back a margin around the image. Before layout, or when the scroller
        // is narrower than the margin, the available size is not positive and nothing changes.
        double availW = Scroller.ActualWidth - 64, availH = Scroller.ActualHeight - 64;
        if (availW <= 0 || availH <= 0 || _doc.Width == 0 || _doc.Height == 0) return;
        // The fit fraction is of the on-screen image, so divide out DPI to get the real zoom value.
        double fit = Math.Min(availW / _doc.Width, availH / _doc.Height) * DpiScale;
        SetZoom(Math.Min(1, fit), fit: true);
    }

    private void ZoomBy(double factor) => SetZoom(_zoom * factor);

    private void Scroller_PreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        // One wheel notch scales by 1.15 in either direction, so scrolling in and back out returns
        // to the same zoom.
        ZoomBy(e.Delta > 0 ? 1.15 : 1 / 1.15);
        e.Handled = true;
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomBy(1.25);
    /// <summary>
    /// 0.8 is the inverse of 1.25, so zooming in then out returns to the start.
    /// </summary>
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomBy(0.8);

    /// <summary>The middle button cycles between "fit to the window" and "original size".</summary>
    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        // When the view is at fit or any zoom other than 100%, the button goes to 100%. Only at
        // exactly 100% does it go back to fit.
        if (_fitMode || Math.Abs(_zoom - 1) > 0.001) SetZoom(1);
        else ZoomToFit();
    }

    /// <summary>True when the main save button copies (Save and copy); the menu covers both actions.</summary>
    private bool CopiesOnSave => _settings.SaveButton == SaveButtonChoice.SaveAndCopy;

    /// <summary>The save button's label and tooltip follow the setting.</summary>
    private void ApplySaveButton()
    {
        bool copies = CopiesOnSave;
        string label = copies ? Strings.Settings_SaveAndCopy : Strings.Common_Save;
        // Nothing changed, so the toolbar layout is not recomputed.
        if (SaveLabel.Text == label) return;
        SaveLabel.Text = label;
        ToolbarPanel.SetTitle(SaveButton, label);
        SaveButton.ToolTip = copies ? Strings.Tool_SaveAndCopyTip : Strings.Tool_SaveTip;
        UpdateToolbarLayout();
    }

    /// <summary>The visibility part of the toolbar is found in settings.</summary>
    public void RefreshFromSettings()
    {
        foreach (var pair in _toolbarItems)
            pair.Value.Visibility = _settings.ToolbarHidden.Contains(ItemId(pair.Value))
                ? Visibility.Collapsed : Visibility.Visible;
        ApplyUploadButton();
        ApplyToolbarLayout();
        ApplySaveButton();
        // Can be changed from another window; checking the difference keeps the lock switch from
        // looping on itself.
        if (ToolbarItems.IsLocked != _settings.ToolbarLocked) ApplyToolbarLock();
        if (RulersToggle.IsChecked != _settings.ShowRulers) ApplyRulers();
    }

    /// <summary>Settings moves the window to another screen whose DPI differs; the zoom point has to keep up.</summary>
    public void OnHostDpiChanged() => ApplyZoom();

    private bool CanUpload => _settings.Uploader is { IsConfigured: true };

    private void ApplyUploadButton()
    {
        Visibility visibility = CanUpload && !_settings.ToolbarHidden.Contains(ItemId(UploadButton))
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The layout is recomputed only when the visibility really changes.
        if (UploadButton.Visibility == visibility) return;
        UploadButton.Visibility = visibility;
        UpdateToolbarLayout();
    }

    /// <summary>
    /// Uploads the annotated image to the configured server and copies the link to the clipboard.
    /// </summary>
    private async void Upload()
    {
        UploaderConfig? config = _settings.Uploader;
        // A disabled button means an upload is already running, which stops a shortcut from
        // starting a second one.
        if (config is not { IsConfigured: true } || !UploadButton.IsEnabled) return;
        // An open text box is committed first so it is part of the exported image.
        CommitTextEdit();
        // The image is rendered before the await, so edits made during the upload do not change
        // what is sent.
        BitmapSource image = DocumentRenderer.Export(_doc);
        UploadButton.IsEnabled = false;
        ShowTemporaryHint(string.Format(Strings.Editor_Uploading, config.DisplayName));
        try
        {
            using var png = ImageExporter.EncodePng(image);
            string url = await ZiplineUploader.UploadAsync(config, png, DefaultName + ".png", "image/png");
            HistoryStore.Add(HistoryKind.Snip, filePath: null, url, image);
            // The image is now on the server, so closing needn't ask about it.
            SetDirty(false);
            _exported = true;
            ShowTemporaryHint(ClipboardWriter.SetText(url)
                ? string.Format(Strings.Editor_UploadedCopied, url)
                : string.Format(Strings.Editor_UploadedCopyFailed, url));
        }
        catch (Exception ex)
        {
            ShowTemporaryHint(Strings.Editor_UploadFailedShort);
            ShowMessage(string.Format(Strings.Common_UploadFailed, ex.Message), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The button is enabled again whether the upload succeeded or failed.
            UploadButton.IsEnabled = true;
        }
    }

    private void Upload_Click(object sender, RoutedEventArgs e) => Upload();

    private void CopyToClipboard()
    {
        CommitTextEdit();
        BitmapSource image = DocumentRenderer.Export(_doc);
        if (ClipboardWriter.SetImage(image))
        {
            SetDirty(false); // The image is already on the clipboard; nothing is lost by closing.
            _exported = true;
            ShowTemporaryHint(Strings.Common_CopiedToClipboard);
        }
        else
        {
            ShowTemporaryHint(Strings.Common_CopyFailedBusy);
        }
    }


    /// <summary>
    /// Reads the text out of the annotated image and shows it in a separate window.
    /// </summary>
    private async void RecognizeText()
    {
        // This stops a second recognition from starting while a result window is still open.
        if (_recognizing) return;
        CommitTextEdit();
        BitmapSource image = DocumentRenderer.Export(_doc);
        // The flag is set before the first await, and the finally block always clears it.
        _recognizing = true;
        ShowTemporaryHint(Strings.Ocr_Recognizing);
        try
        {
            await OcrResultWindow.Open(image, Window.GetWindow(this)).Completion;
        }
        finally
        {
            _recognizing = false;
        }
    }

    private void Ocr_Click(object sender, RoutedEventArgs e)
    {
        // Stopping mid-drag loses nothing but the drag.
        CommitTextEdit();
        CancelDrag();
        // restore is passed on so that the text snip can bring the window back when it finishes.
        Action? restore = OwnerShell?.Minimize();
        // The shell's fade-out, then a moment longer before the screen is read, so that the editor
        // can no longer appear in it.
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        settle.Tick += (_, _) =>
        {
            // The timer fires once; stopping it in the first tick keeps the snip from starting
            // again every 300 ms.
            settle.Stop();
            App.Instance.BeginTextSnip(restore);
        };
        settle.Start();
    }

    private static string DefaultName => string.Format(Strings.Snip_DefaultName, DateTime.Now);

    private bool Save() => Save(CopiesOnSave);

    /// <summary>Saves without asking, to the folder configured. If that isn't set yet, asks once.</summary>
    private bool Save(bool copy)
    {
        string? folder = _settings.SnipSaveFolder;
        // With no folder configured, the save falls back to the dialog, which then asks for a
        // place each time.
        if (string.IsNullOrEmpty(folder)) return SaveAs(copy);
        CommitTextEdit();
        // The file name comes from the one mask used everywhere; without a window name it falls back
        // to the generic screenshot name.
        string path;
        try
        {
            path = FileNameTemplate.Resolve(folder, _settings.SnipFileNameTemplate,
                _windowName ?? Strings.Snip_Name, DefaultName, ".png");
        }
        catch (Exception ex)
        {
            ShowMessage(string.Format(Strings.Editor_SaveFolderUnusable, folder, ex.Message),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // If the configured folder or name mask cannot be used, the user still gets a way to
            // save through the dialog.
            return SaveAs(copy);
        }
        return WriteTo(path, copy);
    }

    private bool SaveAs() => SaveAs(CopiesOnSave);

    private bool SaveAs(bool copy)
    {
        CommitTextEdit();
        string initialFolder;
        // A remembered folder that has since been removed falls back to Pictures.
        if (_settings.LastSaveFolder is { } folder && Directory.Exists(folder))
            initialFolder = folder;
        else
            initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var dialog = new SaveFileDialog
        {
            Title = Strings.Editor_SaveDialogTitle,
            Filter = Strings.Editor_SaveDialogFilter,
            FileName = FileNameTemplate.SuggestedName(_settings.SnipFileNameTemplate,  _windowName ?? Strings.Snip_Name, DefaultName),
            DefaultExt = ".png",
            InitialDirectory = initialFolder,
            AddExtension = true,
        };
        Window? owner = Window.GetWindow(this);
        if ((owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) != true) return false;
        // The last folder is remembered only after a write succeeds.
        if (!WriteTo(dialog.FileName, copy)) return false;
        _settings.LastSaveFolder = Path.GetDirectoryName(dialog.FileName);
        return true;
    }

    private bool WriteTo(string path, bool copy)
    {
        try
        {
            // The capture folder watch must not pick this file up as another snip.
            App.Instance.Capture.IgnorePath(path);
            BitmapSource image = DocumentRenderer.Export(_doc);
            ImageExporter.Save(image, path);
            // The history entry gets the path and no link; the upload path is the reverse.
            HistoryStore.Add(HistoryKind.Snip, path, null, image);
            // The file now holds exactly these annotations, so closing needn't ask about them again.
            SetDirty(false);
            _exported = true;
            string name = Path.GetFileName(path);
            if (copy)
            {
                // The file is saved even if the clipboard is busy; only the hint text differs.
                ShowTemporaryHint(ClipboardWriter.SetImage(image, path)
                    ? string.Format(Strings.Editor_SavedCopied, name)
                    : string.Format(Strings.Editor_SavedCopyFailed, name));
            }
            else
            {
                ShowTemporaryHint(string.Format(Strings.Editor_Saved, name));
            }
            return true;
        }
        catch (Exception ex)
        {
            ShowMessage(string.Format(Strings.Common_SaveFailed, ex.Message), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => CopyToClipboard();
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Shift+click saves under a new name.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { SaveAs(); return; }
        Save();
    }

    /// <summary>The small arrow on the save button steps aside from the click, opening a menu on demand.</summary>
    private void SaveMenu_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled before anything else so that a press on the arrow never also saves
        // through the outer button.
        e.Handled = true; // Keeps the outer button from clicking
        if (!SaveButton.IsEnabled) return;
        bool copies = CopiesOnSave;
        // "..." marks an item that will open a dialog.
        string mark = string.IsNullOrEmpty(_settings.SnipSaveFolder) ? "..." : string.Empty;
        var menu = new ContextMenu { PlacementTarget = SaveButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The menu offers the opposite of the main button, so both actions can always be reached.
        menu.Items.Add(copies
            ? MenuItem(Strings.Common_Save + mark, "\uE74E", "", () => Save(false))
            : MenuItem(Strings.Settings_SaveAndCopy + mark, "\uE74E", "", () => Save(true)));
        menu.Items.Add(MenuItem(Strings.Common_SaveAs, "\uE792", "Ctrl+Shift+S", () => SaveAs()));
        menu.IsOpen = true;
    }

    /// <summary>The folders the captures land in — the snips', and the screencasts'.</summary>
    private void Folders_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = FoldersButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(MenuItem(Strings.Menu_OpenScreenshotFolder, "\uE91B", "", () => HistoryActions.OpenFolder(App.Instance.SnipFolder)));
        menu.Items.Add(MenuItem(Strings.Menu_OpenScreencastFolder, "\uE714", "", () => HistoryActions.OpenFolder(App.Instance.VideoFolder)));
        menu.IsOpen = true;
    }
    private void Print_Click(object sender, RoutedEventArgs e) => Print();

    /// <summary>Scaled to fit the paper (never enlarged — that would only add blur) and centred.</summary>
    private void Print()
    {
        CommitTextEdit();
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        try
        {
            BitmapSource image = DocumentRenderer.Export(_doc);
            double printW = dialog.PrintableAreaWidth, printH = dialog.PrintableAreaHeight;
            // The scale is capped at 1, so a small image prints at its own size. For example, 2000
            // px across on an 800-unit printable width gives a scale of 0.4.
            double scale = Math.Min(1, Math.Min(printW / image.Width, printH / image.Height));
            double w = image.Width * scale, h = image.Height * scale;
            var visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext ctx = visual.RenderOpen())
                ctx.DrawImage(image, new Rect((printW - w) / 2, (printH - h) / 2, w, h));
            dialog.PrintVisual(visual, Strings.Editor_PrintJobName);
            ShowTemporaryHint(Strings.Editor_Printed);
        }
        catch (Exception ex)
        {
            ShowMessage(string.Format(Strings.Editor_PrintFailed, ex.Message), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private void Undo_Click(object sender, RoutedEventArgs e) => Undo();
    private void Redo_Click(object sender, RoutedEventArgs e) => Redo();
    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    private void Settings_Click(object sender, RoutedEventArgs e) => App.Instance.ShowSettings();

    /// <summary>
    /// An update announced later has to show on the button itself.
    /// </summary>
    private void OnUpdateAvailabilityChanged(object? sender, EventArgs e) => ShowUpdateBadge();

    private void ShowUpdateBadge()
    {
        bool available = App.Instance.Updates.IsUpdateAvailable;
        SettingsBadge.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        // The dot alone doesn't say what it means, so the tooltip carries it.
        SettingsButton.ToolTip = available ? Strings.Editor_SettingsUpdateTip : Strings.Common_Settings;
    }

    private void NewSnip_Click(object sender, RoutedEventArgs e) => StartNewSnip();
    private void Clear_Click(object sender, RoutedEventArgs e) => DiscardAndStartBlank();

    private void DiscardAndStartBlank()
    {
        EditorShellWindow? shell = OwnerShell;
        // Nothing is discarded without a host shell or without the user confirming.
        if (shell is null || !ConfirmDiscard(Strings.Editor_ConfirmClear)) return;
        // This keeps the image already on the clipboard from being offered again as a new capture
        // in the blank tab.
        App.Instance.IgnoreCurrentClipboard();
        shell.ReplaceTab(this, App.Instance.CreateBlankEditor());
    }

    /// <summary>
    /// Minimises the editor's window and starts recording the screen.
    /// </summary>
    private void Screencast_Click(object sender, RoutedEventArgs e)
    {
        // Don't record with a drag still in progress, and don't lose what's been drawn.
        CommitTextEdit();
        CancelDrag();
        OwnerShell?.Minimize();
        // The shell's fade-out, then a moment longer before the screen is recorded, so that the
        // editor can no longer appear in the recording.
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        settle.Tick += (_, _) =>
        {
            // The timer fires once; stopping it in the first tick keeps the recording from
            // starting again every 300 ms.
            settle.Stop();
            App.Instance.StartRecording();
        };
        settle.Start();
    }

    /// <summary>
    /// Minimises the editor's window and starts a new capture, which restores it afterwards.
    /// </summary>
    private void StartNewSnip()
    {
        CommitTextEdit();
        CancelDrag(); // Doesn't cancel what's been confirmed — that's what this keeps.
        // The Minimize result is passed on so the capture can restore the window afterwards.
        // Without a shell, null is passed.
        App.Instance.StartNewSnip(OwnerShell?.Minimize());
    }

    /// <summary>Opens the clipboard image in a new tab.</summary>
    private void PasteImage()
    {
        // force makes the read run even for clipboard content that would normally be ignored.
        BitmapSource? image = ClipboardImageReader.TryRead(force: true);
        if (image is null)
        {
            ShowTemporaryHint(Strings.Editor_NoClipboardImage);
            return;
        }
        OpenInNewTab(image);
    }

    // Dragging a file or an image onto the surface opens it — the same thing Ctrl+V does with the
    // clipboard. Previewed, because the drag is claimed over the whole surface and not just its edges.
    private void View_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Data that cannot be dropped is left alone, so other handlers and the default drag
        // behaviour still get it.
        if (!ClipboardImageReader.CanDrop(e.Data)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private void View_PreviewDrop(object sender, DragEventArgs e)
    {
        if (!ClipboardImageReader.CanDrop(e.Data)) return;
        // The drop is claimed before it is read, so an unreadable item only shows a hint and goes
        // no further.
        e.Handled = true;
        BitmapSource? image = ClipboardImageReader.FromDrop(e.Data);
        if (image is null) { ShowTemporaryHint(Strings.Editor_DropFailed); return; }
        // Deferred: creating and activating a window in the middle of the drop confuses the drag session.
        Dispatcher.BeginInvoke(() => OpenInNewTab(image));
    }

    private void OpenImageFile()
    {
        // Finish any text edit and drag before the dialog takes the focus.
        CommitTextEdit();
        CancelDrag();
        string? path = App.Instance.PickImageFile(Window.GetWindow(this));
        if (path is null) return;
        BitmapSource source;
        try
        {
            source = PixelUtil.LoadFile(path);
        }
        catch (Exception ex)
        {
            ShowMessage(string.Format(Strings.Common_CannotOpenFile, Path.GetFileName(path), ex.Message),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        OpenInNewTab(source);
    }
}
