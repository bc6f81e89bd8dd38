using System.Net;
using System.Net.Sockets;

namespace RenraLio.Tests;

/// <summary>
/// HTTP server on 127.0.0.1 and a free port for the download tests; the handler answers each
/// request and the response is closed after it.
/// </summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    public string Url { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () => { try { await handler(c); } catch { } finally { try { c.Response.Close(); } catch { } } });
            }
        });
    }

    public static async Task Send(HttpListenerContext c, byte[] body)
    {
        c.Response.ContentLength64 = body.Length;
        await c.Response.OutputStream.WriteAsync(body);
    }

    public void Dispose() => listener.Close();
}
