/*
 * Journals one rejected shot whose velocity is NaN and reads back the single line that was added.
 * It checks that the result is kept and that the raw reading is written as the string "NaN", since
 * JSON numbers cannot hold NaN.
 */
using System.Text.Json;
using Links.Bridge.Hardware;
using Microsoft.Extensions.Logging.Abstractions;

namespace Links.Bridge.Tests;

[Collection("data folder")]
public sealed class ShotLogTests
{
    [Fact]
    public void ShotWithNonFiniteReadingsIsStillJournaled()
    {
        var journal = BridgeProcess.JournalLength();
        new ShotLog(NullLogger<ShotLog>.Instance).Record(
            new LaunchMonitorShot { VelocityMps = double.NaN, VLaunchDeg = 10, TotalSpinRpm = 3000 }, null, "rejected: invalid data");

        var entry = JsonDocument.Parse(Assert.Single(BridgeProcess.JournalSince(journal))).RootElement;
        Assert.Equal("rejected: invalid data", entry.GetProperty("result").GetString());
        Assert.Equal("NaN", entry.GetProperty("raw").GetProperty("VelocityMps").GetString());
    }
}
