/*
 * Serves the same bytes in answer to every HTTP request on a loopback port taken from
 * RefusingServer.FreePort, from a background loop that runs until Dispose closes the listener.
 */
using System.Net;

namespace Agenda.Tests;

/// <summary>
/// Serves one file on 127.0.0.1 at every path, as the address of a downloaded update does.
/// </summary>
internal sealed class FileHost : IDisposable
{
    readonly HttpListener listener = new();

    public FileHost(byte[] file)
    {
        int port = RefusingServer.FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        Url = $"http://127.0.0.1:{port}/";
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, the pending wait throws, and returning here
                // ends the loop.
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                // Each request gets the whole file whatever its path, and nothing else about the
                // response is set.
                await context.Response.OutputStream.WriteAsync(file, 0, file.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => listener.Close();
}
