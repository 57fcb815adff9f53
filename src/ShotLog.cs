/*
 * Appends each shot outcome as one JSON line to a daily file in the logs folder, combining the raw
 * reading, any converted data and a result string. A lock serializes appends, and write failures
 * are logged as warnings, never thrown to the caller.
 */
using System.Text.Json;
using Links.Bridge.Conversion;
using Links.Bridge.GSPro;
using Links.Bridge.Hardware;
using Microsoft.Extensions.Logging;

namespace Links.Bridge;

/// <summary>
/// Append-only journal of every shot detected, one JSON object per line, written to
/// <c>%ProgramData%\Links\logs\shots-&lt;date&gt;.jsonl</c>.
/// </summary>
public sealed class ShotLog
{
    private readonly ILogger<ShotLog> _logger;
    private readonly string _directory;
    private readonly object _lock = new();

    public ShotLog(ILogger<ShotLog> logger)
    {
        _logger = logger;
        _directory = AppPaths.LogsDir;
    }

    public void Record(LaunchMonitorShot raw, ConvertedShot? converted, string result)
    {
        // Club speed is reconstructed from ball velocity, launch angle and spin only when the
        // monitor gave no club data, and it may still be null.
        double? reconstructedClubSpeedMps = raw.ClubData is not null
            ? null
            : AglPhysics.TryGetClubSpeedMps(raw.VelocityMps, raw.VLaunchDeg, raw.TotalSpinRpm);

        var entry = new
        {
            timestamp = DateTime.UtcNow.ToString("o"),
            raw,
            bridgeBallData = converted?.BallData,
            bridgeClubData = converted?.ClubData,
            spinEstimated = converted?.SpinEstimated ?? false,
            radarClubSpeedMps = reconstructedClubSpeedMps,
            result
        };

        try
        {
            var json = JsonSerializer.Serialize(entry, GSProJson.Options);
            // The file name uses the UTC date, so entries roll over at UTC midnight.
            var path = Path.Combine(_directory, $"shots-{DateTime.UtcNow:yyyyMMdd}.jsonl");
            lock (_lock)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(path, json + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write shot journal entry");
        }
    }
}
