/*
 * Reads the local game version from version.dat, returning 0 if the file is missing or not an
 * integer.
 */
using System.IO;

namespace SoldaLio.Launcher.Services;

public sealed class VersionService
{
    private readonly LauncherPaths _paths;

    public VersionService(LauncherPaths paths)
    {
        _paths = paths;
    }

    public int GetLocalVersion()
    {
        var versionFile = _paths.ResolveGamePath("version.dat");
        if (!File.Exists(versionFile))
        {
            return 0;
        }

        var raw = File.ReadAllText(versionFile).Trim();
        // Whitespace is trimmed first: " 42\n" gives 42, "v42" gives 0.
        return int.TryParse(raw, out var version) ? version : 0;
    }
}
