/*
 * Hosts one editing session: an `EditorDocument` built from the given bitmap is drawn by
 * `Surface`, and color pickers, gradient dial and emoji picker are wired to style and background
 * changes. Toolbar items are indexed once by id, then redistributed among `ToolbarItems`,
 * `ActionItems` and `CaptureItems` whenever the layout is applied, merging the saved order with
 * defaults built at start. The capture bar is docked or floating. A floating bar's position is
 * stored in settings as fractions 0..1 of the free space in `FloatLayer`, so dragging and resizing
 * both reposition it from those settings. The constructor builds the toolbar and only then clears
 * `_suppressStyleEvents`, just before restoring the last tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Editor.Annotations;
using Caldevel.Settings;
using Microsoft.Win32;
using AppResources = Caldevel.Resources.Strings;

namespace Caldevel.Editor;

public partial class EditorView : UserControl
{
    private const double SnapDistance = 6.0;
    /// <summary>
    /// Gap kept on each side between the floating bar and the edges of `FloatLayer`; it is
    /// subtracted twice when measuring free space.
    /// </summary>
    private const double FloatMargin = 8.0;
    /// <summary>
    /// Distance in which a dragged floating bar snaps its vertical position to exactly 0 or 1.
    /// </summary>
    private const double FloatSnap = 16.0;

    private readonly EditorDocument _doc;
    private readonly UndoStack _undo = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// Acts as a one-shot: the tick handler stops the timer before calling `UpdateHint`, so each
    /// start yields a single refresh three seconds later.
    /// </summary>
    private readonly DispatcherTimer _hintResetTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Default order for the single toolbar: every initial item except split-only ids.
    /// </summary>
    private readonly List<string> _defaultToolbarOrder = [];
    /// <summary>
    /// Default split order: the `DefaultSplitOrder` ids that exist, then the remaining default
    /// toolbar ids.
    /// </summary>
    private readonly List<string> _defaultSplitOrder = [];
    /// <summary>
    /// Lasting id-to-element index of every item; the panels are cleared and refilled from it,
    /// since items move between panels.
    /// </summary>
    private readonly Dictionary<string, UIElement> _toolbarItems = [];
    private CanvasBackground? _backgroundBeforePreview;
    private bool _recognizing;
    private ToolKind _tool;
    private Annotation? _selected;
    private DragMode _drag;
    private System.Windows.Point _dragStart;
    private System.Windows.Point _lastPoint;
    private Annotation? _active;
    private bool _dragChanged;
    private bool _createdOnDown;
    private DocumentState? _pending;
    private List<System.Windows.Point>? _strokePoints;
    private Rect _moveStartBounds;
    private int _handleIndex = -1;
    private readonly List<double> _guidesX = [];
    private readonly List<double> _guidesY = [];
    private List<double>? _guideDrag;
    private int _guideIndex = -1;
    private TextBox? _textEditor;
    private TextAnnotation? _editingText;
    private string _textOriginal = string.Empty;
    private DocumentState? _textPending;
    private bool _textIsNew;
    private Annotation? _lastStyleTarget;
    private string? _lastStyleProp;
    private DateTime _lastStyleTime;
    /// <summary>
    /// Starts true; the constructor clears it only after the combos and toolbar are set up, just
    /// before the first `SelectTool`.
    /// </summary>
    private bool _suppressStyleEvents = true;
    private bool _dirty;
    private bool _exported;
    private bool _toolbarsHidden;
    private double _zoom = 1;
    /// <summary>
    /// While true, `Loaded` and every `SizeChanged` refit the zoom; otherwise `Loaded` reapplies
    /// `_zoom`.
    /// </summary>
    private bool _fitMode = true;
    private readonly bool _isBlank;
    private readonly string? _windowName;
    /// <summary>
    /// Cursor offset inside `CaptureFloat` during a drag; null means no drag is under way.
    /// </summary>
    private System.Windows.Point? _floatDragOffset;

    public event EventHandler? DirtyChanged;

    public EditorView(BitmapSource image, AppSettings settings, bool isBlank = false, string? windowName = null)
    {
        InitializeComponent();
        _settings = settings;
        _isBlank = isBlank;
        _windowName = windowName;
        // An explicit window name wins; otherwise a blank canvas gets its fixed caption and a snip
        // gets a title formatted with the current time.
        TabTitle = windowName ?? (isBlank
            ? AppResources.Editor_BlankCanvas
            : string.Format(AppResources.Editor_SnipTabTitle, DateTime.Now));
        _doc = new EditorDocument(image, isBlank);
        Surface.Document = _doc;
        // The surface holds these same list instances, so guide changes made here are what it
        // draws.
        Surface.GuidesX = _guidesX;
        Surface.GuidesY = _guidesY;
        Scroller.ScrollChanged += (_, _) => UpdateRulers();

        ThicknessCombo.ItemsSource = ThicknessValues;
        FontSizeCombo.ItemsSource = FontSizeValues;
        SizeCombo.ItemsSource = SizeValues;
        CornerCombo.ItemsSource = CornerValues;
        DashCombo.ItemsSource = DashValues;
        NumberingCombo.ItemsSource = NumberingValues;
        CursorKindCombo.ItemsSource = CursorKindValues;
        BlurModeCombo.ItemsSource = BlurModeValues;
        TextShapeCombo.ItemsSource = TextShapeValues;
        CloudBubblesCombo.ItemsSource = CloudBubblesValues;
        ShapeKindCombo.ItemsSource = ShapeKindValues;
        BackgroundKindCombo.ItemsSource = BackgroundKindValues;
        UpdateShapeToolIcon();

        // Each color picker goes through `ChangeStyle` with a key naming the style property, while
        // background pickers rebuild the background record with `with`.
        StrokePicker.ColorChanged += c => ChangeStyle("stroke", s => s.Stroke = c);
        FillPicker.ColorChanged += c => ChangeStyle("fill", s => s.Fill = c);
        ForegroundPicker.ColorChanged += c => ChangeStyle("foreground", s => s.Foreground = c);
        BackgroundColorPicker.ColorChanged += c => ChangeBackground(b => b with { Color = c });
        BackgroundColor2Picker.ColorChanged += c => ChangeBackground(b => b with { Color2 = c });
        // Turning the dial only previews; the committed angle forces a linear gradient, and the
        // radial toggle switches direction without changing the angle.
        GradientDial.AngleChanging += PreviewGradientAngle;
        GradientDial.AngleCommitted += angle =>
            CommitGradient(b => b with { Direction = GradientDirection.Linear, Angle = angle });
        GradientDial.RadialChanged += radial =>
            CommitGradient(b => b with { Direction = radial ? GradientDirection.Radial : GradientDirection.Linear });
        EmojiPicker.Recent = settings.RecentEmoji;
        EmojiPicker.EmojiPicked += emoji => ChangeStyle("emoji", s => s.Emoji = emoji);
        EmojiPicker.SkinToneChanged += tone => ChangeStyle("skintone", s => s.SkinTone = tone);

        _undo.Changed += UpdateCommandStates;
        _hintResetTimer.Tick += (_, _) =>
        {
            _hintResetTimer.Stop();
            UpdateHint();
        };
        Loaded += (_, _) =>
        {
            if (_fitMode)
                ZoomToFit();
            else
                ApplyZoom();
            // Focus goes to the surface once loaded, after the zoom is settled.
            Surface.Focus();
        };
        SizeChanged += (_, _) =>
        {
            if (_fitMode)
                ZoomToFit();
        };
        PreviewKeyDown += OnPreviewKeyDown;
        App.Instance.Updates.AvailabilityChanged += OnUpdateAvailabilityChanged;
        ShowUpdateBadge();

        InitializeToolbar();
        ApplyRulers();
        ApplySaveButton();
        _suppressStyleEvents = false;
        // Crop is never restored as the starting tool; it falls back to Rectangle.
        SelectTool(settings.LastTool == ToolKind.Crop ? ToolKind.Rectangle : settings.LastTool);
        UpdateCommandStates();
        UpdateInfo();
        if (isBlank)
            HintText.Text = AppResources.Editor_BlankHint;
    }

    public string TabTitle { get; }

    public bool IsDirty => _dirty;

    /// <summary>
    /// Closing asks only when there are unsaved changes and at least one annotation; a dirty but
    /// empty document closes silently.
    /// </summary>
    public bool NeedsCloseConfirmation => _dirty && _doc.Items.Count > 0;

    /// <summary>
    /// True only for a blank canvas with no changes, no items and nothing to undo.
    /// </summary>
    public bool IsUntouchedBlank => _isBlank && !_dirty && _doc.Items.Count == 0 && !_undo.CanUndo;

    private EditorShellWindow? OwnerShell => Window.GetWindow(this) as EditorShellWindow;

    private void SetDirty(bool dirty)
    {
        // `DirtyChanged` fires only on a real change, so repeated calls with the same value are
        // silent.
        if (_dirty == dirty)
            return;
        _dirty = dirty;
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    private MessageBoxResult ShowMessage(string text, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // The box is owned by the hosting window when the view is attached to one, otherwise it is
        // shown without an owner.
        Window? owner = Window.GetWindow(this);
        return owner is null
            ? MessageBox.Show(text, "caldevel", buttons, icon)
            : MessageBox.Show(owner, text, "caldevel", buttons, icon);
    }

    private void InitializeToolbar()
    {
        foreach (UIElement item in ToolbarItems.Items)
        {
            // Every item is indexed by id, including split-only ones, which are left out of the
            // single-toolbar default order.
            _toolbarItems[ItemId(item)] = item;
            if (!SplitOnlyIds.Contains(ItemId(item)))
                _defaultToolbarOrder.Add(ItemId(item));
        }

        // Example: with `DefaultSplitOrder` [a, x, b] and items a, b, c, the split order becomes
        // a, b, then c; `Except` also drops duplicates.
        _defaultSplitOrder.AddRange(DefaultSplitOrder.Where(_toolbarItems.ContainsKey));
        _defaultSplitOrder.AddRange(_defaultToolbarOrder.Except(_defaultSplitOrder));

        ApplyToolbarLayout();
        // Visibility is taken from the hidden-id set after the layout has placed the items.
        foreach (UIElement item in _toolbarItems.Values)
            item.Visibility = _settings.ToolbarHidden.Contains(ItemId(item))
                ? Visibility.Collapsed
                : Visibility.Visible;

        ApplyUploadButton();
        ApplyToolbarLock();
    }

    private static string ItemId(UIElement item) => ToolbarPanel.GetItemId(item) ?? string.Empty;

    private bool IsSplitLayout => _settings.EditorLayout is EditorLayout.Split or EditorLayout.ThreeSplit;

    private bool IsThreeSplit => _settings.EditorLayout == EditorLayout.ThreeSplit;

    private IEnumerable<UIElement> AllToolbarItems =>
        ToolbarItems.Items.Cast<UIElement>().Concat(ActionItems.Items.Cast<UIElement>()).Concat(CaptureItems.Items.Cast<UIElement>());

    private void ApplyToolbarLayout()
    {
        bool split = IsSplitLayout;
        bool three = IsThreeSplit;
        List<string> order = split
            ? MergeToolbarOrder(_settings.SplitToolbarOrder, _defaultSplitOrder)
            : MergeToolbarOrder(_settings.ToolbarOrder, _defaultToolbarOrder);

        // All three panels are emptied first, because an element can have only one parent before
        // it is added to another panel.
        ToolbarItems.Children.Clear();
        ActionItems.Children.Clear();
        CaptureItems.Children.Clear();
        // Single layouts skip split-only ids; three-split sends capture ids to `CaptureItems`,
        // split sends bottom ids to `ActionItems`, and everything else goes to the main toolbar.
        foreach (string id in order.Where(id => split || !SplitOnlyIds.Contains(id)))
            (three && CaptureBarIds.Contains(id) ? CaptureItems
                : split && SplitBottomIds.Contains(id) ? ActionItems : ToolbarItems).Children.Add(_toolbarItems[id]);

        // The action bar shows only in a split layout while toolbars are not hidden.
        ActionBar.Visibility = split && !_toolbarsHidden ? Visibility.Visible : Visibility.Collapsed;
        ApplyCaptureBarPosition();
        ApplyToolbarPosition();
    }

    /// <summary>The capture bar is either floating (absolutely placed in the editor) or docked onto a toolbar panel.</summary>
    private void ApplyCaptureBarPosition()
    {
        bool floating = _settings.CaptureBarFloating;
        // The capture bar appears only in the three-split layout with toolbars shown; `floating`
        // just picks which of the two hosts is visible.
        bool docked = IsThreeSplit && !_toolbarsHidden;
        CaptureBar.Visibility = docked && !floating ? Visibility.Visible : Visibility.Collapsed;
        CaptureFloat.Visibility = docked && floating ? Visibility.Visible : Visibility.Collapsed;

        Decorator slot = floating ? CaptureFloatHost : CaptureBar;
        // `CaptureItems` is moved between the docked and floating decorators only when needed,
        // detaching it from its current parent first.
        if (!ReferenceEquals(slot.Child, CaptureItems))
        {
            ((Decorator)CaptureItems.Parent).Child = null;
            slot.Child = CaptureItems;
        }

        Dock dock = _settings.CaptureBarPosition;
        // A floating bar starts vertical here; `ApplyFloatOrientation` then switches it to
        // horizontal when it sits on the top or bottom edge.
        bool vertical = floating || dock is Dock.Left or Dock.Right;
        DockPanel.SetDock(CaptureBar, dock);
        CaptureItems.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        CaptureItems.HorizontalAlignment = vertical ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Center;
        CaptureItems.VerticalAlignment = vertical ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Stretch;
        CaptureBar.Padding = vertical ? new Thickness(6, 8, 6, 8) : new Thickness(8, 6, 8, 6);
        // The border is drawn on the side facing the content; the `Bottom` dock falls to the
        // default arm.
        CaptureBar.BorderThickness = dock switch
        {
            Dock.Left => new Thickness(0, 0, 1, 0),
            Dock.Top => new Thickness(0, 0, 0, 1),
            Dock.Right => new Thickness(1, 0, 0, 0),
            _ => new Thickness(0, 1, 0, 0)
        };

        if (floating)
            ApplyFloatOrientation();
        CaptureFloatGrip.Visibility = _settings.CaptureBarFloatLocked ? Visibility.Collapsed : Visibility.Visible;
        UpdateActionLabels(CaptureBar, CaptureItems);
        PlaceCaptureFloat();
    }

    /// <summary>Horizontal (ribbon) vs vertical (tall) floating bar, from its top-left corner position — the same two
    /// zones that snap it against the top and bottom edges.</summary>
    private bool IsFloatHorizontal =>
        _settings.CaptureBarFloatY is <= 0 or >= 1;

    /// <summary>Switches the floating bar's grip/handle axis and item stacking to match its orientation.</summary>
    private void ApplyFloatOrientation()
    {
        bool horizontal = IsFloatHorizontal;
        Orientation o = horizontal ? Orientation.Horizontal : Orientation.Vertical;
        // Returns early when both panels already match, so stacking, alignments, grip glyph and
        // paddings are reset only on a real change.
        if (CaptureFloatPanel.Orientation == o && CaptureItems.Orientation == o)
            return;
        CaptureFloatPanel.Orientation = o;
        CaptureItems.Orientation = o;
        CaptureItems.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        CaptureItems.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        CaptureFloatGrip.Text = horizontal ? "\uE784" : "\uE76F";
        CaptureFloatGrip.Padding = horizontal ? new Thickness(2, 0, 2, 0) : new Thickness(0, 2, 0, 2);
        CaptureFloat.Padding = horizontal ? new Thickness(2, 4, 4, 4) : new Thickness(4, 2, 4, 4);
    }

    private void PlaceCaptureFloat()
    {
        // Free space is the layer size minus the bar size minus both margins, floored at zero.
        // Example: layer 800 wide, bar 200 gives 800 − 200 − 16 = 584, and X = 0.5 puts the left
        // edge at 8 + 292 = 300.
        double extraW = Math.Max(0, FloatLayer.ActualWidth - CaptureFloat.ActualWidth - FloatMargin * 2);
        double extraH = Math.Max(0, FloatLayer.ActualHeight - CaptureFloat.ActualHeight - FloatMargin * 2);
        Canvas.SetLeft(CaptureFloat, FloatMargin + Math.Clamp(_settings.CaptureBarFloatX, 0, 1) * extraW);
        Canvas.SetTop(CaptureFloat, FloatMargin + Math.Clamp(_settings.CaptureBarFloatY, 0, 1) * extraH);
    }

    private void FloatLayer_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceCaptureFloat();

    private void CaptureFloat_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_settings.CaptureBarFloatLocked)
            return;
        // The grab point inside the bar is kept so the bar doesn't jump, and capture keeps moves
        // arriving when the cursor leaves the bar.
        _floatDragOffset = e.GetPosition(CaptureFloat);
        CaptureFloat.CaptureMouse();
        e.Handled = true;
    }

    private void CaptureFloat_MouseMove(object sender, MouseEventArgs e)
    {
        if (_floatDragOffset is not { } offset)
            return;
        System.Windows.Point p = e.GetPosition(FloatLayer);
        double extraW = Math.Max(0, FloatLayer.ActualWidth - CaptureFloat.ActualWidth - FloatMargin * 2);
        double extraH = Math.Max(0, FloatLayer.ActualHeight - CaptureFloat.ActualHeight - FloatMargin * 2);
        // An axis is updated only when it has free space, which avoids dividing by zero when the
        // bar fills the layer.
        if (extraW > 0)
            _settings.CaptureBarFloatX = Math.Clamp((p.X - offset.X - FloatMargin) / extraW, 0, 1);
        if (extraH > 0)
        {
            double top = p.Y - offset.Y - FloatMargin;
            // Near the top and bottom edges it snaps flush against them, rotating into the ribbon/tall shape there.
            _settings.CaptureBarFloatY = top <= FloatSnap ? 0
                : top >= extraH - FloatSnap ? 1
                : Math.Clamp(top / extraH, 0, 1);
        }
        // Orientation only matters on the edges — keep the grabbed spot near the cursor when crossing between zones.
        bool wasHorizontal = CaptureFloatPanel.Orientation == Orientation.Horizontal;
        ApplyFloatOrientation();
        if (wasHorizontal != IsFloatHorizontal)
            _floatDragOffset = new System.Windows.Point(10, 10);
        PlaceCaptureFloat();
    }

    /// <summary>Locks or unlocks dragging of the floating capture bar, applied live.</summary>
    private void SetCaptureFloatLocked(bool locked)
    {
        _settings.CaptureBarFloatLocked = locked;
        ApplyCaptureBarPosition();
    }

    private void CaptureFloat_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        CaptureFloat.ReleaseMouseCapture();

    private void CaptureFloat_LostMouseCapture(object sender, MouseEventArgs e) => _floatDragOffset = null;

    /// <summary>Chooses where the capture bar goes: floating shortcut buttons, or docked onto a toolbar panel.</summary>
    private void SetCaptureBarPosition(Dock? dock)
    {
        // Null means floating and keeps the previously stored dock; a dock turns floating off and
        // stores that side.
        _settings.CaptureBarFloating = dock is null;
        if (dock is { } d)
            _settings.CaptureBarPosition = d;
        ApplyCaptureBarPosition();
    }

    private List<string> MergeToolbarOrder(IReadOnlyList<string> saved, IReadOnlyList<string> defaults)
    {
        // Saved ids are kept only if they are known, without repeats. Each missing default is then
        // inserted just after its predecessor in the defaults. Example: saved [c, a] with defaults
        // [a, b, c] gives [c, a, b].
        List<string> order = saved.Where(_toolbarItems.ContainsKey).Distinct().ToList();
        for (int i = 0; i < defaults.Count; i++)
        {
            string id = defaults[i];
            if (!order.Contains(id))
                order.Insert(i == 0 ? 0 : order.IndexOf(defaults[i - 1]) + 1, id);
        }
        return order;
    }

    private void ApplyToolbarPosition()
    {
        // Split layouts always put the main toolbar on top, ignoring the stored position.
        Dock dock = IsSplitLayout ? Dock.Top : _settings.ToolbarPosition;
        bool vertical = dock is Dock.Left or Dock.Right;

        DockPanel.SetDock(Toolbar, dock);
        ToolbarItems.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        Toolbar.Padding = vertical ? new Thickness(6, 8, 6, 8) : new Thickness(8, 6, 8, 6);
        Toolbar.BorderThickness = dock switch
        {
            Dock.Bottom => new Thickness(0, 1, 0, 0),
            Dock.Left => new Thickness(0, 0, 1, 0),
            Dock.Right => new Thickness(1, 0, 0, 0),
            _ => new Thickness(0, 0, 0, 1)
        };
        UpdateToolbarLayout();
    }

    private void ApplyToolbarLock()
    {
        bool locked = _settings.ToolbarLocked;
        // All panels share the lock state, and the brush is bound as a resource reference so it
        // follows later resource changes.
        string resource = locked ? "ToolbarBrush" : "UnlockedToolbarBrush";
        ToolbarItems.IsLocked = locked;
        ActionItems.IsLocked = locked;
        CaptureItems.IsLocked = locked;
        Toolbar.SetResourceReference(Border.BackgroundProperty, resource);
        ActionBar.SetResourceReference(Border.BackgroundProperty, resource);
        CaptureBar.SetResourceReference(Border.BackgroundProperty, resource);
        CaptureFloat.SetResourceReference(Border.BackgroundProperty, resource);
        UpdateHint();
    }
}
