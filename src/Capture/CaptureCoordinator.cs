using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Caldevel.Infrastructure;
using Caldevel.Interop;
using Caldevel.Settings;

namespace Caldevel.Capture;

/// <summary>
/// Watches the clipboard and the Screenshots folder for captures made outside the program and
/// reports each new image on the dispatcher.
/// </summary>
public sealed class CaptureCoordinator : IDisposable
{
    static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    // Windows' own snipping tool: the Win+Shift+S overlay of Windows 10 and the Snipping Tool app.
    static readonly string[] SnippingToolProcesses = ["ScreenClippingHost", "SnippingTool"];

    readonly Dispatcher _dispatcher;
    readonly HwndSource _listener;
    readonly DispatcherTimer _clipboardDelay;
    readonly ConcurrentDictionary<string, byte> _ignoredPaths = new(StringComparer.OrdinalIgnoreCase);
    FileSystemWatcher? _folderWatcher;
    bool _watchingClipboard;
    bool _onlyFromSnippingTool;
    volatile bool _paused;

    /// <summary>A new capture, raised on the dispatcher.</summary>
    public event Action<BitmapSource>? CaptureReceived;

    /// <summary>While set, new captures are ignored.</summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>The user's Pictures\Screenshots folder, where Windows saves screenshots; null when it does not exist.</summary>
    public static string? ScreenshotsFolder
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
            return Directory.Exists(folder) ? folder : null;
        }
    }

    public CaptureCoordinator(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // A message-only window receives WM_CLIPBOARDUPDATE.
        _listener = new HwndSource(new HwndSourceParameters("CaldevelCaptureListener")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0
        });
        _listener.AddHook(WndProc);
        // Programs often fill the clipboard in several steps; it is read once they have settled.
        _clipboardDelay = new DispatcherTimer(DispatcherPriority.Normal, dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _clipboardDelay.Tick += (_, _) => ReadClipboard();
    }

    public void ApplySettings(AppSettings settings)
    {
        _onlyFromSnippingTool = settings.OnlyFromSnippingTool;
        if (settings.WatchClipboard != _watchingClipboard)
        {
            _watchingClipboard = settings.WatchClipboard;
            if (_watchingClipboard)
                NativeMethods.AddClipboardFormatListener(_listener.Handle);
            else
                NativeMethods.RemoveClipboardFormatListener(_listener.Handle);
        }

        _folderWatcher?.Dispose();
        _folderWatcher = null;
        var folder = settings.WatchScreenshotsFolder ? ScreenshotsFolder : null;
        if (folder is null) return;
        _folderWatcher = new FileSystemWatcher(folder) { NotifyFilter = NotifyFilters.FileName };
        _folderWatcher.Created += (_, e) => OnFileAppeared(e.FullPath);
        // Some programs write a temporary file and rename it when done.
        _folderWatcher.Renamed += (_, e) => OnFileAppeared(e.FullPath);
        _folderWatcher.EnableRaisingEvents = true;
    }

    /// <summary>Skips the next appearance of this file, which the program writes itself.</summary>
    public void IgnorePath(string path) => _ignoredPaths[Path.GetFullPath(path)] = 0;

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_CLIPBOARDUPDATE && !_paused)
        {
            _clipboardDelay.Stop();
            _clipboardDelay.Start();
        }
        return IntPtr.Zero;
    }

    void ReadClipboard()
    {
        _clipboardDelay.Stop();
        if (_paused || !_watchingClipboard || IsOwnClipboard() || (_onlyFromSnippingTool && !IsFromSnippingTool()))
            return;
        // Without force the reader skips what the program exported itself.
        if (ClipboardImageReader.TryRead(false) is { } image)
            CaptureReceived?.Invoke(image);
    }

    /// <summary>
    /// The program's own clipboard writes are no captures, also those without the export marker,
    /// such as a saved GIF screencast copied as a file.
    /// </summary>
    static bool IsOwnClipboard()
    {
        NativeMethods.GetWindowThreadProcessId(NativeMethods.GetClipboardOwner(), out var processId);
        return processId == Environment.ProcessId;
    }

    static bool IsFromSnippingTool()
    {
        var owner = NativeMethods.GetClipboardOwner();
        if (owner == IntPtr.Zero) return false;
        NativeMethods.GetWindowThreadProcessId(owner, out var processId);
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return SnippingToolProcesses.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // The owner has ended in the meantime.
            return false;
        }
    }

    /// <summary>Runs on a watcher thread.</summary>
    void OnFileAppeared(string path)
    {
        if (_paused || !ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            return;
        if (_ignoredPaths.TryRemove(Path.GetFullPath(path), out _))
            return;
        _ = Task.Run(async () =>
        {
            if (await LoadWhenComplete(path) is { } image)
                _ = _dispatcher.BeginInvoke(() => CaptureReceived?.Invoke(image));
        });
    }

    /// <summary>
    /// Loads the file once its writer has let go of it: while it is being written it cannot be
    /// opened without sharing. Gives up after about five seconds or when it is no image.
    /// </summary>
    static async Task<BitmapSource?> LoadWhenComplete(string path)
    {
        for (var attempt = 0; attempt < 50 && File.Exists(path); attempt++)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                var image = PixelUtil.LoadFile(path);
                image.Freeze();
                return image;
            }
            catch (IOException)
            {
                await Task.Delay(100);
            }
            catch (Exception)
            {
                return null;
            }
        }
        return null;
    }

    public void Dispose()
    {
        _clipboardDelay.Stop();
        _folderWatcher?.Dispose();
        _folderWatcher = null;
        if (_watchingClipboard)
            NativeMethods.RemoveClipboardFormatListener(_listener.Handle);
        _watchingClipboard = false;
        _listener.Dispose();
    }
}
