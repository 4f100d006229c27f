/*
 * Hosts editor views as closable tabs in a borderless window with a custom title bar, and decides
 * what a close request does. CreateTab wires each tab's close button, middle click and dirty-state
 * updates back to CloseTab and the window title. OnClosing cancels any close unless _allowClose is
 * set or no tabs remain, then HandleCloseRequest runs later and either hides the window or calls
 * CloseAll. CloseAll closes each tab and sets _allowClose before closing for real. Ctrl shortcuts
 * for switching and closing tabs are caught in a preview handler before child controls see them.
 */
using Caldevel.Infrastructure;
using Caldevel.Resources;
using Caldevel.Settings;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Caldevel.Editor;

public partial class EditorShellWindow : Window
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Set just before a close that must go through; otherwise OnClosing cancels the close and
    /// defers to HandleCloseRequest.
    /// </summary>
    private bool _allowClose;

    public static readonly RoutedCommand ToggleMaximizeCommand = new();

    public EditorShellWindow(AppSettings settings)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _settings = settings;
        // Only the selected tab is refreshed here; other tabs are refreshed when
        // Tabs_SelectionChanged selects them.
        Activated += (_, _) => SelectedView?.RefreshFromSettings();
        DpiChanged += (_, _) => SelectedView?.OnHostDpiChanged();
        StateChanged += (_, _) => ApplyMaximizedInset();
        PreviewKeyDown += OnPreviewKeyDown;
        // The title bar is custom, so map the window commands onto it
        CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand,
            (_, _) => SystemCommands.MinimizeWindow(this)));
        // Flips between restored and maximized, so one title bar button serves both states.
        CommandBindings.Add(new CommandBinding(ToggleMaximizeCommand, (_, _) =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }));
        CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
            (_, _) => Close()));
    }

    private void AppIcon_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // A double click on the icon closes the window. A single click opens the system menu at
        // the icon's bottom-left corner. PointToScreen gives device pixels, so dividing by the DPI
        // scale turns them into device-independent units; at 150% a point at 300 px becomes 200.
        if (e.ClickCount == 2) Close(); else
        {
            var icon = (FrameworkElement)sender;
            var point = icon.PointToScreen(new Point(0, icon.ActualHeight));
            var dpi = VisualTreeHelper.GetDpi(this);
            SystemCommands.ShowSystemMenu(this,
                new Point(point.X / dpi.DpiScaleX, point.Y / dpi.DpiScaleY));
        }
    }

    /// <summary>The borderless maximized window is as large as the screen, so its controls are
    /// nudged back in by the drag frame.</summary>
    private void ApplyMaximizedInset()
    {
        // Restored or minimized windows need no inset, so the margin is cleared.
        if (WindowState != WindowState.Maximized) Tabs.Margin = default;
        else
        {
            // With a resize border of 4 on each side, the tabs get a margin of 8 on each side.
            var inset = SystemParameters.WindowResizeBorderThickness;
            Tabs.Margin = new Thickness(
                inset.Left + 4, inset.Top + 4, inset.Right + 4, inset.Bottom + 4);
        }
    }

    public int TabCount => Tabs.Items.Count;

    private System.Collections.Generic.IEnumerable<TabItem> TabItems => Tabs.Items.Cast<TabItem>();

    private EditorView? SelectedView => (Tabs.SelectedItem as TabItem)?.Content as EditorView;

    public void AddTab(EditorView view)
    {
        // An untouched blank tab is swapped for the new view instead of staying beside it.
        if (SelectedView is { IsUntouchedBlank: true } blank) { ReplaceTab(blank, view); return; }
        var tab = CreateTab(view);
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
    }

    public void ReplaceTab(EditorView old, EditorView replacement)
    {
        var slot = TabItems.FirstOrDefault(t => t.Content == old);
        // AddTab only replaces the selected view, which is always present, so this fallback cannot
        // recurse back here.
        if (slot == null) { AddTab(replacement); return; }
        old.TryClose(true, true);
        var tab = CreateTab(replacement);
        // The new tab is inserted at the old tab's index and selected before the old one is
        // removed. It keeps the same position, and removing a tab that is no longer selected does
        // not move the selection to a neighbour.
        Tabs.Items.Insert(Tabs.Items.IndexOf(slot), tab);
        Tabs.SelectedItem = tab;
        Tabs.Items.Remove(slot);
    }

    /// <summary>Minimizes the window; calling the returned action restores its previous state
    /// if the window is still visible.</summary>
    public Action Minimize()
    {
        // Restoring to Minimized would do nothing, so Normal is remembered instead.
        var previous = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
        WindowState = WindowState.Minimized;
        return () =>
        {
            // If the window was hidden in the meantime, its state is left alone.
            if (IsVisible) WindowState = previous;
        };
    }

    public bool CloseAll()
    {
        // A dirty tab can only be confirmed in front of the window itself, so if one of the tabs
        // is waiting for that answer, bring the window up behind the dialog
        if (!IsVisible && TabItems.Any(t => ((EditorView)t.Content).NeedsCloseConfirmation))
        {
            Show();
            Activate();
        }
        // A snapshot is iterated because tabs are removed inside the loop.
        foreach (var tab in TabItems.ToList())
        {
            var view = (EditorView)tab.Content;
            // Show a tab that needs confirmation before asking about it
            if (view.NeedsCloseConfirmation) Tabs.SelectedItem = tab;
            // If a view refuses to close, the loop stops and the window stays open; tabs already
            // closed stay removed.
            if (!view.TryClose(false, true)) return false;
            Tabs.Items.Remove(tab);
        }
        // Lets OnClosing pass this close through without prompting again.
        _allowClose = true;
        Close();
        return true;
    }

    private TabItem CreateTab(EditorView view)
    {
        var title = new TextBlock
        {
            Text = view.TabTitle, ToolTip = view.TabTitle,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        var close = new Button
        {
            Style = (Style)FindResource("TabCloseButton"), ToolTip = Strings.Editor_CloseTab,
            Content = new TextBlock { Text = "\uE711", Style = (Style)FindResource("IconText"), FontSize = 10 }
        };
        var header = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(title);
        var tab = new TabItem { Header = header, Content = view };
        close.Click += (_, _) => CloseTab(tab);
        tab.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) { CloseTab(tab); e.Handled = true; } };
        // The header and window title both show the dirty marker; UpdateTitle reads the selected
        // view, so a background tab changes only its header.
        view.DirtyChanged += (_, _) => { title.Text = HeaderText(view); UpdateTitle(); };
        return tab;
    }

    /// <summary>
    /// A dirty view titled "notes.txt" shows as "notes.txt *".
    /// </summary>
    private static string HeaderText(EditorView view) => view.IsDirty ? view.TabTitle + " *" : view.TabTitle;

    private void UpdateTitle()
    {
        var view = SelectedView;
        Title = view == null ? "caldevel" : HeaderText(view) + " - caldevel";
    }

    private void CloseTab(TabItem tab)
    {
        ((EditorView)tab.Content).TryClose(false, false);
        Tabs.Items.Remove(tab);
        // Closing the last tab closes the window without the close prompt.
        if (Tabs.Items.Count == 0) { _allowClose = true; Close(); }
    }

    private void SelectRelative(int step)
    {
        var count = Tabs.Items.Count;
        if (count <= 1) return;
        // The double modulo wraps negative steps; at index 0 with 3 tabs and step -1, (-1 % 3 + 3)
        // % 3 gives 2.
        Tabs.SelectedIndex = ((Tabs.SelectedIndex + step) % count + count) % count;
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tab content, so only the tab
        // control's own changes count.
        if (e.OriginalSource != Tabs) return;
        SelectedView?.RefreshFromSettings();
        UpdateTitle();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var modifiers = Keyboard.Modifiers;
        // Only Ctrl combinations without Alt are handled.
        if (!modifiers.HasFlag(ModifierKeys.Control) || modifiers.HasFlag(ModifierKeys.Alt)) return;
        var shift = modifiers.HasFlag(ModifierKeys.Shift);
        switch (e.Key)
        {
            case Key.Tab: SelectRelative(shift ? -1 : 1); break;
            case Key.PageDown when !shift: SelectRelative(1); break;
            case Key.PageUp when !shift: SelectRelative(-1); break;
            case Key.W when !shift:
                if (Tabs.SelectedItem is TabItem tab) CloseTab(tab);
                break;
            // Other keys return before Handled is set, so they reach the focused control.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_allowClose || Tabs.Items.Count == 0) return;
        // Hide and Close cannot be called while a window is closing, so the close is cancelled and
        // the decision runs after this handler returns.
        e.Cancel = true;
        Dispatcher.BeginInvoke(new Action(HandleCloseRequest));
    }

    private void HandleCloseRequest()
    {
        var behavior = _settings.EditorCloseBehavior;
        if (behavior == EditorCloseBehavior.Ask)
        {
            var dialog = new CloseEditorDialog(Tabs.Items.Count) { Owner = this };
            // If the dialog is dismissed, the window stays open with its tabs.
            if (dialog.ShowDialog() != true) return;
            behavior = dialog.Choice;
            if (dialog.Remember) { _settings.EditorCloseBehavior = behavior; SettingsStore.Save(_settings); }
        }
        // KeepTabs hides the window with its tabs intact; any other choice closes every tab and
        // then the window.
        if (behavior == EditorCloseBehavior.KeepTabs) Hide();
        else CloseAll();
    }
}
