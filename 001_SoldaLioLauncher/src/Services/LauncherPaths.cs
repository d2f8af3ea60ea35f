/*
 * Derives every launcher directory from the application base directory, passes each to
 * SelfUpdateTransaction.EnsureSafePath, and only then creates the data, logs and patch folders.
 * ResolveGamePath turns a manifest-relative path into a full path that must stay inside GameRoot.
 */
using SoldaLio.Runtime;

namespace SoldaLio.Launcher.Services;

public sealed class LauncherPaths
{
    public LauncherPaths()
    {
        GameRoot = AppContext.BaseDirectory;
        DataDirectory = Path.Combine(GameRoot, "launcher-data");
        LogsDirectory = Path.Combine(GameRoot, "launcher-logs");
        PatchDirectory = Path.Combine(GameRoot, ".patch");
        SelfUpdateTransaction.EnsureSafePath(GameRoot);
        SelfUpdateTransaction.EnsureSafePath(DataDirectory);
        SelfUpdateTransaction.EnsureSafePath(LogsDirectory);
        SelfUpdateTransaction.EnsureSafePath(PatchDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(PatchDirectory);
    }

    public string GameRoot { get; }
    public string DataDirectory { get; }
    public string LogsDirectory { get; }
    public string PatchDirectory { get; }
    public string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public string AccountTokenPath => Path.Combine(DataDirectory, "account-token.dat");
    /// <summary>
    /// Recomputed on every read from the current UTC date, so a running launcher moves to a new
    /// file after UTC midnight.
    /// </summary>
    public string CurrentLogPath => Path.Combine(LogsDirectory, $"launcher-{DateTime.UtcNow:yyyy-MM-dd}.log");

    /// <summary>
    /// Both slash styles become the platform separator and "..", once resolved, must stay inside
    /// the root: with root C:\Game, "data/../x.exe" gives C:\Game\x.exe, while "../x.exe" throws.
    /// The root gets a trailing separator, so a sibling like C:\GameOld, or "." resolving to
    /// C:\Game itself, is rejected.
    /// </summary>
    public string ResolveGamePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidOperationException("Manifest file path must be relative to the game directory.");
        }

        relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var combined = Path.GetFullPath(Path.Combine(GameRoot, relativePath));
        var root = Path.GetFullPath(GameRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!combined.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Manifest file path escapes the game directory.");
        }

        return combined;
    }
}
