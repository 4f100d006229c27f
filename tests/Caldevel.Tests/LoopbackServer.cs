using System.Net;
using System.Net.Sockets;

namespace Caldevel.Tests;

internal static class LoopbackServer
{
    /// <summary>Answers one request on a free loopback port; returns the base address and the handler's result.</summary>
    public static (string Url, Task<T> Handled) ServeOnce<T>(Func<HttpListenerContext, Task<T>> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var handled = Task.Run(async () =>
        {
            try { return await handle(await listener.GetContextAsync()); }
            finally { listener.Stop(); }
        });
        return ($"http://127.0.0.1:{port}/", handled);
    }
}
