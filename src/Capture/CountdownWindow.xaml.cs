using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Caldevel.Infrastructure;

namespace Caldevel.Capture;

/// <summary>
/// Counts the seconds down to a delayed snip. It is not activated, so the window the user is
/// preparing keeps the focus; Escape reaches it through the global hotkeys.
/// </summary>
public partial class CountdownWindow : Window
{
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    int _remaining;
    bool _done;

    /// <summary>Raised when the countdown reaches zero; the window has closed by then.</summary>
    public event Action? Elapsed;

    /// <summary>Raised when the countdown is cancelled; the window has closed by then.</summary>
    public event Action? Cancelled;

    public CountdownWindow(int seconds)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _remaining = seconds;
        SecondsText.Text = seconds.ToString();
        _timer.Tick += (_, _) => Tick();
    }

    public void Start()
    {
        Show();
        _timer.Start();
    }

    public void Cancel() => End(Cancelled);

    void Tick()
    {
        _remaining--;
        if (_remaining > 0)
            SecondsText.Text = _remaining.ToString();
        else
            End(Elapsed);
    }

    void End(Action? raise)
    {
        if (_done) return;
        _done = true;
        _timer.Stop();
        Close();
        raise?.Invoke();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) => Cancel();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Cancel();
        else
            base.OnKeyDown(e);
    }
}
