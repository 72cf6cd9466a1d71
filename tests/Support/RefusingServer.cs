/*
 * Runs one loop on a background task. Each accepted request is counted, answered with 403 and a
 * JSON object whose Texts.GR() field holds Refusal, then closed. Tests give Url to DepositClient
 * and read Requests from their own thread. Dispose closes the listener, which ends the loop.
 */
using System.Net;
using System.Text;

namespace Agenda.Tests;

/// <summary>
/// A subscription service on 127.0.0.1 that refuses every request with 403 and an error message.
/// </summary>
internal sealed class RefusingServer : IDisposable
{
    public const string Refusal = "richiesta rifiutata";
    readonly HttpListener listener = new();
    int requests;

    public RefusingServer()
    {
        int port = FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // The service's paths are hidden strings without a leading slash: they follow this base.
        Url = $"http://127.0.0.1:{port}/servizio/";
        listener.Start();
        Task.Run(ServeAsync);
    }

    public string Url { get; }

    public int Requests => Volatile.Read(ref requests);

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            // Interlocked, because the server task writes while tests read through Volatile.Read.
            Interlocked.Increment(ref requests);
            byte[] body = Encoding.UTF8.GetBytes("{\"" + Resources2.Texts.GR() + "\":\"" + Refusal + "\"}");
            context.Response.StatusCode = 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            context.Response.Close();
        }
    }

    internal static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system pick a free port. The probe is stopped so the HttpListener can
        // bind that port.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
