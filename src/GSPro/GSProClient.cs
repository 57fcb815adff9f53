using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Links.Bridge.GSPro;

/// <summary>
/// Keeps the TCP connection to the simulator's Open Connect API v1: JSON objects both ways,
/// reconnecting with backoff, heartbeats and a receive timeout.
/// </summary>
public sealed class GSProClient
{
    private readonly ILogger<GSProClient> _logger;
    private readonly GSProOptions _options;
    /// <summary>The bridge loop and the heartbeat share one socket; this keeps their writes whole.</summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private NetworkStream? _stream;
    private int _shotNumber;
    private volatile bool _ready;
    private volatile bool _ballDetected;

    public GSProClient(ILogger<GSProClient> logger, IOptions<GSProOptions> options)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>True on each connect, false on each loss.</summary>
    public event Action<bool>? ConnectionChanged;

    public event Action<GSProPlayer>? PlayerInfoReceived;

    public bool IsConnected => _stream is not null;

    public async Task RunAsync(CancellationToken ct)
    {
        var retry = _options.ConnectRetrySeconds;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(_options.Host, _options.Port, ct);
                retry = _options.ConnectRetrySeconds;
                await ServeAsync(tcp.GetStream(), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GSPro connection to {Host}:{Port} failed: {Error}", _options.Host, _options.Port, ex.Message);
            }

            _logger.LogInformation("Reconnecting to GSPro in {Seconds}s", retry);
            await Task.Delay(TimeSpan.FromSeconds(retry), ct).ContinueWith(_ => { }, CancellationToken.None);
            retry = Math.Min(retry * 2, _options.ConnectRetryMaxSeconds);
        }
    }

    /// <summary>
    /// Reads the simulator's answers and sends heartbeats until the connection ends, times out or
    /// a write fails.
    /// </summary>
    private async Task ServeAsync(NetworkStream stream, CancellationToken ct)
    {
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _stream = stream;
        _logger.LogInformation("Connected to GSPro at {Host}:{Port}", _options.Host, _options.Port);
        ConnectionChanged?.Invoke(true);
        var heartbeat = HeartbeatAsync(connection.Token);
        try
        {
            var buffer = new byte[8192];
            var count = 0;
            while (true)
            {
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                idle.CancelAfter(TimeSpan.FromSeconds(_options.ReceiveTimeoutSeconds));
                if (count == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
                int read;
                try
                {
                    read = await stream.ReadAsync(buffer.AsMemory(count), idle.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException($"nothing received for {_options.ReceiveTimeoutSeconds}s");
                }
                if (read == 0) throw new IOException("closed by GSPro");
                count += read;
                var consumed = HandleAnswers(buffer.AsSpan(0, count));
                buffer.AsSpan(consumed, count - consumed).CopyTo(buffer);
                count -= consumed;
            }
        }
        finally
        {
            _stream = null;
            connection.Cancel();
            await heartbeat;
            ConnectionChanged?.Invoke(false);
        }
    }

    /// <summary>
    /// Handles every complete JSON object in the data, which may hold several back to back or end
    /// in part of one; returns the bytes used, so the rest waits for the next read.
    /// </summary>
    private int HandleAnswers(ReadOnlySpan<byte> data)
    {
        var reader = new Utf8JsonReader(data, isFinalBlock: false, new JsonReaderState(new JsonReaderOptions { AllowMultipleValues = true }));
        var consumed = 0;
        // Read steps onto the next object's first token; TryParseValue is false while it is incomplete.
        while (reader.Read() && JsonDocument.TryParseValue(ref reader, out var document))
        {
            consumed = (int)reader.BytesConsumed;
            using (document)
            {
                var answer = document.Deserialize<Answer>(GSProJson.Options);
                if (answer is null || answer.Code == 200) continue;
                if (answer.Code == 201 && answer.Player is not null)
                    PlayerInfoReceived?.Invoke(answer.Player);
                else
                    _logger.LogWarning("GSPro answered {Code}: {Message}", answer.Code, answer.Message);
            }
        }
        return consumed;
    }

    private async Task HeartbeatAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(_options.HeartbeatIntervalSeconds), ct);
                await WriteAsync(Message(null, null, isHeartBeat: true));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>A status message; its flags are remembered and repeated by the heartbeats.</summary>
    public Task SendStatusAsync(bool ready, bool ballDetected)
    {
        _ready = ready;
        _ballDetected = ballDetected;
        return WriteAsync(Message(null, null, isHeartBeat: false));
    }

    /// <summary>True once the shot is written; false when not connected or the write fails.</summary>
    public Task<bool> SendShotAsync(GSProBallData ballData, GSProClubData? clubData)
    {
        Interlocked.Increment(ref _shotNumber);
        return WriteAsync(Message(ballData, clubData, isHeartBeat: false));
    }

    private object Message(GSProBallData? ballData, GSProClubData? clubData, bool isHeartBeat) => new
    {
        DeviceID = _options.DeviceId,
        Units = "Yards",
        ShotNumber = _shotNumber,
        APIversion = "1",
        BallData = ballData,
        ClubData = clubData,
        ShotDataOptions = new
        {
            ContainsBallData = ballData is not null,
            ContainsClubData = clubData is not null,
            LaunchMonitorIsReady = _ready,
            LaunchMonitorBallDetected = _ballDetected,
            IsHeartBeat = isHeartBeat
        }
    };

    /// <summary>
    /// A failed write counts as a lost connection: closing the stream ends the read in ServeAsync,
    /// so the run loop reconnects.
    /// </summary>
    private async Task<bool> WriteAsync(object message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, GSProJson.Options);
        await _writeLock.WaitAsync();
        var stream = _stream;
        try
        {
            if (stream is null) return false;
            await stream.WriteAsync(bytes);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Write to GSPro failed: {Error}", ex.Message);
            stream!.Dispose();
            return false;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>An answer from the simulator: 200 acknowledges, 201 carries the player, 5xx is an error.</summary>
    private sealed record Answer(int Code, string? Message, GSProPlayer? Player);
}
