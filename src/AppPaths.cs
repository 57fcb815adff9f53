/*
 * Builds fixed paths under the machine-wide common application data folder for settings, the
 * license token, a sim id file and logs; EnsureCreated makes only the root and logs folders.
 */
using System;
using System.IO;

namespace Links.Bridge;

/// <summary>Central location for mutable state (settings, license token, logs), ProgramData\Links.</summary>
public static class AppPaths
{
    public static readonly string DataRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Links");

    public static readonly string LogsDir = Path.Combine(DataRoot, "logs");
    public static readonly string SettingsFile = Path.Combine(DataRoot, "settings.json");
    public static readonly string LicenseTokenFile = Path.Combine(DataRoot, "license.token");
    public static readonly string SimIdFile = Path.Combine(DataRoot, "simid.txt");

    /// <summary>
    /// Repeat calls do no harm, since CreateDirectory leaves existing folders as they are.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(LogsDir);
    }
}
