/*
 * Accepts connections on an OS-chosen loopback port and keeps only the latest one as the target of
 * SendAsync and Drop. Each connection is read on its own loop, which parses complete objects into
 * a locked list. Tests poll copies of that list, so WaitForAsync also matches messages that
 * arrived before it was called.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Links.Bridge.Tests;

/// <summary>
/// Plays the simulator on a loopback port: collects each JSON object the bridge sends and
/// acknowledges it with Code 200, as the Open Connect API does.
/// </summary>
public sealed class SimulatorPeer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<JsonElement> _messages = [];
    private TcpClient? _client;

    public SimulatorPeer()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public List<JsonElement> Messages
    {
        get { lock (_messages) return [.. _messages]; }
    }

    /// <summary>
    /// Throws if no connection has been accepted yet, since _client is still null.
    /// </summary>
    public Task SendAsync(string json) => _client!.GetStream().WriteAsync(Encoding.UTF8.GetBytes(json)).AsTask();

    /// <summary>Closes the current connection; the listener takes the next one.</summary>
    public void Drop() => _client?.Dispose();

    public async Task<JsonElement> WaitForAsync(Func<JsonElement, bool> match, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Scans a fresh snapshot every 50 ms and returns the earliest matching message.
            var found = Messages.Where(match).ToList();
            if (found.Count > 0) return found[0];
            await Task.Delay(50);
        }
        throw new TimeoutException("the bridge sent no such message");
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _client = client;
            _ = ReadAsync(client);
        }
    }

    /// <summary>Splits the stream into objects by brace depth; the bridge's strings hold no braces.</summary>
    private async Task ReadAsync(TcpClient client)
    {
        var stream = client.GetStream();
        var pending = new List<byte>();
        // Depth rises on each opening brace and falls on each closing one. For {"a":{"b":1}} it
        // goes 1, 2, 1, 0, and only the closing brace that returns it to 0 ends an object.
        var depth = 0;
        var buffer = new byte[4096];
        // Disposing the client through Drop or Dispose ends the read with one of the caught
        // exceptions, which ends this loop quietly.
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                foreach (var b in buffer[..read])
                {
                    pending.Add(b);
                    depth += b == '{' ? 1 : b == '}' ? -1 : 0;
                    if (depth != 0 || b != '}') continue;
                    // Clone detaches the element from its document so that it stays usable in the
                    // list.
                    var message = JsonDocument.Parse(pending.ToArray()).RootElement.Clone();
                    pending.Clear();
                    lock (_messages) _messages.Add(message);
                    await stream.WriteAsync("{\"Code\":200,\"Message\":\"OK\"}"u8.ToArray());
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
        _listener.Stop();
    }
}
