/*
 * Base class for every test class. It builds a LauncherPaths and a LauncherLogger per test and
 * offers helpers to write game files, hash text, describe RequiredFile entries and build zip
 * archives in memory. All tests share the output folder, so the assembly attribute turns off
 * parallel runs. Dispose deletes whatever a test added to that folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Play.Tests;

/// <summary>
/// LauncherPaths roots every service in the test output folder, as Play is rooted in its own. Each
/// test gets that folder as it found it: whatever the test adds there is removed afterwards.
/// </summary>
public abstract class GameRoot : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor body, so the snapshot is taken before Paths
    /// and Logger exist. Anything their constructors create is therefore also deleted in Dispose.
    /// </summary>
    private readonly HashSet<string> _before = Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory).ToHashSet();

    protected GameRoot()
    {
        Paths = new LauncherPaths();
        Logger = new LauncherLogger(Paths);
    }

    protected LauncherPaths Paths { get; }
    protected LauncherLogger Logger { get; }

    protected string Game(string relative) => Paths.ResolveGamePath(relative);

    protected string Write(string relative, string text)
    {
        var path = Game(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex. Sha and the Sha256 that Required sets both use this
    /// form.
    /// </summary>
    protected static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    protected static RequiredFile Required(string path, string text) =>
        new() { Path = path, Size = Encoding.UTF8.GetByteCount(text), Sha256 = Sha(text), Url = "https://patch.test/" + path };

    protected static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var buffer = new MemoryStream();
        // The archive writes its central directory only when disposed, so leaveOpen keeps the
        // buffer usable and ToArray comes after the block.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in files)
            {
                using var entry = new StreamWriter(zip.CreateEntry(name).Open());
                entry.Write(text);
            }
        }
        return buffer.ToArray();
    }

    public virtual void Dispose()
    {
        // Only top-level entries are compared. A folder that existed before the test is kept, even
        // if the test added files inside it.
        foreach (var entry in Directory.EnumerateFileSystemEntries(AppContext.BaseDirectory).Where(entry => !_before.Contains(entry)))
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
            else File.Delete(entry);
        }
    }
}
