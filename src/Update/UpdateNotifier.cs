using System.Windows.Threading;

namespace Caldevel.Update;

/// <summary>
/// The shared "is there an update" state: checked in the background every interval, and set by the
/// Settings tab's own check.
/// </summary>
public sealed class UpdateNotifier
{
    // The first background check waits a little, so it does not slow down the program's start.
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(1);

    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private CancellationTokenSource? _checks;
    private TimeSpan _interval;

    /// <summary>Raised on the UI thread whenever <see cref="Available"/> changes.</summary>
    public event EventHandler? AvailabilityChanged;

    /// <summary>The newest release newer than the running version, or null.</summary>
    public ReleaseInfo? Available { get; private set; }

    public bool IsUpdateAvailable => Available is not null;

    /// <summary>Starts or stops the background check; called at start and after the settings are saved.</summary>
    public void Apply(bool enabled, TimeSpan interval)
    {
        // Saving unchanged settings keeps the running schedule instead of checking again.
        if (enabled && _checks is not null && interval == _interval)
            return;
        _checks?.Cancel();
        _checks?.Dispose();
        _checks = null;
        if (!enabled)
            return;
        _interval = interval;
        _checks = new CancellationTokenSource();
        _ = CheckPeriodicallyAsync(interval, _checks.Token);
    }

    private async Task CheckPeriodicallyAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(StartDelay, cancellationToken);
            while (true)
            {
                try
                {
                    var releases = await UpdateChecker.GetReleasesAsync(cancellationToken);
                    Report(releases.FirstOrDefault(r => r.Version > UpdateChecker.CurrentVersion));
                }
                catch (UpdateException)
                {
                    // A failed background check changes nothing and shows nothing; the next one
                    // may succeed.
                }

                await Task.Delay(interval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Turned off or rescheduled by Apply.
        }
    }

    /// <summary>Sets the newest newer release (null when up to date).</summary>
    public void Report(ReleaseInfo? latest)
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => Report(latest));
            return;
        }

        var changed = latest?.Version != Available?.Version;
        Available = latest;
        if (changed)
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }
}
