using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Caldevel.Editor.Emoji;
using Caldevel.Resources;

namespace Caldevel.Ui;

/// <summary>
/// The emoji tool's picker: a button showing the current emoji that opens a panel with the recent
/// emoji, the categories as tabs, a search and the skin tones.
/// </summary>
public partial class EmojiPickerControl : UserControl
{
    private const int MaxRecent = 16;

    // Twemoji's own skin colours, with its yellow for the default tone.
    private static readonly (SkinTone Tone, Color Color, string Name)[] Tones =
    [
        (SkinTone.Default, Color.FromRgb(0xFF, 0xCC, 0x4D), Strings.SkinTone_Default),
        (SkinTone.Light, Color.FromRgb(0xF7, 0xDE, 0xCE), Strings.SkinTone_Light),
        (SkinTone.MediumLight, Color.FromRgb(0xF3, 0xD2, 0xA2), Strings.SkinTone_MediumLight),
        (SkinTone.Medium, Color.FromRgb(0xD5, 0xAB, 0x88), Strings.SkinTone_Medium),
        (SkinTone.MediumDark, Color.FromRgb(0xAF, 0x7E, 0x57), Strings.SkinTone_MediumDark),
        (SkinTone.Dark, Color.FromRgb(0x7C, 0x53, 0x3E), Strings.SkinTone_Dark),
    ];

    private string _emoji = "1f44d";
    private SkinTone _skinTone;
    private EmojiCategory _category = EmojiCatalog.Categories[0];
    private bool _built;

    /// <summary>Raised with the chosen emoji's unified code.</summary>
    public event Action<string>? EmojiPicked;

    /// <summary>Raised when the user picks a skin tone.</summary>
    public event Action<SkinTone>? SkinToneChanged;

    public EmojiPickerControl()
    {
        InitializeComponent();
        IsVisibleChanged += (_, _) => ShowCurrent();
    }

    /// <summary>Whether the panel is open; the editor's shortcuts stay off meanwhile.</summary>
    public bool IsOpen => PopupPanel.IsOpen;

    /// <summary>The current emoji's unified code (such as "1f44d"), not its text.</summary>
    public string Emoji
    {
        get => _emoji;
        set { _emoji = value; ShowCurrent(); }
    }

    public SkinTone SkinTone
    {
        get => _skinTone;
        set { _skinTone = value; ShowCurrent(); }
    }

    /// <summary>The recently picked emoji, newest first; the picker updates this list itself, so the settings keep it.</summary>
    public List<string> Recent { get; set; } = [];

    private void ShowCurrent()
    {
        // The editor sets the emoji for every tool; the sheet is only read once the picker shows.
        if (!IsVisible)
            return;
        CurrentImage.Source = EmojiCatalog.Get(_emoji, _skinTone);
    }

    private void Popup_Opened(object? sender, EventArgs e)
    {
        if (!_built)
        {
            _built = true;
            BuildCategories();
        }

        BuildTones();

        SearchBox.Text = string.Empty;
        ShowContent();
        Dispatcher.BeginInvoke(() => Keyboard.Focus(SearchBox), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Toggle.IsChecked = false;
            e.Handled = true;
        }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_built)
            ShowContent();
    }

    private void BuildCategories()
    {
        CategoryBar.Children.Clear();
        foreach (var category in EmojiCatalog.Categories)
        {
            var underline = new Border { Height = 2, Margin = new Thickness(2, 2, 2, 0), CornerRadius = new CornerRadius(1) };
            var content = new StackPanel();
            content.Children.Add(new Image { Source = EmojiCatalog.Get(category.IconEmoji, SkinTone.Default), Width = 20, Height = 20 });
            content.Children.Add(underline);
            var button = new Button
            {
                Style = (Style)FindResource("FlatButton"),
                MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(3, 3, 3, 1),
                Content = content,
                ToolTip = category.Title,
                Tag = category,
            };
            button.Click += (_, _) =>
            {
                _category = category;
                // Choosing a tab leaves the search.
                if (SearchBox.Text.Length > 0)
                    SearchBox.Text = string.Empty;
                else
                    ShowContent();
            };
            CategoryBar.Children.Add(button);
        }
    }

    private void BuildTones()
    {
        ToneBar.Children.Clear();
        foreach (var (tone, color, name) in Tones)
        {
            var swatch = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(color), StrokeThickness = 2 };
            // The current tone carries a ring in the accent colour.
            if (tone == _skinTone)
                swatch.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            var button = new Button
            {
                Style = (Style)FindResource("FlatButton"),
                MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(2),
                Content = swatch,
                ToolTip = name,
            };
            button.Click += (_, _) => PickTone(tone);
            ToneBar.Children.Add(button);
        }
    }

    private void PickTone(SkinTone tone)
    {
        if (tone == _skinTone)
            return;
        SkinTone = tone;
        BuildTones();
        ShowContent();
        SkinToneChanged?.Invoke(tone);
    }

    /// <summary>Fills the panel: the recent emoji and the current tab, or the search results.</summary>
    private void ShowContent()
    {
        var query = SearchBox.Text.Trim();
        var searching = query.Length > 0;
        IReadOnlyList<EmojiInfo> items;
        if (searching)
        {
            items = EmojiCatalog.Search(query);
            CategoryTitle.Text = items.Count == 0 ? Strings.Emoji_NoneFound : Strings.Emoji_SearchResults;
        }
        else
        {
            items = EmojiCatalog.All.Where(e => e.Category == _category.Id).ToList();
            CategoryTitle.Text = _category.Title;
        }

        // Recent codes the catalog no longer ships are skipped.
        var recent = searching ? [] : Recent.Select(EmojiCatalog.Find).OfType<EmojiInfo>().ToList();
        RecentTitle.Visibility = RecentPanel.Visibility = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Fill(RecentPanel, recent);
        Fill(ItemsPanel, items);
        Scroller.ScrollToTop();

        foreach (Button button in CategoryBar.Children)
        {
            var underline = (Border)((StackPanel)button.Content).Children[1];
            if (!searching && ReferenceEquals(button.Tag, _category))
                underline.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            else
                underline.Background = null;
        }
    }

    private void Fill(Panel panel, IEnumerable<EmojiInfo> items)
    {
        panel.Children.Clear();
        var style = (Style)FindResource("FlatButton");
        foreach (var info in items)
        {
            var button = new Button
            {
                Style = style,
                MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(4),
                Content = new Image { Source = EmojiCatalog.Get(info, _skinTone), Width = 28, Height = 28 },
                ToolTip = info.Name,
            };
            button.Click += (_, _) => Pick(info);
            panel.Children.Add(button);
        }
    }

    private void Pick(EmojiInfo info)
    {
        // The list is the settings' own, so the order survives a restart.
        Recent.RemoveAll(u => string.Equals(u, info.Unified, StringComparison.OrdinalIgnoreCase));
        Recent.Insert(0, info.Unified);
        if (Recent.Count > MaxRecent)
            Recent.RemoveRange(MaxRecent, Recent.Count - MaxRecent);
        Toggle.IsChecked = false;
        Emoji = info.Unified;
        EmojiPicked?.Invoke(info.Unified);
    }
}
