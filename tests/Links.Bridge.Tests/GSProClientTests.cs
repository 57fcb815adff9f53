/*
 * Runs GSProClient against a SimulatorPeer on loopback. One test checks how shots are serialized
 * with and without club data, and that two replies arriving in one read are split and raised as
 * player information. The other checks that a dropped connection is reported and then restored.
 * The client's events fire off the test thread, so results come back through a
 * TaskCompletionSource or a locked list, and each run ends by cancelling its token and awaiting
 * RunAsync.
 */
using Links.Bridge.GSPro;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Links.Bridge.Tests;

public sealed class GSProClientTests
{
    /// <summary>
    /// A retry delay of 0.1 seconds lets the reconnect after a drop happen well inside the polling
    /// window of WaitUntil.
    /// </summary>
    private static GSProClient Client(SimulatorPeer simulator) => new(NullLogger<GSProClient>.Instance,
        Options.Create(new GSProOptions { Port = simulator.Port, ConnectRetrySeconds = 0.1 }));

    [Fact]
    public async Task ShotsAndPlayerInformationCrossTheConnection()
    {
        using var simulator = new SimulatorPeer();
        var client = Client(simulator);
        var connected = new TaskCompletionSource();
        var player = new TaskCompletionSource<GSProPlayer>();
        client.ConnectionChanged += up => { if (up) connected.TrySetResult(); };
        client.PlayerInfoReceived += p => player.TrySetResult(p);
        using var stop = new CancellationTokenSource();
        var run = client.RunAsync(stop.Token);
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Shot numbers start at 1, so the first send is found by ShotNumber 1; passing null club
        // data leaves out ClubData and sets ContainsClubData to false.
        Assert.True(await client.SendShotAsync(new GSProBallData { Speed = 120, TotalSpin = 3000 }, null));
        Assert.True(await client.SendShotAsync(new GSProBallData { Speed = 100 }, new GSProClubData { Speed = 80 }));
        var shot = await simulator.WaitForAsync(m => m.GetProperty("ShotNumber").GetInt32() == 1);
        Assert.Equal(120, shot.GetProperty("BallData").GetProperty("Speed").GetDouble());
        Assert.False(shot.TryGetProperty("ClubData", out _));
        Assert.False(shot.GetProperty("ShotDataOptions").GetProperty("ContainsClubData").GetBoolean());
        var second = await simulator.WaitForAsync(m => m.GetProperty("ShotNumber").GetInt32() == 2);
        Assert.Equal(80, second.GetProperty("ClubData").GetProperty("Speed").GetDouble());

        // An acknowledgement and the player information arrive in one read.
        await simulator.SendAsync("""{"Code":200}{"Code":201,"Player":{"Handed":"LH","Club":"PT"}}""");
        Assert.Equal(new GSProPlayer { Handed = "LH", Club = "PT" }, await player.Task.WaitAsync(TimeSpan.FromSeconds(3)));

        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task LostConnectionIsReportedAndRestored()
    {
        using var simulator = new SimulatorPeer();
        var client = Client(simulator);
        var changes = new List<bool>();
        client.ConnectionChanged += up => { lock (changes) changes.Add(up); };
        // Before RunAsync has connected, a send reports false instead of waiting.
        Assert.False(await client.SendShotAsync(new GSProBallData(), null));

        using var stop = new CancellationTokenSource();
        var run = client.RunAsync(stop.Token);
        await WaitUntil(() => client.IsConnected);
        simulator.Drop();
        // Three changes are expected: up on the first connect, down on the drop, and up again once
        // the client reconnects and the listener accepts it.
        await WaitUntil(() => { lock (changes) return changes.Count == 3; });
        Assert.Equal([true, false, true], changes);
        Assert.True(client.IsConnected);

        stop.Cancel();
        await run;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times, about 10 seconds, then asserts once more so that a
        // timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
