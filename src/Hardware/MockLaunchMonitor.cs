/*
 * Fakes a launch monitor on a timer. Arm records the mode and the time, IsBallDetected reports a
 * ball two seconds later, and PollShot returns one random putt or full shot once the configured
 * interval has passed. After each shot the monitor disarms, so callers must Arm again before the
 * next one.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Links.Bridge.Hardware;

/// <summary>
/// Simulated launch monitor for development without hardware. Arming produces a realistic shot a moment later so the full pipeline (detect → ready → swing → shot → server) can be exercised.
/// </summary>
public sealed class MockLaunchMonitor : ILaunchMonitor
{
   private readonly ILogger<MockLaunchMonitor> _logger;
   private readonly TimeSpan _shotInterval;
   private readonly Random _random = new();

   /// <summary>
   /// _armedAt starts the clock for both ball detection and shot timing, and _mode chooses which
   /// kind of shot is generated.
   /// </summary>
   private bool _armed;
   private ArmMode _mode;
   private DateTime _armedAt;
   /// <summary>
   /// Counts every shot returned over the instance's life and is never reset by Arm or Disarm, so
   /// the first shot gets index 1.
   /// </summary>
   private int _shotIndex;

   public string Name => "Mock";

   public MockLaunchMonitor(ILogger<MockLaunchMonitor> logger, TimeSpan shotInterval)
   {
      _logger = logger;
      _shotInterval = shotInterval;
   }

   public bool Initialize()
   {
      _logger.LogInformation("Mock launch monitor ready (shot every {Interval}s while armed)", _shotInterval.TotalSeconds);
      return true;
   }

   public void Arm(ArmMode mode)
   {
      _armed = true;
      _mode = mode;
      _armedAt = DateTime.UtcNow;
      _logger.LogInformation("Mock armed ({Mode})", mode);
   }

   public void Disarm() => _armed = false;

   public void SetHandedness(Handedness handedness)
   {
      _logger.LogInformation("Mock handedness set to {Handedness}", handedness);
   }

   public bool IsBallDetected()
   {
      // A "ball" appears on the tee 2 seconds after arming
      return _armed && (DateTime.UtcNow - _armedAt) > TimeSpan.FromSeconds(2);
   }

   public LaunchMonitorShot? PollShot()
   {
      // Unarmed, or before the interval has passed, the result is null. With a 5 second interval,
      // every poll in the first 5 seconds after Arm yields nothing.
      if (!_armed || DateTime.UtcNow - _armedAt < _shotInterval)
      {
         return null;
      }

      // Clearing the flag first means each Arm yields at most one shot, and later polls return
      // null until the next Arm.
      _armed = false;
      _shotIndex++;
      return _mode == ArmMode.Putting ? MakePutt() : MakeFullShot();
   }

   private LaunchMonitorShot MakeFullShot()
   {
      // Plausible 7-iron-ish shot
      var speed = 52 + _random.NextDouble() * 8;
      // Each value is drawn uniformly from a fixed range: speed 52 to 60, vertical launch 16 to
      // 20, horizontal launch −3 to 3, spin 6500 to 8000 and side −0.2 to 0.2.
      var vla = 16 + _random.NextDouble() * 4;
      var hla = -3 + _random.NextDouble() * 6;
      var spin = 6500 + _random.NextDouble() * 1500;
      var side = -0.2 + _random.NextDouble() * 0.4;

      return new LaunchMonitorShot
      {
         VelocityMps = speed,
         VLaunchDeg = vla,
         HLaunchDeg = hla,
         TotalSpinRpm = spin,
         SpinRifle = 0.05,
         SpinBack = 1.0,
         SpinSide = side,
         SpinConfidence = 0.95,
         TrajectoryConfidence = 0.98,
         ShotIndex = _shotIndex,
         CameraCount = 3,
         ClubData = new LaunchMonitorClubData
         {
            SpeedPreImpactMps = speed / 1.4,
            SpeedPostImpactMps = speed / 1.7,
            HorizPathAngleDeg = hla * 0.6,
            VertPathAngleDeg = -3.5,
            FaceAngleAtImpactDeg = hla * 0.3,
            LateralBallOffsetM = 0.004,
            SpeedConfidence = 0.9,
            PathConfidence = 0.85,
            FaceConfidence = 0.8
         }
      };
   }

   private LaunchMonitorShot MakePutt()
   {
      // Putt speed ranges from 1.5 to 3.5 and horizontal launch from −0.5 to 0.5, while the other
      // fields are fixed and no club data is attached.
      var speed = 1.5 + _random.NextDouble() * 2;
      return new LaunchMonitorShot
      {
         VelocityMps = speed,
         VLaunchDeg = 0.5,
         HLaunchDeg = -0.5 + _random.NextDouble(),
         TotalSpinRpm = 60,
         SpinRifle = 0,
         SpinBack = 1,
         SpinSide = 0,
         SpinConfidence = 0.9,
         TrajectoryConfidence = 0.95,
         ShotIndex = _shotIndex,
         CameraCount = 3
      };
   }

   public void Dispose()
   {
   }
}
