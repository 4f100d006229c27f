/*
 * Puts the application in the notification area. It builds a context menu whose entries raise
 * events for the host to handle, and it shows state the host pushes back through setters: hotkey
 * labels, recording, an update badge, the capture delay and the theme. A left click raises the
 * same event as the bold snip entry. The folders and recent submenus are rebuilt from
 * FoldersProvider and the history store each time they open. The delay submenu keeps a slider and
 * a number box in sync and reports a new delay only when it closes. Menu images are drawn from an
 * icon font and redrawn when the theme changes the text color.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Caldevel.History;
using Caldevel.Interop;
using Caldevel.Update;

namespace Caldevel.Infrastructure;

// The tray icon with its context menu.
internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Owns the tray entry; its Icon swaps between _baseIcon and _badgeIcon, and its Text is
    /// rebuilt by UpdateToolTip.
    /// </summary>
    private readonly NotifyIcon _icon;
    private readonly Icon _baseIcon;
    /// <summary>
    /// Created the first time an update is reported with a non-null version, then reused for later
    /// reports.
    /// </summary>
    private Icon _badgeIcon;
    private bool _recording;
    /// <summary>
    /// Null means no update is pending; otherwise the version is appended to the tooltip.
    /// </summary>
    private string _updateVersion;
    private readonly ToolStripMenuItem _clipboardItem, _pauseItem, _snipItem, _windowItem, _ocrItem, _recordItem, _gifItem, _foldersItem, _recentItem, _delayItem;
    private Panel _delayPanel;
    private TrackBar _delaySlider;
    private NumericUpDown _delayNumber;
    private Label _delayUnit;
    /// <summary>
    /// _delaySeconds is what the controls show right now; _savedDelaySeconds is the last value
    /// loaded from settings or reported through CaptureDelayChanged, and it decides whether closing
    /// the submenu raises the event.
    /// </summary>
    private int _delaySeconds, _savedDelaySeconds;
    private static string RecordText => Resources.Strings.Tray_RecordMp4;

    /// <summary>
    /// Raised only when the delay submenu closes with a value different from the saved one, not on
    /// every slider tick.
    /// </summary>
    public event Action<int> CaptureDelayChanged;

    public event Action OpenFromClipboardRequested,
                        OpenRequested,
                        SnipRequested,
                        WindowSnipRequested,
                        TextRecognitionRequested,
                        RecordRequested,
                        GifRequested,
                        OpenFileRequested,
                        SettingsRequested,
                        ExitRequested;

    /// <summary>
    /// HistoryRequested carries false for the general history entry and true for the image history
    /// entry.
    /// </summary>
    public event Action<bool> PauseChanged, HistoryRequested;
    /// <summary>
    /// Called each time the folders submenu opens; a null path produces a disabled entry, and a
    /// null provider leaves the submenu empty.
    /// </summary>
    public Func<IReadOnlyList<(string label, string path)>> FoldersProvider { get; set; }

    /// <summary>
    /// Every item built through WithGlyph, paired with its font glyph, so RenderGlyphs can redraw
    /// all their images whenever the size or color changes.
    /// </summary>
    private readonly List<(ToolStripItem item, string glyph)> _glyphItems = [];

    public TrayIcon()
    {
        var menu = new ContextMenuStrip();

        ToolStripMenuItem openItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_Open, null, (_, _) => OpenRequested?.Invoke())
        {
            ToolTipText = Caldevel.Resources.Strings.Tray_OpenTip
        }, "\uE8A7");
        _clipboardItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_EditFromClipboard, null, (_, _) => OpenFromClipboardRequested?.Invoke()), "\uE77F");

        menu.Items.Add(openItem);
        menu.Items.Add(new ToolStripSeparator());

        menu.Items.Add(_clipboardItem);
        menu.Items.Add(WithGlyph(new ToolStripMenuItem(Resources.Strings.Tray_OpenImage, null, (_, _) => OpenFileRequested?.Invoke()), "\uE8E5"));
        menu.Items.Add(new ToolStripSeparator());

        // Snip is what a plain left-click on the icon does, so it's shown in bold.
        _snipItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_SnipRectangle, null, (_, _) => SnipRequested?.Invoke())
        {
            Font = new Font(SystemFonts.MenuFont ?? Control.DefaultFont, FontStyle.Bold)
        }, "\uF407");
        menu.Items.Add(_snipItem);
        _windowItem = WithGlyph(
            new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_SnipWindow, null, (_, _) => WindowSnipRequested?.Invoke()), "\uE737");

        menu.Items.Add(_windowItem);
        _ocrItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_Ocr, null, (_, _) => TextRecognitionRequested?.Invoke())
        {
            ToolTipText = Caldevel.Resources.Strings.Tray_OcrTip
        }, "\uE8D2");
        menu.Items.Add(_ocrItem);
        // A submenu hosting a slider and a number box.
        _delayItem = WithGlyph(BuildDelayItem(), "\uE916");
        menu.Items.Add(_delayItem);

        _recordItem = WithGlyph(
            new ToolStripMenuItem(RecordText, null, (_, _) => RecordRequested?.Invoke()), "\uE714");

        menu.Items.Add(_recordItem);
        _gifItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_RecordGif, null, (_, _) => GifRequested?.Invoke()), "\uF4A9");


        menu.Items.Add(_gifItem);

        menu.Items.Add(new ToolStripSeparator());
        _foldersItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Common_OpenFolder), "\uE838"); // FolderOpen
        // The placeholder gives the item a submenu, so opening it raises DropDownOpening, where
        // BuildFolders replaces the placeholder with the real entries.
        _foldersItem.DropDownItems.Add(new ToolStripMenuItem("..."));
        _foldersItem.DropDownOpening += (_, _) => BuildFolders();
        menu.Items.Add(_foldersItem);

        menu.Items.Add(WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_History, null, (_, _) => HistoryRequested?.Invoke(false)), "\uE81C"));

        menu.Items.Add(WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_ImageHistory, null, (_, _) => HistoryRequested?.Invoke(true)), "\uE91B"));

        _recentItem = WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_RecentItems), "\uE823");
        // Same placeholder trick as the folders entry; BuildRecent discards it on the first open.
        _recentItem.DropDownItems.Add(new ToolStripMenuItem("..."));
        _recentItem.DropDownOpening += (_, _) => BuildRecent();
        menu.Items.Add(_recentItem);

        menu.Items.Add(new ToolStripSeparator());

        // CheckOnClick lets the menu toggle the check itself, so CheckedChanged reports the new
        // state and IsPaused only reads it.
        _pauseItem = new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_Pause) { CheckOnClick = true };
        _pauseItem.CheckedChanged += (_, _) => PauseChanged?.Invoke(_pauseItem.Checked);
        menu.Items.Add(_pauseItem);

        menu.Items.Add(WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_Settings, null, (_, _) => SettingsRequested?.Invoke()), "\uE713")); // Settings

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(WithGlyph(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_Exit, null, (_, _) => ExitRequested?.Invoke()), "\uE7E8")); // PowerButton

        // Draws the initial glyphs in the light-theme text color; ApplyTheme redraws them when the
        // theme changes.
        RenderGlyphs(menu.ImageScalingSize, SystemColors.ControlText);
        _baseIcon = LoadIcon();
        _icon = new NotifyIcon
        {
            Icon = _baseIcon,
            Text = IdleText,
            ContextMenuStrip = menu,
            Visible = true
        };
        // Only the left button is handled here, because the right button already opens the
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                SnipRequested?.Invoke();
        };
    }

    public bool IsPaused => _pauseItem.Checked;


    /// <summary>
    /// Only sets the shortcut text shown beside each entry; the keys themselves are not registered
    /// here.
    /// </summary>
    public void SetHotkeys(string snip, string window, string record, string gif, string clipboard, string ocr)
    {
        _clipboardItem.ShortcutKeyDisplayString = clipboard;
        _ocrItem.ShortcutKeyDisplayString = ocr;
        _snipItem.ShortcutKeyDisplayString = snip;
        _windowItem.ShortcutKeyDisplayString = window;
        _recordItem.ShortcutKeyDisplayString = record;
        _gifItem.ShortcutKeyDisplayString = gif;
    }

    // Swapped for "stop recording" while one runs; restored to "record video"
    // after. The GIF entry is hidden meanwhile.
    public void SetRecordItem(string text, bool recording)
    {
        // A null text restores the record label, and the GIF entry is visible only in that case.
        // Recording is passed separately, so the tooltip state follows the flag rather than the
        // label.
        _recordItem.Text = text ?? RecordText;
        _gifItem.Visible = text == null;
        _recording = recording;
        UpdateToolTip();
    }

    // An update is signalled quietly: a badge on the icon and a line in its tooltip.
    public void SetUpdateAvailable(string version)
    {
        // Passing null clears the badge but keeps the cached badge icon for a later update report.
        _updateVersion = version;
        _badgeIcon ??= version != null ? CreateBadgeIcon(_baseIcon) : null;
        _icon.Icon = version != null ? _badgeIcon : _baseIcon;
        UpdateToolTip();
    }

    private void UpdateToolTip()
    {
        // Rebuilds the tooltip from both pieces of state, so the recording and update setters can
        // each call it without losing the other's line.
        var text = _recording ? string.Format(Caldevel.Resources.Strings.Tray_RecordingToolTip, "caldevel") : IdleText;
        if (_updateVersion != null)
            text += "\n" + string.Format(Caldevel.Resources.Strings.Tray_UpdateToolTip, _updateVersion);
        // NotifyIcon accepts at most 127 characters of tooltip text, so a long update line is cut
        // off rather than rejected.
        _icon.Text = text.Length > 127 ? text[..127] : text;
    }

    // The icon with a small white-ringed orange dot in the corner.
    private static Icon CreateBadgeIcon(Icon source)
    {
        // Worked sizes: for a 16-pixel icon, d is 8, the white disc starts at (8,8), the inset is
        // 1 and the coloured dot is 6 pixels at (9,9). For a 32-pixel icon, the inset is 2 and the
        // dot is 12 pixels at (18,18).
        using var bitmap = source.ToBitmap();
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            float d = bitmap.Width * 0.5f;
            float x = bitmap.Width - d, y = bitmap.Height - d;
            using (var white = new SolidBrush(Color.White))
                graphics.FillEllipse(white, x, y, d, d);
            float inset = Math.Max(1, bitmap.Width / 16f);
            using var dot = new SolidBrush(Color.FromArgb(0xF7, 0x63, 0x0C));
            graphics.FillEllipse(dot, x + inset, y + inset, d - 2 * inset, d - 2 * inset);
        }
        // GetHicon creates a native icon handle that the bitmap does not own, so it must be
        // destroyed in the finally block even if cloning fails.
        var hIcon = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(hIcon);
            return (Icon)icon.Clone(); // clone before the handle is destroyed
        }
        finally
        {
            NativeMethods.DestroyIcon(hIcon);
        }
    }

    // Sets the delay from the settings without raising CaptureDelayChanged.
    public void SetCaptureDelay(int seconds)
    {
        // Updating the saved value first makes the shown and saved delays equal, so the next
        // submenu close sees no change and raises nothing.
        _savedDelaySeconds = seconds;
        ShowCaptureDelay(seconds);
    }

    // A bare slider said nothing about its value or unit, so a small numeric
    // box sits beside it — both kept in sync.
    private ToolStripMenuItem BuildDelayItem()
    {
        var item = new ToolStripMenuItem();
        // Both controls use the range 0 to 60, so a value that is valid for one is valid for the
        // other when ShowCaptureDelay copies it across.
        _delaySlider = new TrackBar { Minimum = 0, Maximum = 60, TickFrequency = 5,
            LargeChange = 5, SmallChange = 1, AutoSize = false, Width = 200, Height = 32,
            Location = new Point(4, 6) };
        _delayNumber = new NumericUpDown { Minimum = 0, Maximum = 60, Width = 52,
            Location = new Point(_delaySlider.Right + 6, 10),
            TextAlign = HorizontalAlignment.Center };
        _delayUnit = new Label { Text = Resources.Strings.Tray_Seconds, AutoSize = true,
            Location = new Point(_delayNumber.Right + 4, 13) };
        _delayPanel = new Panel
        {
            Size = new Size(_delayUnit.Left + _delayUnit.PreferredWidth + 10, 44),
            BackColor = ProfessionalColors.ToolStripDropDownBackground,
        };
        // Without its own back color, the TrackBar would not match the panel it sits on.
        _delaySlider.BackColor = _delayPanel.BackColor;
        _delayPanel.Controls.AddRange([_delaySlider, _delayNumber, _delayUnit]);

        // Each control forwards its value to ShowCaptureDelay, whose equality checks stop the two
        // handlers from feeding each other forever.
        _delaySlider.ValueChanged += (_, _) => ShowCaptureDelay(_delaySlider.Value);
        _delayNumber.ValueChanged += (_, _) => ShowCaptureDelay((int)_delayNumber.Value);
        // Enter or Escape in the number box closes the menu; the value is
        // committed when the submenu closes.
        _delayNumber.KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.Enter or Keys.Escape)
            {
                // Suppressing the key stops it from reaching the box as input once the menu is
                // closing.
                e.SuppressKeyPress = true;
                _icon.ContextMenuStrip?.Close();
            }
        };
        var host = new ToolStripControlHost(_delayPanel)
        {
            AutoSize = false,
            Size = _delayPanel.Size,
            Margin = Padding.Empty,
        };
        item.DropDownItems.Add(host);
        // Reading NumericUpDown.Value here also picks up text typed into the box but not yet
        // validated, so a typed delay counts even without pressing Enter. For example, if the
        // saved delay is 3 and the user sets 10, the event fires with 10; closing again without a
        // change fires nothing.
        item.DropDownClosed += (_, _) =>
        {
            ShowCaptureDelay((int)_delayNumber.Value);
            if (_delaySeconds != _savedDelaySeconds)
            {
                _savedDelaySeconds = _delaySeconds;
                CaptureDelayChanged?.Invoke(_delaySeconds);
            }
        };
        // A placeholder label until SetCaptureDelay or a control change calls ShowCaptureDelay.
        item.Text = string.Format(Caldevel.Resources.Strings.Tray_Delay, 0);
        return item;
    }

    /// <summary>
    /// Trace for dragging the slider to 15 with the box at 0: _delaySeconds becomes 15, the slider
    /// already matches, and the box is set to 15. That raises its ValueChanged, which re-enters
    /// with 15, finds both controls equal, and only refreshes the label.
    /// </summary>
    private void ShowCaptureDelay(int seconds)
    {
        _delaySeconds = seconds;
        if (_delaySlider.Value != seconds) _delaySlider.Value = seconds;
        if ((int)_delayNumber.Value != seconds) _delayNumber.Value = seconds;
        _delayItem.Text = string.Format(Caldevel.Resources.Strings.Tray_Delay, seconds);
    }

    // Menus don't follow the window theme — they use SystemColors, which on
    // this system is white regardless — so a dark theme needs its own colors.
    public void ApplyTheme(bool dark)
    {
        // ToolStripManager.Renderer is process-wide, so every menu that uses the manager's render
        // mode changes with it, not only this one.
        ToolStripManager.Renderer = dark
            ? new DarkMenuRenderer()
            : new ToolStripProfessionalRenderer();

        var background = dark ? DarkMenuColors.Background : ProfessionalColors.ToolStripDropDownBackground;
        var text = dark ? DarkMenuColors.Text : SystemColors.ControlText;
        // The hosted panel and controls are ordinary controls, which the renderer does not paint,
        // so they get matching colors by hand.
        _delayPanel.BackColor = background;
        _delaySlider.BackColor = background;
        _delayUnit.ForeColor = text;
        _delayNumber.BackColor = dark ? DarkMenuColors.Input : SystemColors.Window;
        _delayNumber.ForeColor = dark ? DarkMenuColors.Text : SystemColors.WindowText;

        // The glyphs are drawn in the text color, so they are re-rendered
        // when it changes.
        if (_icon.ContextMenuStrip is { } menu)
            RenderGlyphs(menu.ImageScalingSize, text);
    }

    /// <summary>
    /// Returns the same item so that construction and registration fit in one expression.
    /// </summary>
    private T WithGlyph<T>(T item, string glyph) where T : ToolStripItem
    {
        _glyphItems.Add((item, glyph));
        return item;
    }

    // Sized to the menu's actual image scaling, so the set follows Windows UI
    // scaling; re-run only when the menu is styled.
    private void RenderGlyphs(Size size, Color color)
    {
        // When neither icon font is present, every glyph item loses its image instead of showing a
        // fallback face.
        using var font = CreateIconFont(size.Height);
        foreach (var (item, glyph) in _glyphItems)
        {
            // Regenerate, don't clear: the menu may still own the old image on
            // the close animation, and an owner double-disposes.
            var previous = item.Image;
            item.Image = font == null ? null : RenderGlyph(glyph, font, size, color);
            previous?.Dispose();
        }
    }

    // Win11's own font first, then the Win10 one. Null means the menu just skips
    // the images rather than substituting anything mismatched.
    private static Font CreateIconFont(float pixels)
    {
        // The first family installed wins; if neither exists, the result is null.
        foreach (var name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
        {
            var font = new Font(name, pixels, GraphicsUnit.Pixel);
            // Comparing the resolved name is how a missing family is detected, since the
            // constructor does not fail for an unknown name.
            if (font.Name == name) return font;
            font.Dispose(); // unknown family silently falls back to a sans face
        }
        return null;
    }

    /// <summary>
    /// The caller owns the returned bitmap. GenericTypographic drops the default padding around the
    /// text, so centring places the glyph in the exact middle of the image box.
    /// </summary>
    private static Bitmap RenderGlyph(string glyph, Font font, Size size, Color color)
    {
        var bitmap = new Bitmap(size.Width, size.Height);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var brush = new SolidBrush(color);
        using var format = new StringFormat(StringFormat.GenericTypographic)
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        graphics.DrawString(glyph, font, brush, new RectangleF(0, 0, size.Width, size.Height), format);
        return bitmap;
    }

    private static string IdleText
    {
        get
        {
            // Test builds show the current version in the idle tooltip so they can be told apart.
            return AppIdentity.IsTest ? $"caldevel {Update.UpdateChecker.CurrentVersion}" : "caldevel";
        }
    }

    /// <summary>
    /// Rebuilt on every open, so the entries follow whatever the provider returns at that moment.
    /// </summary>
    private void BuildFolders()
    {
        _foldersItem.DropDownItems.Clear();
        foreach (var (label, path) in FoldersProvider?.Invoke() ?? [])
        {
            // An entry with no destination is greyed out rather than missing, so the
            // set of folders stays predictable.
            var item = new ToolStripMenuItem(label) { Enabled = path != null, ToolTipText = path };
            if (path != null)
                item.Click += (_, _) => Caldevel.History.HistoryActions.OpenFolder(path);
            _foldersItem.DropDownItems.Add(item);
        }
    }

    private void BuildRecent()
    {
        // The thumbnails from the previous open are disposed before their items are dropped,
        // because Clear does not dispose images.
        foreach (ToolStripItem item in _recentItem.DropDownItems)
            item.Image?.Dispose();
        _recentItem.DropDownItems.Clear();
        var entries = HistoryStore.Recent(10).ToList();
        if (entries.Count == 0)
        {
            _recentItem.DropDownItems.Add(new ToolStripMenuItem(Caldevel.Resources.Strings.Tray_NothingSaved) { Enabled = false });
            return;
        }
        foreach (var entry in entries)
        {
            // The label uses the entry's URL when it has one and falls back to its name.
            var item = new ToolStripMenuItem($"[{entry.Time:HH:mm:ss}] {entry.Url ?? entry.Name}")
            {
                Image = LoadThumbnail(entry),
                ToolTipText = entry.FilePath,
            };
            item.Click += (_, _) =>
            {
                // The menu is closed first so it is not left open over whatever the history action
                // shows.
                _icon.ContextMenuStrip?.Close();
                Caldevel.History.HistoryActions.Open(entry);
            };
            foreach (var command in Caldevel.History.HistoryActions.CommandsFor(entry))
            {
                // A null command marks where a separator goes in the entry's own submenu.
                if (command == null)
                {
                    item.DropDownItems.Add(new ToolStripSeparator());
                    continue;
                }
                var sub = new ToolStripMenuItem(command.Label, null, (_, _) => command.Run())
                {
                    Enabled = command.Enabled,
                };
                item.DropDownItems.Add(sub);
            }
            _recentItem.DropDownItems.Add(item);
        }
    }

    private static Image LoadThumbnail(HistoryEntry entry)
    {
        var path = HistoryStore.ThumbnailPath(entry);
        // A missing thumbnail gives a menu entry with no image rather than an error.
        if (path == null || !File.Exists(path)) return null;
        try
        {
            // Reading the bytes first leaves the thumbnail file unlocked. The stream only needs to
            // live while the image is drawn onto the new bitmap.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var loaded = Image.FromStream(stream);
            // Scaled to fit and centred on a small-icon-sized bitmap.
            var small = SystemInformation.SmallIconSize;
            // Example with a 16x16 small icon and a 200x100 thumbnail: fit is min(0.08, 0.16) =
            // 0.08, giving 16x8 drawn at (0,4). The Math.Max keeps very thin images at least one
            // pixel wide or tall.
            var fit = Math.Min((double)small.Width / loaded.Width, (double)small.Height / loaded.Height);
            var bitmap = new Bitmap(small.Width, small.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                int width = Math.Max(1, (int)(loaded.Width * fit)), height = Math.Max(1, (int)(loaded.Height * fit));
                graphics.DrawImage(loaded, (small.Width - width) / 2, (small.Height - height) / 2, width, height);
            }
            return bitmap;
        }
        catch (Exception) { return null; }
    }

    public void ShowBalloon(string title, string text)
    {
        // The balloon is shown for 4000 milliseconds, though Windows may apply its own display
        // time.
        _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.Info);
    }

    // Loaded from the application's resources; falls back to the system
    // application icon when it is missing.
    private static Icon LoadIcon()
    {
        var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/TrayIcon.ico"));
        // Without the resource, the stock application icon is used, so the tray entry is never
        // empty.
        if (resource == null) return System.Drawing.SystemIcons.Application;
        using var stream = resource.Stream;
        // The small-icon size picks the matching frame from the icon file for the current display
        // scaling.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // Hiding the icon before disposing removes it from the notification area right away.
        _icon.Visible = false;
        _icon.Dispose();
        // The glyph images were created by RenderGlyphs and are owned here, not by the menu.
        foreach (var (item, _) in _glyphItems)
            item.Image?.Dispose();
        _badgeIcon?.Dispose();
        _baseIcon.Dispose();
    }

    // Dark counterpart of ProfessionalColors (ToolStripProfessionalRenderer.ColorTable),
    // overriding the menu surface, hover highlight and separators.
    private sealed class DarkMenuColors : ProfessionalColorTable
    {
        public static readonly Color Background = Color.FromArgb(0x2B, 0x2B, 0x2B);
        public static readonly Color Highlight = Color.FromArgb(0x3D, 0x3D, 0x3D);
        public static readonly Color Border = Color.FromArgb(0x45, 0x45, 0x45);
        public static readonly Color Input = Color.FromArgb(0x2D, 0x2D, 0x2D);
        public static readonly Color Text = Color.FromArgb(0xF2, 0xF2, 0xF2);

        // The menu's own surface, including the image margin.
        public override Color ToolStripDropDownBackground => Background;
        public override Color ImageMarginGradientBegin => Background;
        public override Color ImageMarginGradientMiddle => Background;
        public override Color ImageMarginGradientEnd => Background;
        public override Color MenuBorder => Border;
        public override Color MenuItemBorder => Highlight;

        // Hover/highlight
        public override Color MenuItemSelected => Highlight;
        public override Color MenuItemSelectedGradientBegin => Highlight;
        public override Color MenuItemSelectedGradientEnd => Highlight;
        public override Color MenuItemPressedGradientBegin => Highlight;
        public override Color MenuItemPressedGradientEnd => Highlight;

        // Separators
        public override Color SeparatorDark => Border;
        /// <summary>
        /// Setting the light separator line to the background leaves only the dark line visible.
        /// </summary>
        public override Color SeparatorLight => Background; // no white line on black

        // Checked item background
        public override Color CheckBackground => Highlight;
        public override Color CheckSelectedBackground => Highlight;
        public override Color CheckPressedBackground => Highlight;
    }

    // Dark menu rendering: light text and arrows, and a check mark drawn in
    // the dark palette.
    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Square edges are set so the dark menu corners match the flat fills drawn by this
        /// renderer.
        /// </summary>
        public DarkMenuRenderer() : base(new DarkMenuColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled entries, such as the greyed folders or the empty-history line, are drawn in
            // a mid grey.
            e.TextColor = e.Item.Enabled ? DarkMenuColors.Text : Color.FromArgb(0x80, 0x80, 0x80);
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = DarkMenuColors.Text;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// Base check drawing is skipped entirely, so the check box matches the dark palette.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // A flat highlight field with a light, anti-aliased check mark on it.
            var area = e.ImageRectangle;
            using var brush = new SolidBrush(DarkMenuColors.Highlight);
            e.Graphics.FillRectangle(brush, area);
            using var pen = new Pen(DarkMenuColors.Text, 1.6f);
            // The Graphics object is shared with the rest of the menu painting, so its smoothing
            // mode is restored afterwards.
            var smoothing = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The points are fractions of the image box; for a 16x16 box at the origin they are
            // (3.5,8.3), (6.7,11.5) and (12.5,4.8), a short stroke down then a long one up.
            e.Graphics.DrawLines(pen,
            [
                new PointF(area.Left + area.Width * 0.22f, area.Top + area.Height * 0.52f),
                new PointF(area.Left + area.Width * 0.42f, area.Top + area.Height * 0.72f),
                new PointF(area.Left + area.Width * 0.78f, area.Top + area.Height * 0.30f),
            ]);
            e.Graphics.SmoothingMode = smoothing;
        }
    }
}
