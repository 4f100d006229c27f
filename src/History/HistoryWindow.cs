/*
 * Shows the history as a list and as an image grid that share one list of HistoryRow wrappers, so
 * both views show the same rows under the same filter. Reload rebuilds the rows from HistoryStore
 * on every Changed event and reapplies the search. The context menu is rebuilt from HistoryActions
 * each time it opens, so its enabled states match the entry at that moment. The window subscribes
 * to the store on construction and unsubscribes when closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Caldevel.Infrastructure;
using Caldevel.Resources;

namespace Caldevel.History;

public partial class HistoryWindow : Window {
    private List<HistoryRow> _rows = [];

    public HistoryWindow(bool images) {
        InitializeComponent();
        ThemeManager.Attach(this);
        Reload();
        ShowImages(images);
        HistoryStore.Changed += Reload;
        // The static event would otherwise keep this window alive and keep calling Reload after it
        // is closed.
        Closed               += (_, _) => HistoryStore.Changed -= Reload;
    }

    public void ShowImages(bool images) => (images ? GridToggle : ListToggle).IsChecked = true;

    private void Reload() {
        // A new list gets a new default view, so ApplyFilter must run afterwards to put the
        // current search back on it.
        _rows              = HistoryStore.Entries.Select(entry => new HistoryRow(entry)).ToList();
        ListItems.ItemsSource = _rows;
        GridItems.ItemsSource = _rows;
        ApplyFilter();
    }

    private void ApplyFilter() {
        string query          = SearchBox.Text.Trim();
        // Both item controls bind to _rows, so they share this default view and one Filter hides
        // rows in both.
        ICollectionView view  = CollectionViewSource.GetDefaultView(_rows);
        view.Filter           = query.Length == 0 ? null : item => ((HistoryRow)item).Matches(query);
        int shown             = view.Cast<object>().Count();
        // With 12 rows and a query matching 3, the filtered format gets 3 and 12; without a query
        // only the total is shown.
        CountText.Text        = query.Length == 0
            ? string.Format(Strings.History_Count, _rows.Count)
            : string.Format(Strings.History_CountFiltered, shown, _rows.Count);
        // Emptiness and the Clear button follow the total, not the filtered count, so a search
        // with no hits neither shows the empty text nor disables Clear.
        EmptyText.Visibility  = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.IsEnabled = _rows.Count > 0;
    }

    private void View_Checked(object sender, RoutedEventArgs e) {
        bool images  = GridToggle.IsChecked == true;
        GridItems.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
        ListItems.Visibility = images ? Visibility.Collapsed : Visibility.Visible;
        Title                = images ? Strings.History_ImageTitle : Strings.History_Title;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFilter();
    }

    private void Item_DoubleClick(object sender, MouseButtonEventArgs e) {
        if (sender is FrameworkElement { DataContext: HistoryRow row }) HistoryActions.Open(row.Entry);
    }

    private void Items_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
        // Right-clicking an unselected item selects it, like a file explorer would.
        Selector list = (Selector)sender;
        if (e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(list, source) is FrameworkElement { DataContext: HistoryRow row }) list.SelectedItem = row;
        if (list.SelectedItem is not HistoryRow selected || list.ContextMenu is not { } menu) {
            // Setting Handled cancels the menu when nothing is selected or no menu is defined.
            e.Handled = true;
            return;
        }
        // Items are rebuilt on each opening because the commands and their enabled flags depend on
        // the selected entry.
        menu.Items.Clear();
        foreach (HistoryCommand command in HistoryActions.CommandsFor(selected.Entry))
            menu.Items.Add(command is { } c ? MenuItemFor(c.Label, c.Glyph, c.Enabled, c.Run) : new Separator());
        menu.Items.Add(new Separator());
        // Remove is always enabled, even for entries whose file and link are both gone.
        menu.Items.Add(MenuItemFor(Strings.History_Remove, "\uE74D", true, () => HistoryStore.Remove(selected.Entry)));
    }

    private static MenuItem MenuItemFor(string label, string glyph, bool enabled, Action run) {
        MenuItem item = new() {
            Header = label,
            IsEnabled = enabled,
            // Segoe MDL2 glyph in the app's icon text style.
            Icon = new TextBlock { Text = glyph, Style = (Style)Application.Current.FindResource("IconText"), FontSize = 14 },
        };
        // Click, not Command: Run is a per-entry closure, not a command.
        item.Click += (_, _) => run();
        return item;
    }

    private void Clear_Click(object sender, RoutedEventArgs e) {
        // No is the default result, so pressing Enter does not clear the history.
        if (MessageBox.Show(this, Strings.History_ClearConfirm, "caldevel", MessageBoxButton.YesNo,
                            MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            HistoryStore.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // One row of the history list/grid; the view binds to these so it stays declarative.
    private sealed class HistoryRow(HistoryEntry entry) {
        public HistoryEntry Entry { get; } = entry;

        /// <summary>
        /// Uses the same test that HistoryActions.Open applies to decide whether anything can be
        /// opened.
        /// </summary>
        public bool IsAvailable { get; } = entry.FileExists || !string.IsNullOrEmpty(entry.Url);

        /// <summary>
        /// Loaded once per row; because Reload builds new rows, each reload reads the thumbnail
        /// files again.
        /// </summary>
        public ImageSource Thumbnail { get; } = LoadThumbnail(entry);
        public Visibility NoThumbnailVisibility => Thumbnail is null ? Visibility.Visible : Visibility.Collapsed;

        public string TimeText   => Entry.Time.ToString("G", CultureInfo.CurrentCulture);
        public string Folder     => string.IsNullOrEmpty(Entry.FilePath) ? null : Path.GetDirectoryName(Entry.FilePath);
        /// <summary>
        /// Blank lines are dropped, e.g. a GIF with no link gives "Screencast (GIF), 640 x 480" and
        /// its path; the size part appears only when Width is set.
        /// </summary>
        public string ToolTip    => string.Join("\n", new[] {
            Entry.KindText + (Entry.Width > 0 ? $", {Entry.Width} x {Entry.Height}" : ""),
            Entry.FilePath,
            Entry.Url,
        }.Where(line => !string.IsNullOrEmpty(line)));

        /// <summary>
        /// Name is never null, so only FilePath and Url need the null guard; the query arrives
        /// already trimmed.
        /// </summary>
        public bool Matches(string query) =>
            Entry.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (Entry.FilePath?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (Entry.Url?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

        private static ImageSource LoadThumbnail(HistoryEntry entry) {
            string path = HistoryStore.ThumbnailPath(entry);
            if (path is null || !File.Exists(path)) return null;
            try {
                // Read into a byte array first instead of BitmapImage.UriSource, which keeps
                // the .png file handle open and blocks deleting the thumbnail.
                // A thumbnail is ~240px, so buffering is free.
                byte[] bytes = File.ReadAllBytes(path);
                BitmapImage image = new();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                // needed afterwards; Freeze makes the image immutable and usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            } catch (Exception) {
                return null; // A damaged thumbnail just shows the placeholder.
            }
        }
    }
}
