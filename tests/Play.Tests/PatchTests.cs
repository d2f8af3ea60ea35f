/*
 * Checks the patching path in five tests. PatchTransaction installs from a staged package or from
 * per-file downloads, repairs a corrupt file, and leaves originals intact when cancelled midway.
 * PatchService downloads and installs a package end to end, and IntegrityService reports missing,
 * resized and changed files. Each test lays out game files with GameRoot helpers, builds a
 * manifest of RequiredFile entries, then checks file contents, the local version and, in several
 * tests, the patch folder.
 */
using System.Net;
using System.Security.Cryptography;
using SoldaLio.Launcher.Models;
using SoldaLio.Launcher.Services;

namespace Play.Tests;

public sealed class PatchTests : GameRoot
{
    /// <summary>
    /// Only the version and the required files are set here; the tests add DeletedFiles and Package
    /// themselves where needed.
    /// </summary>
    private static LauncherManifest Manifest(int version, params RequiredFile[] files) =>
        new() { LatestVersion = version, RequiredFiles = files.ToList() };

    /// <summary>
    /// Passed as the download delegate when every file must come from the package, so any call to
    /// it fails the test.
    /// </summary>
    private static Task NoDownload(RequiredFile file, string destination, CancellationToken token) =>
        throw new InvalidOperationException("No download expected: " + file.Path);

    /// <summary>
    /// Writes the zip into the patch folder and describes it with its real length and uppercase
    /// SHA-256, so the package's own size and hash checks match.
    /// </summary>
    private (string Path, PatchPackage Package) StagePackage(byte[] zip)
    {
        var path = Path.Combine(Paths.PatchDirectory, "patch-test.zip");
        File.WriteAllBytes(path, zip);
        return (path, new PatchPackage { Url = "https://patch.test/p.zip", Size = zip.Length, Sha256 = Convert.ToHexString(SHA256.HashData(zip)) });
    }

    [Fact]
    public async Task APackageUpdatesFilesAndVersionAndRemovesDeletedFiles()
    {
        Write("data/a.dat", "old a");
        Write("version.dat", "1");
        Write("old.dat", "gone soon");
        var manifest = Manifest(2, Required("data/a.dat", "new a"), Required("version.dat", "2"));
        manifest.DeletedFiles.Add("old.dat");
        var (zipPath, package) = StagePackage(Zip(("data/a.dat", "new a"), ("version.dat", "2")));
        manifest.Package = package;

        // The staged zip path is passed in, so the package itself is not downloaded.
        await new PatchTransaction(Paths, Logger).InstallAsync(manifest, zipPath, NoDownload, new Recorder<double>(), CancellationToken.None);

        Assert.Equal("new a", File.ReadAllText(Game("data/a.dat")));
        Assert.Equal(2, new VersionService(Paths).GetLocalVersion());
        Assert.False(File.Exists(Game("old.dat")));
        // A new transaction sees nothing pending, so the install left nothing for recovery.
        Assert.False(new PatchTransaction(Paths, Logger).HasPending);
        Assert.Empty(Directory.EnumerateDirectories(Paths.PatchDirectory));
    }

    [Fact]
    public async Task ACorruptFileIsRepairedThroughTheDelegate()
    {
        Write("data/a.dat", "corrupted");
        Write("data/b.dat", "fine");
        var fetched = new List<string>();

        // With no zip path, files are fetched one at a time through the delegate. b.dat already
        // has the expected bytes, so only a.dat is requested.
        await new PatchTransaction(Paths, Logger).InstallAsync(
            Manifest(0, Required("data/a.dat", "repaired"), Required("data/b.dat", "fine")),
            null,
            (file, destination, _) => { fetched.Add(file.Path); return File.WriteAllTextAsync(destination, "repaired"); },
            new Recorder<double>(),
            CancellationToken.None);

        Assert.Equal(["data/a.dat"], fetched);
        Assert.Equal("repaired", File.ReadAllText(Game("data/a.dat")));
    }

    [Fact]
    public async Task AFailureWhilePuttingFilesInPlaceLeavesTheOriginalBytes()
    {
        Write("data/a.dat", "original a");
        Write("data/b.dat", "original b");
        using var cancel = new CancellationTokenSource();
        // The first file is in place when the report past 70 % stops the install.
        var progress = new Recorder<double>(value => { if (value > 70) cancel.Cancel(); });

        // Calling Cancel inside Report makes the install throw. ThrowsAnyAsync also accepts
        // subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new PatchTransaction(Paths, Logger).InstallAsync(
            Manifest(0, Required("data/a.dat", "new a"), Required("data/b.dat", "new b")),
            null,
            (file, destination, _) => File.WriteAllTextAsync(destination, file.Path == "data/a.dat" ? "new a" : "new b"),
            progress,
            cancel.Token));

        // a.dat had already been put in place when the cancel came, so seeing its original bytes
        // shows the install rolled it back.
        Assert.Equal("original a", File.ReadAllText(Game("data/a.dat")));
        Assert.Equal("original b", File.ReadAllText(Game("data/b.dat")));
        Assert.False(new PatchTransaction(Paths, Logger).HasPending);
    }

    [Fact]
    public async Task UpdateOrRepairInstallsAServedPackageEndToEnd()
    {
        Write("data/a.dat", "old a");
        Write("version.dat", "1");
        var zip = Zip(("data/a.dat", "new a"), ("version.dat", "2"));
        var manifest = Manifest(2, Required("data/a.dat", "new a"), Required("version.dat", "2"));
        manifest.Package = new PatchPackage { Url = "https://patch.test/p.zip", Size = zip.Length, Sha256 = Convert.ToHexString(SHA256.HashData(zip)) };
        // Every request gets the zip bytes, and handler.Calls later shows the package was fetched
        // exactly once.
        var handler = new AnswerHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(zip) });
        var service = new PatchService(handler.Client(), Paths, new IntegrityService(Paths, Logger), Logger);

        // forcePackage asks for the package even though per-file fetching exists. No progress is
        // reported because the argument is null.
        var result = await service.UpdateOrRepairAsync(manifest, forcePackage: true, null, CancellationToken.None);

        Assert.True(result.IsClean);
        Assert.Equal(2, result.CheckedFiles);
        Assert.Equal("new a", File.ReadAllText(Game("data/a.dat")));
        Assert.Equal(2, new VersionService(Paths).GetLocalVersion());
        Assert.Equal(1, handler.Calls);
        // The package downloaded for version 2 is not left in the patch folder after the install.
        Assert.False(File.Exists(Path.Combine(Paths.PatchDirectory, "patch-2.zip")));
    }

    [Fact]
    public async Task IntegrityNamesMissingResizedAndChangedFiles()
    {
        Write("a.dat", "abc");
        Write("b.dat", "abcd");
        Write("c.dat", "xyz");
        // missing.dat is absent. a.dat is 3 bytes against an expected 2, so it has a size issue.
        // b.dat matches at 4 bytes but differs in content, so it has a hash issue. c.dat matches
        // fully. That makes four checked files and three issues, in manifest order.
        var manifest = Manifest(0, Required("missing.dat", "m"), Required("a.dat", "ab"), Required("b.dat", "abce"), Required("c.dat", "xyz"));

        var result = await new IntegrityService(Paths, Logger).CheckAsync(manifest, null, CancellationToken.None);

        Assert.Equal(4, result.CheckedFiles);
        Assert.Equal(["missing.dat:missing", "a.dat:size", "b.dat:hash"], result.Issues.Select(issue => $"{issue.File.Path}:{issue.Status}"));
    }
}
