/*
 * Picks a free loopback port, serves it with HttpListener on a background loop, and answers every
 * request with 403 and a JSON reason. It also records the simId of each check-in so tests can
 * compare them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Links.Bridge.Tests;

/// <summary>Plays the license server on a loopback port and refuses every check-in with a reason.</summary>
public sealed class RefusingLicenseServer : IDisposable
{
    public const string Reason = "no license for this bay";
    private readonly HttpListener _listener = new();
    private readonly List<string> _simIds = [];

    public RefusingLicenseServer()
    {
        // Binding port 0 lets the OS choose a free port; the probe is then stopped so that
        // HttpListener can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public string Url { get; }

    /// <summary>The sim id of each check-in, in order.</summary>
    public List<string> SimIds { get { lock (_simIds) return [.. _simIds]; } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            // Only check-ins are recorded, but every path gets the same refusal.
            if (context.Request.Url!.AbsolutePath == "/api/license/checkin")
                lock (_simIds) _simIds.Add(body.RootElement.GetProperty("simId").GetString()!);
            context.Response.StatusCode = 403;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($$"""{"reason":"{{Reason}}"}"""));
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
