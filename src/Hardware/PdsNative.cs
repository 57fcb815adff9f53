/*
 * Declares the native entry points of the pdsdll library and the named integer codes passed to and
 * returned from them. Calls use the Cdecl convention. Single values come back through out
 * parameters. Bulk shot data is written into arrays that the caller allocates. Club data is copied
 * through a blittable struct of twelve sequential floats.
 */
using System.Runtime.InteropServices;

namespace Links.Bridge.Hardware;

/// <summary>
/// P/Invoke declarations for the Perfect Dynamics System DLL (pdsdll.dll).
/// </summary>
internal static class PdsNative
{
    /// <summary>
    /// No extension is given, so the runtime probes platform-specific file names such as
    /// pdsdll.dll.
    /// </summary>
    private const string Dll = "pdsdll";

    /// <summary>
    /// The int-returning natives below return plain ints; these named codes give callers something
    /// to compare against.
    /// </summary>
    internal const int True = 1, False = 0, Error = -1;
    /// <summary>
    /// Named values for the int mode argument of pdsdll_arm.
    /// </summary>
    internal const int ModeNormal = 0, ModePutting = 1, ModeSetup = 2, ModeSetupLight = 3, ModeConfig = 4;
    /// <summary>
    /// Right-handed is 1 and left-handed is 0, so a boolean-style "is left" flag cannot be passed
    /// straight through.
    /// </summary>
    internal const int RightHanded = 1, LeftHanded = 0;
    /// <summary>
    /// Named codes for tee detection state.
    /// </summary>
    internal const int TeeSearching = 0, TeeFound = 1, TeeUnknown = 2, TeeFoundMultiball = 3;
    /// <summary>
    /// Named values for the int argument of pdsdll_setgameversion.
    /// </summary>
    internal const int GameVersionSimulator = 0, GameVersionPerform = 1, GameVersionOther = 2;

    // System-config modes
    internal const int SysConfigSaveImages = 11, SysConfigLog = 12, SysConfigDiag = 13;
    /// <summary>
    /// Like the codes above, these go in the mode argument of pdsdll_setsystemconfig or
    /// pdsdll_getsystemconfig, with the setting carried separately in val.
    /// </summary>
    internal const int SysConfigAutoRearm = 21, SysConfigRearmOnError = 22;

    /// <summary>
    /// The string is marshalled as a null-terminated ANSI pointer, and a null string is passed as a
    /// null pointer.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_init([MarshalAs(UnmanagedType.LPStr)] string? pdsAddr);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_deinit();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_connected();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_arm(int mode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_disarm();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_preshot();

    /// <summary>
    /// Waits for the next shot. spinAxis and shotPath must be caller-allocated;
    /// the native side writes them, so Out marshalling copies back.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_shot(
        out double launchAngle,
        out double sliceAngle,
        out double vel,
        out double spinRps,
        [Out] double[] spinAxis,
        [Out] byte[] shotPath,
        out int shotIndex,
        out float spinConfidence,
        out float trajConfidence,
        out int cameraCount);

    /// <summary>
    /// The rawTraj and rawSpin arrays follow the same caller-allocated [Out] rule as pdsdll_shot.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_shotextradata(
        [Out] double[] rawTraj,
        [Out] double[] rawSpin,
        out int ballCount,
        out int validBallCount,
        out double overallConfidence);

    /// <summary>
    /// U1 makes the marshaller read a one-byte native bool; the default would read a four-byte
    /// Win32 BOOL.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool pdsdll_getclubdata(ref TClubData clubData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pdsdll_sethandedness(int handedness);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pdsdll_setgameversion(int gameVersion);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_getteeposition(out float x, out float y, out float z);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_getcameracount();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_getcamerastatus(int camId);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_setsystemconfig(int mode, int val);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_getsystemconfig(int mode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pdsdll_exitballdata();
}

/// <summary>
/// Club data returned by the native DLL. Field order and width must match the native struct exactly
/// (twelve consecutive floats).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct TClubData
{
    /// <summary>
    /// The six measurements come first, in this order, so the struct is 48 bytes; inserting or
    /// reordering fields would misread the native data.
    /// </summary>
    public float SpeedPreImpact;
    public float SpeedPostImpact;
    public float HorizPathAngle;
    public float VertPathAngle;
    public float FaceAngleAtImpact;
    public float LateralBallOffset;

    /// <summary>
    /// The confidence values repeat the six measurements above in the same order, one per
    /// measurement.
    /// </summary>
    public float SpeedPreImpactConf;
    public float SpeedPostImpactConf;
    public float HorizPathAngleConf;
    public float VertPathAngleConf;
    public float FaceAngleAtImpactConf;
    public float LateralBallOffsetConf;
}
