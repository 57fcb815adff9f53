namespace Links.Bridge;

/// <summary>
/// Bound from configuration; the defaults below apply when a key is absent.
/// </summary>
public sealed class BridgeOptions
{
    public bool UseMockLaunchMonitor { get; set; }
    public int GameVersion { get; set; }
    public bool CompactClassic { get; set; }
    public double MaxSideSpinRpm { get; set; }
    public string TrakPath { get; set; } =
        @"C:\Program Files (x86)\Friendly Software\World Tours Golf\3Trak";
    public bool StartBallData { get; set; } = true;
    public double BallDataStartupDelaySeconds { get; set; } = 30;
    public double BallDataConnectTimeoutSeconds { get; set; } = 120;
    /// <summary>
    /// Milliseconds, unlike the second-based delays beside it.
    /// </summary>
    public int WaitForClubDataMs { get; set; } = 250;
    public double MinClubConfidence { get; set; } = 0.5;

    /// <summary>How often the service polls the launch monitor for a completed shot, in milliseconds.</summary>
    public int PollIntervalMs { get; set; } = 50;

    /// <summary>
    /// Pause between disarm and arm, also used before each handedness change; 1500 waits 1.5 s each
    /// time.
    /// </summary>
    public int RearmDelayMs { get; set; } = 1500;
    /// <summary>
    /// Shots slower than this are logged as false triggers and re-armed at once without being sent.
    /// </summary>
    public double LowVelocityThresholdMps { get; set; } = 2.0;
    public double MinSpinConfidence { get; set; } = 0.7;
    public double MaxTotalSpinRpm { get; set; } = 16000;
    public double SideSpinScale { get; set; } = 1.0;
    /// <summary>How often the mock generates a simulated shot (dry-run runner).</summary>
    public double MockShotIntervalSeconds { get; set; } = 15;
}
