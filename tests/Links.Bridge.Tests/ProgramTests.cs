/*
 * Starts the whole bridge as a separate process against a SimulatorPeer and asserts on the JSON it
 * sends and the journal it writes. The runs cover the mock launch monitor, the Trak SDK stubs fed
 * from a shots file, and a license server that refuses the bay. Journal assertions read only the
 * lines written after the mark taken before each process starts.
 */
using System.Text.Json;

namespace Links.Bridge.Tests;

/// <summary>
/// The program as it is joined, run against a simulator the test plays. The tests that share the
/// machine-wide data folder (journal, token, sim id) run one at a time.
/// </summary>
[Collection("data folder")]
public sealed class ProgramTests
{
    private static bool Ready(JsonElement m) => m.GetProperty("ShotDataOptions").GetProperty("LaunchMonitorIsReady").GetBoolean();
    private static bool IsShot(JsonElement m) => m.GetProperty("ShotDataOptions").GetProperty("ContainsBallData").GetBoolean();
    private static JsonElement Ball(JsonElement m) => m.GetProperty("BallData");

    [Fact]
    public async Task MockShotsReachTheSimulatorAndPuttsFollowThePutter()
    {
        using var simulator = new SimulatorPeer();
        var journal = BridgeProcess.JournalLength();
        using var bridge = new BridgeProcess("--Bridge:UseMockLaunchMonitor=true", "--Bridge:MockShotIntervalSeconds=4",
            "--Bridge:RearmDelayMs=200", $"--GSPro:Port={simulator.Port}");

        await simulator.WaitForAsync(Ready);
        await simulator.WaitForAsync(m => m.GetProperty("ShotDataOptions").GetProperty("LaunchMonitorBallDetected").GetBoolean());
        var shot = await simulator.WaitForAsync(IsShot);
        // Mock speeds between 52 and 60 are scaled by about 2.2369, the m/s to mph factor. The
        // slightly different factors at each end keep edge values inside the range despite
        // rounding.
        Assert.InRange(Ball(shot).GetProperty("Speed").GetDouble(), 52 * 2.2369, 60 * 2.2370);
        Assert.True(shot.GetProperty("ShotDataOptions").GetProperty("ContainsClubData").GetBoolean());
        Assert.True(shot.TryGetProperty("ClubData", out _));

        // Reporting a player who holds the putter makes the bridge send putts, which are picked
        // out by a vertical launch of exactly 0.5 and no ClubData.
        await simulator.SendAsync("""{"Code":201,"Message":"GSPro Player Information","Player":{"Handed":"RH","Club":"PT"}}""");
        var putt = await simulator.WaitForAsync(m => IsShot(m) && Ball(m).GetProperty("VLA").GetDouble() == 0.5, 60);
        Assert.False(putt.TryGetProperty("ClubData", out _));
        // The shot is journaled after it is sent; by the putt, the full shot's line is there.
        Assert.Contains(BridgeProcess.JournalSince(journal), line => line.Contains("\"result\":\"sent\""));
        bridge.Stop();
        Assert.Contains("Links Bridge stopped", bridge.Stdout);
    }

    [Fact]
    public async Task TrakShotsGoThroughTheSdkWithFalseTriggersDropped()
    {
        var trak = Directory.CreateTempSubdirectory("trak").FullName;
        // Climbs five levels from the test output folder to reach the repository's stub SDK
        // library and executable.
        var stubs = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/pds");
        File.Copy(Path.Combine(stubs, "pdsdll.dll"), Path.Combine(trak, "pdsdll.dll"));
        File.Copy(Path.Combine(stubs, "balldata.exe"), Path.Combine(trak, "balldata.exe"));
        // The first line, at speed 1.0, is rejected for low velocity. The second line's extra
        // fields supply club data and the third line has none, so two shots reach the simulator
        // and three journal entries are written.
        File.WriteAllLines(Path.Combine(trak, "shots.txt"), [
            "1.0 2 0 5 0 0 1 0.9 0.9",
            "70 12 1.5 45 0.02 0.1 0.99 0.9 0.95 46 34 1.2 2.5 0.8 0.003 0.9",
            "54 17 -1 116.7 0.01 -0.05 0.99 0.9 0.95"]);
        using var simulator = new SimulatorPeer();
        var journal = BridgeProcess.JournalLength();
        using var bridge = new BridgeProcess($"--Bridge:TrakPath={trak}", "--Bridge:BallDataStartupDelaySeconds=0",
            "--Bridge:RearmDelayMs=200", $"--GSPro:Port={simulator.Port}");

        // The last accepted shot is the only one without ClubData, so waiting for it means both
        // shots have arrived.
        await simulator.WaitForAsync(m => IsShot(m) && !m.TryGetProperty("ClubData", out _));
        var shots = simulator.Messages.Where(IsShot).ToList();
        Assert.Equal(2, shots.Count);
        Assert.Equal(70 * 2.2369362920544, Ball(shots[0]).GetProperty("Speed").GetDouble(), 6);
        // The fourth field becomes TotalSpin times 60: 45 gives 2700.
        Assert.Equal(45 * 60, Ball(shots[0]).GetProperty("TotalSpin").GetDouble(), 6);
        Assert.Equal(46 * 2.2369362920544, shots[0].GetProperty("ClubData").GetProperty("Speed").GetDouble(), 4);

        bridge.Stop();
        Assert.Contains("Links Bridge stopped", bridge.Stdout);
        // The stub library writes this line to stderr when it is deinitialized, so exactly one
        // copy means shutdown released the SDK once.
        Assert.Single(bridge.Stderr.Split('\n'), line => line == "pdsdll: deinit");

        var lines = BridgeProcess.JournalSince(journal).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(["rejected: low velocity", "sent", "sent"], lines.Select(l => l.GetProperty("result").GetString()));
        // The shot with SDK club data gets no radar club speed in the journal, while the shot
        // without club data gets one between 37 and 43.
        Assert.False(lines[1].TryGetProperty("radarClubSpeedMps", out _));
        Assert.InRange(lines[2].GetProperty("radarClubSpeedMps").GetDouble(), 37, 43);
    }

    [Fact]
    public async Task UnlicensedBayTellsTheSimulatorItIsNotReadyAndNeverShoots()
    {
        using var server = new RefusingLicenseServer();
        using var simulator = new SimulatorPeer();
        using var bridge = new BridgeProcess("--Bridge:UseMockLaunchMonitor=true", "--Bridge:MockShotIntervalSeconds=1",
            "--Bridge:RearmDelayMs=0", $"--GSPro:Port={simulator.Port}", "--License:Enabled=true",
            $"--License:ServerUrl={server.Url}", "--License:LicenseKey=BAY-KEY");

        await simulator.WaitForAsync(m => !Ready(m));
        // With a 1-second shot interval, four seconds would allow several mock shots if the bay
        // were armed.
        await Task.Delay(4000);
        Assert.NotEmpty(server.SimIds);
        Assert.DoesNotContain(simulator.Messages, m => Ready(m) || IsShot(m));
    }
}
