/*
 * Runs a hosted background loop that links a launch monitor to a GSPro client. Once the monitor
 * initializes, it subscribes to client events, starts the client's run task, and then loops every
 * PollIntervalMs. Each pass handles license changes, pending arm requests and player updates,
 * polls for a shot while armed, and checks the tee about once a second. Client events only set
 * flags (_pendingArm, and _pendingPlayerInfo under _playerLock), and the loop consumes them, so
 * all monitor calls come from the loop. Each shot stops polling and is filtered, converted, sent
 * and journaled, after which the monitor is rearmed.
 */
using Links.Bridge.Conversion;
using Links.Bridge.GSPro;
using Links.Bridge.Hardware;
using Links.Bridge.Licensing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Links.Bridge;

public sealed class BridgeService : BackgroundService
{
    private readonly ILogger<BridgeService> _logger;
    private readonly BridgeOptions _options;
    private readonly ILaunchMonitor _monitor;
    private readonly GSProClient _client;
    private readonly ShotLog _shotLog;
    private readonly LicenseService _license;

    /// <summary>
    /// Only while this is true does the loop call PollShot; every exit path of HandleShotAsync sets
    /// it true again.
    /// </summary>
    private bool _armed;
    /// <summary>
    /// Set from the last player message and reused by every Arm call.
    /// </summary>
    private ArmMode _armMode;
    /// <summary>
    /// Set from the ConnectionChanged handler, which may run outside the loop, so volatile keeps
    /// the write visible to the loop.
    /// </summary>
    private volatile bool _pendingArm;
    /// <summary>
    /// Holds only the newest unconsumed player message, because a later message overwrites an
    /// earlier one before the loop reads it.
    /// </summary>
    private GSProPlayer? _pendingPlayerInfo;
    /// <summary>
    /// Last ball state sent to GSPro; a status goes out only when the detected state differs.
    /// </summary>
    private bool _lastBallDetected;
    private bool _lastCanArm = true;
    private Handedness _handedness = Handedness.Right;
    private readonly object _playerLock = new();
    /// <summary>
    /// MinValue makes the first tee check run at once.
    /// </summary>
    private DateTime _nextTeeCheck = DateTime.MinValue;

    public BridgeService(ILogger<BridgeService> logger, IOptions<BridgeOptions> options,
        ILaunchMonitor monitor, GSProClient client, ShotLog shotLog, LicenseService license)
    {
        _logger = logger;
        _options = options.Value;
        _monitor = monitor;
        _client = client;
        _shotLog = shotLog;
        _license = license;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Links Bridge starting (launch monitor: {Monitor})", _monitor.Name);

        // Blocks startup until the monitor initializes, retrying every 10 s; cancellation during
        // the wait ends the service, after releasing what the failed attempts set up.
        while (!_monitor.Initialize())
        {
            _logger.LogError("Launch monitor unavailable — retrying in 10s");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
            catch (OperationCanceledException)
            {
                _monitor.Dispose();
                throw;
            }
        }

        _client.ConnectionChanged += connected =>
        {
            if (connected) _pendingArm = true;
        };
        _client.PlayerInfoReceived += player =>
        {
            lock (_playerLock) _pendingPlayerInfo = player;
        };

        // Not awaited here, so the client connects alongside the poll loop; the finally block
        // waits for it.
        var connection = _client.RunAsync(ct);

        // Seeding this means the transition check reacts only to later changes. Nothing is armed
        // until a connection or a license restore sets _pendingArm.
        _lastCanArm = _license.CanArm;
        if (!_lastCanArm)
            _logger.LogError("Bay is UNLICENSED at startup: {Reason}", _license.StateReason);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                await ApplyLicenseTransitionsAsync();

                // Set on each reconnect or license restore; cleared before the awaits so a new
                // request raised meanwhile is kept. The status reports no ball, so the tee state is
                // reset to match and a ball resting on the tee is reported again.
                if (_pendingArm)
                {
                    _pendingArm = false;
                    await _client.SendStatusAsync(_license.CanArm, false);
                    _lastBallDetected = false;
                    if (_license.CanArm) await ArmAsync(ct);
                }

                await ApplyPendingPlayerInfoAsync(ct);

                if (_armed)
                {
                    var shot = _monitor.PollShot();
                    if (shot is not null)
                        await HandleShotAsync(shot, ct);
                }

                await UpdateTeeStatusAsync();

                await Task.Delay(_options.PollIntervalMs, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _monitor.Dispose();
            // ContinueWith absorbs a fault or cancellation of the client task, so shutdown waits
            // for it without rethrowing.
            await connection.ContinueWith(_ => { }, CancellationToken.None);
            _logger.LogInformation("Links Bridge stopped");
        }
    }

    private async Task HandleShotAsync(LaunchMonitorShot shot, CancellationToken ct)
    {
        // Cleared first so no further shot is polled while this one is handled.
        _armed = false;

        _logger.LogInformation(
            "Shot detected: {Velocity:0.00} m/s, VLA {Vla:0.0}°, HLA {Hla:0.0}°, spin {Spin:0} RPM " +
            "(axis r={Rifle:0.00} b={Back:0.00} s={Side:0.00}), spinConf {SpinConf:0.00}, " +
            "trajConf {TrajConf:0.00}, idx {Index}",
            shot.VelocityMps, shot.VLaunchDeg, shot.HLaunchDeg, shot.TotalSpinRpm,
            shot.SpinRifle, shot.SpinBack, shot.SpinSide, shot.SpinConfidence,
            shot.TrajectoryConfidence, shot.ShotIndex);

        // A low-velocity reading is rearmed at once, with no Disarm and no RearmDelayMs pause,
        // unlike the other paths. With the default 2.0 m/s, a 1.5 m/s reading is journaled as
        // rejected and polling resumes.
        if (shot.VelocityMps < _options.LowVelocityThresholdMps)
        {
            _logger.LogWarning(
                "Low velocity ({Velocity:0.00} m/s) — treating as false trigger, re-arming",
                shot.VelocityMps);
            _shotLog.Record(shot, null, "rejected: low velocity");
            _monitor.Arm(_armMode);
            _armed = true;
            return;
        }

        var converted = ShotConverter.ToGSPro(shot, _options);
        // A null result is treated as invalid data, and nothing is sent.
        if (converted is null)
        {
            _logger.LogError("Shot contained non-finite values — not sent");
            _shotLog.Record(shot, null, "rejected: invalid data");
            await RearmAsync(ct);
            return;
        }

        if (converted.SpinEstimated)
        {
            _logger.LogWarning(
                "Spin confidence {Conf:0.00} below threshold — using estimated spin",
                shot.SpinConfidence);
        }

        if (converted.ClubData is not null)
        {
            _logger.LogInformation(
                "Club data: {Speed} mph, AoA {Aoa}°, path {Path}°, face {Face}°",
                converted.ClubData.Speed, converted.ClubData.AngleOfAttack,
                converted.ClubData.Path, converted.ClubData.FaceToTarget);
        }

        // The shot is journaled whether or not the send succeeded, and the monitor rearms either
        // way.
        var sent = await _client.SendShotAsync(converted.BallData, converted.ClubData);
        _shotLog.Record(shot, converted, sent ? "sent" : "send failed");
        await RearmAsync(ct);
    }

    /// <summary>
    /// Acts only when CanArm differs from the value seen on the previous pass. A loss disarms at
    /// once, while a restore defers arming to the loop's pending-arm step, which also sends GSPro a
    /// status.
    /// </summary>
    private async Task ApplyLicenseTransitionsAsync()
    {
        var canArm = _license.CanArm;
        if (canArm == _lastCanArm) return;
        _lastCanArm = canArm;

        if (!canArm)
        {
            _logger.LogError("Bay disabled — {Reason}", _license.StateReason);
            if (_armed)
            {
                _monitor.Disarm();
                _armed = false;
            }
            if (_client.IsConnected)
                await _client.SendStatusAsync(false, false);
        }
        else
        {
            _logger.LogInformation("License restored ({Reason}) — re-enabling bay", _license.StateReason);
            // On Compact Classic, the device side is restored from the current mode and hand
            // before the deferred arm.
            if (_options.CompactClassic)
                _monitor.SetHandedness(CompactClassic.DeviceHandedness(_armMode, _handedness));
            _pendingArm = true;
        }
    }

    /// <summary>
    /// Swapping the message out under the lock means each message is applied at most once.
    /// </summary>
    private async Task ApplyPendingPlayerInfoAsync(CancellationToken ct)
    {
        GSProPlayer? player;
        lock (_playerLock)
        {
            player = _pendingPlayerInfo;
            _pendingPlayerInfo = null;
        }
        if (player is null) return;

        // Any club other than PT means Normal, and any hand other than LH means Right.
        var newMode = player.Club == "PT" ? ArmMode.Putting : ArmMode.Normal;
        var newHand = player.Handed == "LH" ? Handedness.Left : Handedness.Right;
        var modeChanged = newMode != _armMode;
        var handChanged = newHand != _handedness;
        _armMode = newMode;
        _handedness = newHand;

        // On a Compact Classic setup a mode or handedness change re-selects the
        // launch monitor side before arming again.
        var compactRefreshNeeded = _options.CompactClassic && (modeChanged || handChanged);
        // Because && binds tighter than ||, this returns when nothing relevant changed or the bay
        // is unlicensed; on a non-compact setup a hand change alone does not rearm. The mode and
        // hand fields are already updated either way.
        if (!modeChanged && !compactRefreshNeeded || !_license.CanArm) return;

        _logger.LogInformation(
            "Player update: mode {OldChanged}→{NewMode}, hand →{NewHand}{Compact}",
            modeChanged ? "changed" : "same", newMode,
            newHand, compactRefreshNeeded
                ? " (compact: re-selecting LM side)"
                : "");

        _monitor.Disarm();
        _armed = false;

        if (compactRefreshNeeded)
        {
            // A compact refresh waits RearmDelayMs twice, once before the side change and once
            // after; with the 1500 ms default, that is 3 s before arming.
            await Task.Delay(_options.RearmDelayMs, ct);
            _monitor.SetHandedness(CompactClassic.DeviceHandedness(_armMode, _handedness));
        }

        await Task.Delay(_options.RearmDelayMs, ct);
        _monitor.Arm(_armMode);
        _armed = true;
    }

    /// <summary>
    /// Disarms, waits RearmDelayMs, then arms in the current mode. If cancellation lands during the
    /// wait, it throws and leaves the monitor disarmed.
    /// </summary>
    private async Task ArmAsync(CancellationToken ct)
    {
        _monitor.Disarm();
        await Task.Delay(_options.RearmDelayMs, ct);
        _monitor.Arm(_armMode);
        _armed = true;
    }

    private Task RearmAsync(CancellationToken ct) => ArmAsync(ct);

    private async Task UpdateTeeStatusAsync()
    {
        // Throttled to about once a second and skipped while GSPro is disconnected.
        if (DateTime.UtcNow < _nextTeeCheck || !_client.IsConnected) return;
        _nextTeeCheck = DateTime.UtcNow.AddSeconds(1);

        var ballDetected = _monitor.IsBallDetected();
        if (ballDetected != _lastBallDetected)
        {
            _lastBallDetected = ballDetected;
            _logger.LogInformation("Ball {State} on tee", ballDetected ? "detected" : "removed");
            await _client.SendStatusAsync(_license.CanArm, ballDetected);
        }
    }
}
