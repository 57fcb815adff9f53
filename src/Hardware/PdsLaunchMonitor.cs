/*
 * Adapts the native ball-data SDK, reached through p/invoke, to the launch monitor interface.
 * Initialize runs a fixed sequence: install the dll resolver, make sure balldata is running,
 * initialize and connect the SDK, then arm in config mode and require at least one live camera.
 * Arm, Disarm and SetHandedness then pass straight through, and PollShot reads a ready shot and
 * may wait briefly for club data. Dispose tears the SDK down only if its init succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Links.Bridge.Hardware;

/// <summary>
/// 3Trak Ball Data SDK (pdsdll) implementation of <see cref="ILaunchMonitor"/>.
/// </summary>
public sealed class PdsLaunchMonitor : ILaunchMonitor
{
   private readonly ILogger<PdsLaunchMonitor> _logger;
   private readonly BridgeOptions _options;

   /// <summary>
   /// _initialized is set right after pdsdll_init succeeds and gates Dispose. _startedBallData is
   /// true only when this instance launched balldata, and it drives both the startup delay and the
   /// exit call at shutdown.
   /// </summary>
   private bool _initialized;
   private bool _startedBallData;

   public string Name => "3Trak (pdsdll)";

   /// <summary>
   /// These buffers are handed to the native calls on every poll and overwritten each time. Their
   /// values are copied out before PollShot returns, so the arrays themselves never leave the
   /// class.
   /// </summary>
   private readonly double[] _spinAxis = new double[3];
   private readonly byte[] _shotPath = new byte[512];
   private readonly double[] _rawTraj = new double[4];
   private readonly double[] _rawSpin = new double[4];

   public PdsLaunchMonitor(ILogger<PdsLaunchMonitor> logger, BridgeOptions options)
   {
      _logger = logger;
      _options = options;
   }

   public bool Initialize()
   {
      // Register the resolver before the first p/invoke so pdsdll.dll is found in _options.TrakPath
      NativeResolver.Register(_options.TrakPath);

      try
      {
         // This step uses only Process and File APIs and runs before any SDK call, so a missing
         // dll first shows up at pdsdll_init.
         if (!EnsureBallDataRunning())
         {
            return false;
         }

         if (_startedBallData && _options.BallDataStartupDelaySeconds > 0)
         {
            _logger.LogInformation("Waiting {Seconds}s for balldata camera init...", _options.BallDataStartupDelaySeconds);
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(_options.BallDataStartupDelaySeconds));
         }

         if (PdsNative.pdsdll_init(null) != PdsNative.True)
         {
            _logger.LogError("pdsdll_init failed — is 3Trak correctly installed at {Path}?", _options.TrakPath);
            return false;
         }
         _initialized = true;

         if (!WaitForConnection())
         {
            _logger.LogError("Could not connect to balldata.exe within {Seconds}s", _options.BallDataConnectTimeoutSeconds);
            return false;
         }

         PdsNative.pdsdll_setgameversion(_options.GameVersion);
         // Arming in config mode happens before the camera queries below, and later Arm calls
         // replace it with putting or normal mode.
         PdsNative.pdsdll_setsystemconfig(PdsNative.SysConfigRearmOnError, PdsNative.True);
         PdsNative.pdsdll_arm(PdsNative.ModeConfig);

         var cameraCount = PdsNative.pdsdll_getcameracount();
         if (cameraCount < 1)
         {
            _logger.LogError("No cameras available — cannot arm");
            return false;
         }

         var liveCameras = 0;
         // A camera counts as live unless its status is Error. With 3 cameras and one in error,
         // the log shows 2/3 and initialization succeeds; it fails only when every camera reports
         // an error.
         for (var id = 0; id < cameraCount; id++)
         {
            if (PdsNative.pdsdll_getcamerastatus(id) != PdsNative.Error)
            {
               liveCameras++;
            }
         }

         _logger.LogInformation("3Trak initialized: {Live}/{Total} cameras live, gameVersion={GameVersion}, path={Path}", liveCameras, cameraCount, _options.GameVersion, _options.TrakPath);
         if (liveCameras == 0)
         {
            _logger.LogError("All cameras report errors — cannot arm");
            return false;
         }

         return true;
      }
      catch (DllNotFoundException ex)
      {
         _logger.LogError("pdsdll.dll not found (looked in {Path} and next to the exe): {Error}", _options.TrakPath, ex.Message);
         return false;
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "3Trak initialization failed");
         return false;
      }
   }

   private bool EnsureBallDataRunning()
   {
      // Processes are matched by name without the .exe extension, so an instance started outside
      // this bridge also counts.
      if (Process.GetProcessesByName("balldata").Length > 0)
      {
         _logger.LogInformation("balldata.exe already running");
         return true;
      }

      if (!_options.StartBallData)
      {
         _logger.LogError("balldata.exe is not running and Bridge:StartBallData is disabled");
         return false;
      }

      var exe = Path.Combine(_options.TrakPath, "balldata.exe");
      if (!File.Exists(exe))
      {
         _logger.LogError("balldata.exe not found at {Path} — 3Trak is not installed on this machine", exe);
         return false;
      }

      _logger.LogInformation("Starting {Exe}", exe);
      Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _options.TrakPath });
      _startedBallData = true;
      return true;
   }

   private bool WaitForConnection()
   {
      // Polls every 500 ms until the deadline. A 10 second timeout gives about 20 checks, and a
      // zero or negative timeout fails without checking at all.
      var deadline = DateTime.UtcNow.AddSeconds(_options.BallDataConnectTimeoutSeconds);
      while (DateTime.UtcNow < deadline)
      {
         if (PdsNative.pdsdll_connected() == PdsNative.True)
         {
            _logger.LogInformation("Connected to balldata.exe");
            return true;
         }
         System.Threading.Thread.Sleep(500);
      }
      return false;
   }

   public void Arm(ArmMode mode)
   {
      PdsNative.pdsdll_arm(mode == ArmMode.Putting ? PdsNative.ModePutting : PdsNative.ModeNormal);
      _logger.LogInformation("Armed ({Mode})", mode);
   }

   public void Disarm()
   {
      PdsNative.pdsdll_disarm();
      _logger.LogDebug("Disarmed");
   }

   public void SetHandedness(Handedness handedness)
   {
      PdsNative.pdsdll_sethandedness(handedness == Handedness.Right ? PdsNative.RightHanded : PdsNative.LeftHanded);
      _logger.LogInformation("Handedness set to {Handedness}", handedness);
   }

   public bool IsBallDetected()
   {
      // The tee coordinates are discarded. Both the single-ball and the multi-ball tee status
      // count as a detected ball.
      var status = PdsNative.pdsdll_getteeposition(out _, out _, out _);
      return status == PdsNative.TeeFound || status == PdsNative.TeeFoundMultiball;
   }

   public LaunchMonitorShot? PollShot()
   {
      // The out values and buffers are used only when the SDK reports True; any other result means
      // no shot, and null is returned.
      var ready = PdsNative.pdsdll_shot(out var vla, out var hla, out var velocity, out var totalSpinRps, _spinAxis, _shotPath, out var shotIdx, out var spinConfidence, out var trajectoryConfidence, out var cameraCount);
      if (ready != PdsNative.True)
      {
         return null;
      }

      // A near-zero velocity is only logged, and the shot is still returned as read.
      if (velocity < 0.01)
      {
         _logger.LogWarning("Shot signaled with ~zero velocity (possible shared-memory race) — idx {Index}", shotIdx);
      }

      // This extra data feeds only the debug log and is not part of the returned shot.
      PdsNative.pdsdll_shotextradata(_rawTraj, _rawSpin, out var rawBallCount, out var validRawBallCount, out _);
      _logger.LogDebug("Extra shot data: balls {Balls} ({Valid} valid), path {Path}", rawBallCount, validRawBallCount, ReadShotPath());

      // Spin axis indexes 0, 1 and 2 map to rifle, side and back. Spin is converted by 60, so 120
      // rev/s becomes 7200 rpm. Club data is fetched last, so PollShot can block for up to
      // WaitForClubDataMs.
      return new LaunchMonitorShot
      {
         VelocityMps = velocity,
         VLaunchDeg = vla,
         HLaunchDeg = hla,
         // the SDK returns spin in revs/s; golf spin units are revs/min
         TotalSpinRpm = totalSpinRps * 60,
         SpinRifle = _spinAxis[0],
         SpinSide = _spinAxis[1],
         SpinBack = _spinAxis[2],
         SpinConfidence = spinConfidence,
         TrajectoryConfidence = trajectoryConfidence,
         ShotIndex = shotIdx,
         CameraCount = cameraCount,
         ClubData = TryGetClubData()
      };
   }

   private LaunchMonitorClubData? TryGetClubData()
   {
      // A zero or negative wait turns club data off without any SDK call.
      if (_options.WaitForClubDataMs <= 0)
      {
         return null;
      }

      // Club data is computed shortly after the ball shot, so wait for it
      var deadline = DateTime.UtcNow.AddMilliseconds(_options.WaitForClubDataMs);
      // The struct is passed by ref and refilled on each attempt. Polling every 25 ms, a 200 ms
      // wait allows about eight tries.
      var club = new TClubData();
      while (DateTime.UtcNow < deadline)
      {
         if (PdsNative.pdsdll_getclubdata(ref club))
         {
            // Zero pre-impact speed confidence is read as no club data for this shot, and it ends
            // the wait at once instead of retrying.
            if (club.SpeedPreImpactConf <= 0f)
            {
               _logger.LogDebug("Club data not available for this shot (confidence 0)");
               return null;
            }

            return new LaunchMonitorClubData
            {
               SpeedPreImpactMps = club.SpeedPreImpact,
               SpeedPostImpactMps = club.SpeedPostImpact,
               HorizPathAngleDeg = club.HorizPathAngle,
               VertPathAngleDeg = club.VertPathAngle,
               FaceAngleAtImpactDeg = club.FaceAngleAtImpact,
               LateralBallOffsetM = club.LateralBallOffset,
               SpeedConfidence = club.SpeedPreImpactConf,
               PathConfidence = club.HorizPathAngleConf,
               FaceConfidence = club.FaceAngleAtImpactConf
            };
         }
         System.Threading.Thread.Sleep(25);
      }

      _logger.LogDebug("Club data not ready within {Ms}ms — sending ball data only", _options.WaitForClubDataMs);
      return null;
   }

   private string ReadShotPath()
   {
      // The path is NUL-terminated; if no zero byte is found, all 512 bytes are decoded.
      var len = Array.IndexOf(_shotPath, (byte)0);
      return Encoding.ASCII.GetString(_shotPath, 0, len < 0 ? _shotPath.Length : len);
   }

   public void Dispose()
   {
      // Nothing native is set up until pdsdll_init succeeds, so before that shutdown calls are
      // skipped; after it they run even when Initialize failed later.
      if (!_initialized)
      {
         return;
      }

      try
      {
         PdsNative.pdsdll_disarm();
         // balldata is closed only when this instance started it, so a process that was already
         // running is left alone.
         if (_startedBallData)
         {
            PdsNative.pdsdll_exitballdata();
         }
         PdsNative.pdsdll_deinit();
         _logger.LogInformation("3Trak shut down");
      }
      catch (Exception ex)
      {
         _logger.LogWarning(ex, "Error during 3Trak shutdown");
      }
   }
}

/// <summary>
/// Resolves the 3Trak native dll from the configured TrakPath.
/// </summary>
internal static class NativeResolver
{
   /// <summary>
   /// _searchDirectory is read each time a library is resolved, so a later Register call changes
   /// where the resolver looks. _registered makes sure the resolver is installed only once, because
   /// an assembly accepts a single resolver.
   /// </summary>
   private static string? _searchDirectory;
   private static bool _registered;

   internal static void Register(string searchDirectory)
   {
      _searchDirectory = searchDirectory;
      if (_registered)
      {
         return;
      }
      _registered = true;

      NativeLibrary.SetDllImportResolver(typeof(NativeResolver).Assembly, (libraryName, _, _) =>
      {
         if (_searchDirectory != null)
         {
            // This resolver serves every DllImport in the assembly and appends .dll to the
            // requested name. Returning IntPtr.Zero hands the lookup back to the runtime's default
            // search, which can still find a dll placed next to the exe.
            var candidate = Path.Combine(_searchDirectory, libraryName + ".dll");
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
               return handle;
            }
         }
         return IntPtr.Zero;
      });
   }
}
