using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;

namespace Caldevel.Infrastructure;

/// <summary>
/// Keeps one running instance per user session: a named mutex marks the primary instance, and a
/// named pipe carries a later launch's arguments to it.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    // Per user and session, so two users (or one user in two sessions) each get their own instance.
    private static readonly string Name =
        $"Caldevel-{Environment.UserName}-{Process.GetCurrentProcess().SessionId}";

    private Mutex? _mutex;
    private CancellationTokenSource? _serverStop;

    /// <summary>True when this process is now the primary instance.</summary>
    public bool TryAcquire()
    {
        // The mutex exists exactly as long as some process holds a handle to it, so "created it"
        // means no other instance runs. Nobody owns it, which keeps it free of thread affinity.
        var mutex = new Mutex(false, Name, out bool createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return false;
        }
        _mutex = mutex;
        return true;
    }

    /// <summary>Hands each argument list sent by a later launch to <paramref name="received"/>, on a thread of its own.</summary>
    public void StartServer(Action<string[]> received)
    {
        var stop = _serverStop = new CancellationTokenSource();
        var thread = new Thread(() => Serve(received, stop.Token)) { IsBackground = true, Name = "SingleInstance server" };
        thread.Start();
    }

    private static void Serve(Action<string[]> received, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            string[]? args;
            try
            {
                using var pipe = new NamedPipeServerStream(Name, PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                pipe.WaitForConnectionAsync(stop).GetAwaiter().GetResult();
                using var reader = new StreamReader(pipe);
                args = JsonSerializer.Deserialize<string[]>(reader.ReadToEnd());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // A launch that broke off or sent something else is dropped; the next one is served.
                continue;
            }
            if (args is not null)
                received(args);
        }
    }

    /// <summary>Sends this launch's arguments to the primary instance; file paths go as absolute paths.</summary>
    public static void SendToPrimary(string[] args)
    {
        // The primary instance resolves paths against its own working folder, so relative ones
        // are made absolute here.
        var message = args.Select(arg => arg.StartsWith("--", StringComparison.Ordinal) ? arg : Path.GetFullPath(arg)).ToArray();
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The primary may still be starting up and not listening yet.
            pipe.Connect(5000);
            JsonSerializer.Serialize(pipe, message);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // The primary instance did not answer; this launch ends without it.
        }
    }

    /// <summary>Releases the mutex and stops the server, so a restarted process can take over.</summary>
    public void Dispose()
    {
        _serverStop?.Cancel();
        _serverStop = null;
        _mutex?.Dispose();
        _mutex = null;
    }
}
