using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Infrastructure;

namespace Caldevel.Notifications;

/// <summary>
/// A small note in the corner of the work area about a new capture; clicking it opens the capture.
/// It does not take the focus and closes by itself unless the mouse rests on it.
/// </summary>
public partial class SnipToast : Window
{
    const double CornerGap = 12;

    static SnipToast? _current;

    readonly Action _onClick;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(6) };

    SnipToast(BitmapSource image, Action onClick)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        Thumbnail.Source = image;
        _onClick = onClick;
        _timer.Tick += (_, _) => Close();
        MouseEnter += (_, _) => _timer.Stop();
        MouseLeave += (_, _) => _timer.Start();
        // Anchored at the bottom-right corner, whatever size the content gives the window.
        SizeChanged += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - CornerGap;
            Top = area.Bottom - ActualHeight - CornerGap;
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            if (_current == this) _current = null;
        };
    }

    /// <summary>Shows the toast for a capture, in place of the one for an earlier capture.</summary>
    public static void ShowFor(BitmapSource image, Action onClick)
    {
        _current?.Close();
        _current = new SnipToast(image, onClick);
        _current.Show();
        _current._timer.Start();
    }

    void Open()
    {
        Close();
        _onClick();
    }

    // The buttons handle their own clicks, so this runs only for a click elsewhere on the toast.
    void Toast_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Open();

    void Edit_Click(object sender, RoutedEventArgs e) => Open();

    void Dismiss_Click(object sender, RoutedEventArgs e) => Close();
}
