/*
 * Serves the byte arrays in Files over plain HTTP on a free loopback port, answering each request
 * from a background loop until Dispose closes the listener. A request for /catalog.json is looked
 * up under the key catalog.json, and a missing key gets 404 with an empty body.
 */
using System.Net;
using System.Net.Sockets;

namespace AlbeRio.Tests;

/// <summary>Serves in-memory files over plain http on 127.0.0.1 for the tests.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LoopbackServer()
    {
        // Port 0 lets the system pick a free port, which is released again so HttpListener can
        // claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        listener.Prefixes.Add(Address.AbsoluteUri);
        listener.Start();
        _ = ServeAsync();
    }

    public Uri Address { get; }

    public Dictionary<string, byte[]> Files { get; } = [];

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes the pending wait throw, which ends the loop.
                return;
            }

            var found = Files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body);
            context.Response.StatusCode = found ? 200 : 404;
            if (body is not null)
            {
                await context.Response.OutputStream.WriteAsync(body);
            }

            context.Response.Close();
        }
    }
}
