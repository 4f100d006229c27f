/*
 * Lets the user choose a colour from a grid of palette buttons or from a Windows Forms colour
 * dialog, and shows the current choice as a swatch. The constructor builds the buttons and then
 * paints the current colour. BuildSwatches runs again whenever AllowTransparent changes, and
 * UpdateSwatch runs again when the colour or a display mode changes. Both ways of picking go
 * through Pick, which unchecks Toggle, stores the colour and raises ColorChanged; setting
 * SelectedColor directly only repaints the swatch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Panel = System.Windows.Controls.Panel;

namespace Caldevel.Editor;

public partial class ColorPickerButton : UserControl
{
    /// <summary>
    /// Shown until SelectedColor is set; it also seeds the colour dialog.
    /// </summary>
    private Color _color = Colors.Red;
    private bool _allowTransparent;
    private bool _showAsOutline, _showAsText;

    public event Action<Color>? ColorChanged;

    public ColorPickerButton()
    {
        InitializeComponent();
        BuildSwatches();
        UpdateSwatch();
    }

    /// <summary>Adds a transparent swatch to the palette.</summary>
    public bool AllowTransparent
    {
        get => _allowTransparent;
        // Rebuilds the whole grid so the transparent chip appears or disappears at once; the
        // selected colour is left as it is.
        set { _allowTransparent = value; BuildSwatches(); }
    }

    public Color SelectedColor
    {
        get => _color;
        // Only repaints; ColorChanged is raised by Pick, so code that sets the colour gets no
        // event back.
        set { _color = value; UpdateSwatch(); }
    }

    private void BuildSwatches()
    {
        // Cleared first so that repeated rebuilds do not append duplicate buttons.
        SwatchGrid.Children.Clear();
        // A new list, so adding Transparent leaves Palette.Swatches unchanged.
        var colors = new List<Color>(Palette.Swatches);
        if (_allowTransparent) colors.Add(Colors.Transparent);
        foreach (var color in colors)
        {
            // A colour with alpha 0 shows the Checker resource instead of an invisible solid
            // brush.
            var chip = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                Background = color.A == 0 ? (Brush)FindResource("Checker") : new SolidColorBrush(color)
            };
            // The tooltip is the RGB hex without alpha, e.g. R=255, G=128, B=0 gives "#FF8000"; a
            // transparent chip shows the localized no-background string instead.
            var button = new Button
            {
                Style = (Style)FindResource("FlatButton"),
                MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(3), Margin = new Thickness(1),
                Content = chip,
                ToolTip = color.A == 0 ? Caldevel.Resources.Strings.Background_None : $"#{color.R:X2}{color.G:X2}{color.B:X2}",
            };
            // Each foreach iteration has its own variable, so each lambda picks the colour of its
            // own chip.
            button.Click += (_, _) => Pick(color);
            SwatchGrid.Children.Add(button);
        }
    }

    private void Pick(Color color)
    {
        // Toggle is unchecked on every pick, whether it comes from a chip or from the dialog.
        Toggle.IsChecked = false;
        SelectedColor = color;
        ColorChanged?.Invoke(color);
    }

    private void MoreColors_Click(object sender, RoutedEventArgs e)
    {
        // The dialog has no alpha, so it starts from the current RGB at full alpha and always
        // returns an opaque colour; on cancel nothing changes and no event fires.
        Toggle.IsChecked = false;
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true,
            Color = System.Drawing.Color.FromArgb(255, _color.R, _color.G, _color.B) };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            Pick(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
    }

    /// <summary>Shows the swatch as a ring instead of a filled square.</summary>
    public bool ShowAsOutline
    {
        get => _showAsOutline;
        set { _showAsOutline = value; UpdateSwatch(); }
    }

    /// <summary>Renders the swatch as a stylised "A" with a colour bar.</summary>
    public bool ShowAsText
    {
        get => _showAsText;
        set { _showAsText = value; UpdateSwatch(); }
    }

    private void UpdateSwatch()
    {
        TextGlyph.Visibility = _showAsText ? Visibility.Visible : Visibility.Collapsed;
        TextBar.Background = new SolidColorBrush(_color);
        TextBar.BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0));
        // The colour bar gets a 1-pixel border only when all three channels exceed 230: white
        // (255,255,255) gets one, (240,240,200) does not.
        TextBar.BorderThickness = new Thickness(_color.R > 230 && _color.G > 230 && _color.B > 230 ? 1 : 0);

        bool transparent = _color.A == 0;
        // The checker shows behind any colour with alpha below 255; a fully transparent colour
        // leaves the swatch transparent with a 1-pixel border so that its edge stays visible.
        CheckerBack.Visibility = transparent || _color.A < 255 ? Visibility.Visible : Visibility.Collapsed;
        Swatch.Background = transparent ? Brushes.Transparent : new SolidColorBrush(_color);
        Swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0));
        Swatch.BorderThickness = new Thickness(transparent ? 1 : 0);
        // The outline hole is skipped for a transparent colour, even in outline mode.
        OutlineHole.Visibility = _showAsOutline && !transparent ? Visibility.Visible : Visibility.Collapsed;
    }
}
