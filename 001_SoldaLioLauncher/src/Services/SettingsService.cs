/*
 * Builds launcher settings from a JSON settings file, a DPAPI-encrypted account token file and the
 * game's own config, ini and texture files, and writes changes back to all of them. On load,
 * values read from the game files are the fallback. Several of them (fps, sound, shadows and,
 * unless the JSON holds a valid one, the display mode) always override what the JSON says. On
 * save, the token and JSON are written through temp-file moves. Then the game's Config.cfg,
 * display ini files and sound config are rewritten, and texture or cursor files are swapped in,
 * after first backing up the originals once.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AssetDescriptors;
using SoldaLio.Launcher.Models;

namespace SoldaLio.Launcher.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Shared by every serialize and deserialize call here, so the JSON file is always written
    /// indented and read with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly LauncherPaths _paths;
    /// <summary>
    /// Extra entropy passed to DPAPI on both Protect and Unprotect. Changing the hashed text makes
    /// every existing token file undecryptable, and ReadProtectedAccountToken then returns "".
    /// </summary>
    private static readonly byte[] AccountTokenEntropy = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
        "SoldaLio.Launcher.AccountToken.v1"));

    public SettingsService(LauncherPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The game files are read first so their values can both seed a missing or broken settings
    /// file and override fields of a good one. With no settings file, OverlayGameConfig still
    /// replaces fps, display mode and styles with defaults, keeping only the sound values read from
    /// the game.
    /// </summary>
    public LauncherSettings Load()
    {
        var fallback = ReadGameConfig();
        if (!File.Exists(_paths.SettingsPath))
            return OverlayGameConfig(fallback);

        try
        {
            var text = File.ReadAllText(_paths.SettingsPath);
            var localStoredToken = ReadStoredAccountToken(text);
            // A JSON literal null deserializes to null, and the fallback object itself is then
            // used, so SanitizeSettings copies its fields onto themselves.
            var settings = JsonSerializer.Deserialize<LauncherSettings>(text, JsonOptions) ?? fallback;
            // The encrypted token file wins over any token in the JSON. The plaintext JSON token
            // is used only when no token file exists at all, not when one exists but fails to
            // decrypt.
            var protectedToken = ReadProtectedAccountToken();
            if (!string.IsNullOrWhiteSpace(protectedToken))
            {
                settings.AccountAuthToken = protectedToken;
            }
            else if (!File.Exists(_paths.AccountTokenPath) && !string.IsNullOrWhiteSpace(localStoredToken))
            {
                settings.AccountAuthToken = localStoredToken;
                // Moves a token found only in the JSON into the encrypted file, then rewrites the
                // JSON from the loaded settings so the next load takes the protected path.
                SaveAccountToken(localStoredToken);
                SaveSettingsAtomically(settings);
            }

            // HasPersistedDisplayMode parses the text again, and a parse failure there lands in
            // the catch below like any other failure.
            var hasPersistedDisplayMode = HasPersistedDisplayMode(text);
            SanitizeSettings(settings, fallback, hasPersistedDisplayMode);
            return settings;
        }
        catch
        {
            // The encrypted token does not depend on the settings file, so it is kept and a later
            // save does not delete it.
            fallback.AccountAuthToken = ReadProtectedAccountToken();
            return OverlayGameConfig(fallback);
        }
    }

    /// <summary>
    /// Holds the maintenance lease for the whole write so the game files are not changed while it
    /// is held, and refuses to write while the runtime is running. The JSON and token are written
    /// before the game files, so a failure in SaveToGameConfig leaves launcher state already saved.
    /// </summary>
    public void Save(LauncherSettings settings)
    {
        var maintenance = new InstallationMaintenance(_paths);
        using var lease = maintenance.Acquire();
        maintenance.RequireClosedRuntime();
        SaveState(settings);
        SaveToGameConfig(settings);
    }

    /// <summary>
    /// Persists only launcher-owned state (token file and JSON) without touching game files or
    /// taking the lease.
    /// </summary>
    public void SaveState(LauncherSettings settings)
    {
        SaveAccountToken(settings.AccountAuthToken);
        SaveSettingsAtomically(settings);
    }

    /// <summary>
    /// Reads the raw JSON property by name rather than through the deserialized object, so a token
    /// is found even if the model does not round-trip it. A missing property, a non-string value or
    /// malformed JSON all give "".
    /// </summary>
    private static string ReadStoredAccountToken(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("AccountAuthToken", out var token)
                && token.ValueKind == JsonValueKind.String)
            {
                return token.GetString() ?? "";
            }
        }
        catch
        {
            // Ignore malformed launcher settings.
        }

        return "";
    }

    /// <summary>
    /// Any read or decryption failure, such as a file written under another Windows user, yields ""
    /// rather than throwing, which Load treats the same as no token.
    /// </summary>
    private string ReadProtectedAccountToken()
    {
        if (!File.Exists(_paths.AccountTokenPath))
            return "";

        try
        {
            var encrypted = File.ReadAllBytes(_paths.AccountTokenPath);
            var decrypted = ProtectedData.Unprotect(encrypted, AccountTokenEntropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A blank or whitespace token deletes the token file instead of encrypting an empty string, so
    /// clearing the token in settings signs the account out on disk.
    /// </summary>
    private void SaveAccountToken(string authToken)
    {
        if (string.IsNullOrWhiteSpace(authToken))
        {
            if (File.Exists(_paths.AccountTokenPath))
                File.Delete(_paths.AccountTokenPath);
            return;
        }

        var plain = System.Text.Encoding.UTF8.GetBytes(authToken);
        var encrypted = ProtectedData.Protect(plain, AccountTokenEntropy, DataProtectionScope.CurrentUser);
        WriteBytesAtomically(_paths.AccountTokenPath, encrypted);
        // The plaintext bytes are cleared once the encrypted file is in place. The token string
        // itself stays in the settings object.
        CryptographicOperations.ZeroMemory(plain);
    }

    private void SaveSettingsAtomically(LauncherSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        WriteTextAtomically(_paths.SettingsPath, json);
    }

    /// <summary>
    /// Writes to a uniquely named sibling temp file and moves it over the target, so readers never
    /// see a half-written file. The finally block removes the temp file when the write or the move
    /// throws and leaves nothing behind on success, because the move has already consumed it.
    /// </summary>
    private static void WriteTextAtomically(string path, string contents)
    {
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(temp, contents, new System.Text.UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Same temp-file-then-move scheme as WriteTextAtomically, for the encrypted token bytes.
    /// </summary>
    private static void WriteBytesAtomically(string path, byte[] contents)
    {
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, contents);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// Parses key=integer lines, so section headers like "[Start]" and non-numeric values are
    /// skipped. Keys are matched case-insensitively and the last occurrence wins. If reading the
    /// file throws, it returns plain defaults and skips every probe below. The probes then override
    /// display from the ini cache, read sound, and detect active styles by comparing files.
    /// </summary>
    private LauncherSettings ReadGameConfig()
    {
        var settings = new LauncherSettings();
        var path = ExistingConfigPaths().FirstOrDefault(File.Exists);

        try
        {
            // Without Config.cfg only its keys are skipped; the probes below still run.
            foreach (var line in path is null ? [] : File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                var equals = trimmed.IndexOf('=');
                // equals <= 0 skips lines with no '=' and lines that start with '=', which have no
                // key.
                if (equals <= 0)
                    continue;

                var key = trimmed[..equals].Trim();
                if (!int.TryParse(trimmed[(equals + 1)..].Trim(), out var value))
                    continue;

                if (key.Equals("Fps", StringComparison.OrdinalIgnoreCase))
                    settings.Fps = value;
                else if (key.Equals("FullScreen", StringComparison.OrdinalIgnoreCase))
                    settings.Fullscreen = value == 1;
                else if (key.Equals("ScreenWidth", StringComparison.OrdinalIgnoreCase))
                    settings.ScreenWidth = value;
                else if (key.Equals("ScreenHeight", StringComparison.OrdinalIgnoreCase))
                    settings.ScreenHeight = value;
            }
        }
        catch
        {
            return new LauncherSettings();
        }

        ReadLauncherCacheDisplay(settings);
        ReadClientSound(settings);
        settings.CountEffectStyle = ActiveCountEffectStyle();
        settings.MainCursorStyle = ActiveMainCursorStyle();
        settings.PkCursorStyle = ActivePkCursorStyle();
        settings.ShadowPreset = ActiveShadowPreset();
        return settings;
    }

    /// <summary>
    /// True only when the JSON root is an object with a boolean Fullscreen, a ScreenWidth from 800
    /// to 7680 and a ScreenHeight from 600 to 4320. For example
    /// {"Fullscreen":false,"ScreenWidth":1280,"ScreenHeight":720} passes, while a width of 640
    /// fails, and then the game files' display mode is used instead.
    /// </summary>
    private static bool HasPersistedDisplayMode(string text)
    {
        using var document = JsonDocument.Parse(text);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty("Fullscreen", out var fullscreen) &&
               fullscreen.ValueKind is JsonValueKind.True or JsonValueKind.False &&
               document.RootElement.TryGetProperty("ScreenWidth", out var width) &&
               width.TryGetInt32(out var widthValue) &&
               widthValue >= 800 &&
               widthValue <= 7680 &&
               document.RootElement.TryGetProperty("ScreenHeight", out var height) &&
               height.TryGetInt32(out var heightValue) &&
               heightValue >= 600 &&
               heightValue <= 4320;
    }

    /// <summary>
    /// The game files stay the source of truth for these fields. Whatever the JSON says about fps,
    /// sound, volumes and shadows is discarded on every load.
    /// </summary>
    private static void SanitizeSettings(
        LauncherSettings settings,
        LauncherSettings fallback,
        bool hasPersistedDisplayMode)
    {
        settings.Fps = fallback.Fps;
        if (!hasPersistedDisplayMode)
        {
            settings.Fullscreen = fallback.Fullscreen;
            settings.ScreenWidth = fallback.ScreenWidth;
            settings.ScreenHeight = fallback.ScreenHeight;
        }
        settings.SoundEnabled = fallback.SoundEnabled;
        settings.MusicVolume = fallback.MusicVolume;
        settings.EffectVolume = fallback.EffectVolume;
        settings.ShadowsEnabled = fallback.ShadowsEnabled;
    }

    private static LauncherSettings ApplyDefaultExtraStyles(LauncherSettings settings)
    {
        settings.CountEffectStyle = "Original";
        settings.MainCursorStyle = "Original";
        settings.PkCursorStyle = "Original";
        settings.ShadowPreset = "Shadow-0";
        return settings;
    }

    /// <summary>
    /// Defaults used when there is no usable settings file: 60 fps, fullscreen at the primary
    /// screen size, and the "Original" and "Shadow-0" styles.
    /// </summary>
    private static LauncherSettings OverlayGameConfig(LauncherSettings settings)
    {
        var (screenWidth, screenHeight) = DisplayHelper.GetPrimaryScreenSize();
        settings.Fps = 60;
        settings.Fullscreen = true;
        settings.ScreenWidth = screenWidth;
        settings.ScreenHeight = screenHeight;
        return ApplyDefaultExtraStyles(settings);
    }

    /// <summary>
    /// Config.cfg gets two size pairs. ScreenWidth/ScreenHeight come from ResolveDisplay and
    /// WindowWidth/WindowHeight from ResolveWindowDisplay. For example, windowed 1920x1080 writes
    /// ScreenWidth=1024, ScreenHeight=768, WindowWidth=1920, WindowHeight=1080. The trailing ""
    /// makes the file end with a newline.
    /// </summary>
    private void SaveToGameConfig(LauncherSettings settings)
    {
        var (savedWidth, savedHeight) = ResolveDisplay(settings);
        var (windowWidth, windowHeight) = ResolveWindowDisplay(settings);
        var contents = string.Join(
            Environment.NewLine,
            "[Start]",
            $"Fps={settings.Fps}",
            $"FullScreen={(settings.Fullscreen ? 1 : 0)}",
            $"ScreenWidth={savedWidth}",
            $"ScreenHeight={savedHeight}",
            $"WindowWidth={windowWidth}",
            $"WindowHeight={windowHeight}",
            "");

        foreach (var path in ExistingConfigPaths())
        {
            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
                continue;

            // A config in the game root is always written, creating its directory if needed.
            // Configs elsewhere are written only if their directory already exists.
            var isGameRootConfig = directory.Equals(_paths.GameRoot, StringComparison.OrdinalIgnoreCase);
            if (!isGameRootConfig && !Directory.Exists(directory))
                continue;

            Directory.CreateDirectory(directory);
            File.WriteAllText(path, contents);
        }

        SaveGameDisplayMode(settings);
        SaveClientSound(settings);
        SaveExtraUiTextures(settings);
    }

    private IEnumerable<string> ExistingConfigPaths()
    {
        yield return _paths.ResolveGamePath("Config.cfg");
    }

    /// <summary>
    /// MusicSwitch is inverted: 0 means sound on. Keys are matched without regard to section.
    /// </summary>
    private void ReadClientSound(LauncherSettings settings)
    {
        var path = ClientSoundConfigPaths().FirstOrDefault(File.Exists);
        if (path is null)
            return;

        try
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                var equals = trimmed.IndexOf('=');
                if (equals <= 0)
                    continue;

                var key = trimmed[..equals].Trim();
                if (!int.TryParse(trimmed[(equals + 1)..].Trim(), out var value))
                    continue;

                if (key.Equals("MusicRecord", StringComparison.OrdinalIgnoreCase))
                    settings.MusicVolume = value;
                else if (key.Equals("EffectRecord", StringComparison.OrdinalIgnoreCase))
                    settings.EffectVolume = value;
                else if (key.Equals("MusicSwitch", StringComparison.OrdinalIgnoreCase))
                    settings.SoundEnabled = value == 0;
                else if (key.Equals("ShadowRecord", StringComparison.OrdinalIgnoreCase))
                    settings.ShadowsEnabled = value != 0;
            }

            // Zero music and zero effect volume count as sound off, so a save with sound enabled
            // but both volumes at 0 reads back as disabled.
            if (settings.MusicVolume <= 0 && settings.EffectVolume <= 0)
                settings.SoundEnabled = false;
        }
        catch
        {
            // Keep the values read so far.
        }
    }

    /// <summary>
    /// Only the first existing root that has a display ini is used, and within a root
    /// DefaultGameSetup.ini is tried before GameSetUp.ini. A size below 800x600, or a missing key
    /// that reads as 0, leaves the size unchanged. A missing FullScrType (-1) leaves fullscreen
    /// unchanged.
    /// </summary>
    private void ReadLauncherCacheDisplay(LauncherSettings settings)
    {
        var roots = LauncherCachePaths()
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            var cacheSettings = DisplayConfigPaths(root).FirstOrDefault(File.Exists);
            if (cacheSettings is null)
                continue;

            var width = ReadIniNumber(cacheSettings, "ScrWidth", 0);
            var height = ReadIniNumber(cacheSettings, "ScrHeight", 0);
            if (width >= 800 && height >= 600)
            {
                settings.ScreenWidth = width;
                settings.ScreenHeight = height;
            }

            var fullscreenType = ReadIniNumber(cacheSettings, "FullScrType", -1);
            if (fullscreenType >= 0)
                settings.Fullscreen = fullscreenType == 1;
            return;
        }
    }

    private void SaveGameDisplayMode(LauncherSettings settings)
    {
        var (width, height) = ResolveWindowDisplay(settings);
        // ScreenModeRecord is "2" for fullscreen or exactly 1024x768 and "1" otherwise. For
        // example, windowed 1280x720 gives mode "1" with FullScrType "0". Both ini files are
        // written under each root, and are created if absent.
        var mode = settings.Fullscreen || width == 1024 && height == 768 ? "2" : "1";
        foreach (var root in LauncherCachePaths())
        {
            foreach (var path in DisplayConfigPaths(root))
            {
                var lines = File.Exists(path)
                    ? File.ReadAllLines(path).ToList()
                    : new List<string>();

                UpsertIniString(lines, "ScreenMode", "ScreenModeRecord", mode);
                UpsertIniString(lines, "ScreenMode", "FullScrType", settings.Fullscreen ? "1" : "0");
                UpsertIniString(lines, "ScreenMode", "ScrWidth", width.ToString());
                UpsertIniString(lines, "ScreenMode", "ScrHeight", height.ToString());
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllLines(path, lines);
            }
        }
    }

    /// <summary>
    /// 800x600 is kept as is even in fullscreen. Fullscreen otherwise uses the clamped size.
    /// Windowed sizes larger than 1024x768 in either dimension become 1024x768, and smaller
    /// windowed sizes pass through unclamped, for example 640x480 stays 640x480.
    /// </summary>
    private static (int Width, int Height) ResolveDisplay(LauncherSettings settings)
    {
        if (settings.ScreenWidth == 800 && settings.ScreenHeight == 600)
            return (800, 600);

        if (settings.Fullscreen)
            return ResolveWindowDisplay(settings);

        if (settings.ScreenWidth > 1024 || settings.ScreenHeight > 768)
            return (1024, 768);

        return (settings.ScreenWidth, settings.ScreenHeight);
    }

    /// <summary>
    /// Clamps to 800..7680 by 600..4320, the same ranges HasPersistedDisplayMode accepts. For
    /// example, 640x2000 becomes 800x2000.
    /// </summary>
    private static (int Width, int Height) ResolveWindowDisplay(LauncherSettings settings)
    {
        var width = Math.Clamp(settings.ScreenWidth, 800, 7680);
        var height = Math.Clamp(settings.ScreenHeight, 600, 4320);
        return (width, height);
    }

    /// <summary>
    /// Disabled sound writes both volumes as 0 and MusicSwitch=1. Only sound files that already
    /// exist are updated; none is created.
    /// </summary>
    private void SaveClientSound(LauncherSettings settings)
    {
        var music = settings.SoundEnabled ? Math.Clamp(settings.MusicVolume, 0, 100) : 0;
        var effect = settings.SoundEnabled ? Math.Clamp(settings.EffectVolume, 0, 100) : 0;

        foreach (var path in ClientSoundConfigPaths())
        {
            if (!File.Exists(path))
                continue;

            var lines = File.ReadAllLines(path).ToList();
            UpsertIniValue(lines, "MusicRecord", music.ToString());
            UpsertIniValue(lines, "EffectRecord", effect.ToString());
            UpsertIniValue(lines, "MusicSwitch", settings.SoundEnabled ? "0" : "1");
            UpsertIniValue(lines, "ShadowRecord", settings.ShadowsEnabled ? "1" : "0");
            File.WriteAllLines(path, lines);
        }
    }

    private void SaveExtraUiTextures(LauncherSettings settings)
    {
        ApplyCountEffectStyle(settings.CountEffectStyle);
        ApplyCursorStyles(settings.MainCursorStyle, settings.PkCursorStyle);
        ApplyShadowPreset(settings.ShadowPreset);
    }

    /// <summary>
    /// The current digit textures in both the effect folder and its Count subfolder, plus
    /// countbz.dds, are backed up once before any change. "Original" restores them from that
    /// backup. Any other style is used as a subfolder name, for example "Count-3" copies
    /// CountB/Count-3/countb0..9.dds over both sets, leaving countbz.dds as it is. A style whose
    /// folder is absent changes nothing.
    /// </summary>
    private void ApplyCountEffectStyle(string style)
    {
        var countDir = _paths.ResolveGamePath(Path.Combine("c3", "effect", "CountB"));
        if (!Directory.Exists(countDir))
            return;

        var backupDir = Path.Combine(_paths.DataDirectory, "settings-backup", "CountB");
        var runtimeCountDir = Path.Combine(countDir, "Count");
        for (var i = 0; i <= 9; i++)
        {
            var name = $"countb{i}.dds";
            BackupFileOnce(Path.Combine(countDir, name), Path.Combine(backupDir, name));
            BackupFileOnce(Path.Combine(runtimeCountDir, name), Path.Combine(backupDir, "Count", name));
        }
        BackupFileOnce(Path.Combine(countDir, "countbz.dds"), Path.Combine(backupDir, "countbz.dds"));

        if (style.Equals("Original", StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i <= 9; i++)
            {
                var name = $"countb{i}.dds";
                CopyFileForce(Path.Combine(backupDir, name), Path.Combine(countDir, name));
                CopyFileForce(Path.Combine(backupDir, "Count", name), Path.Combine(runtimeCountDir, name));
            }
            CopyFileForce(Path.Combine(backupDir, "countbz.dds"), Path.Combine(countDir, "countbz.dds"));
            return;
        }

        var source = Path.Combine(countDir, style);
        if (!Directory.Exists(source))
            return;

        for (var i = 0; i <= 9; i++)
        {
            var name = $"countb{i}.dds";
            var path = Path.Combine(source, name);
            CopyFileIfDifferent(path, Path.Combine(countDir, name));
            CopyFileIfDifferent(path, Path.Combine(runtimeCountDir, name));
        }
    }

    /// <summary>
    /// The main and PK cursors are handled independently, each written to two file names. For
    /// example, main style "Cursor-4" copies Normal4.ani over Normal.ani and Normal-Cursor.ani. A
    /// style that is neither "Original" nor "Cursor-n" leaves that cursor's files untouched.
    /// </summary>
    private void ApplyCursorStyles(string mainStyle, string pkStyle)
    {
        var cursorDir = _paths.ResolveGamePath(Path.Combine("data", "Cursor"));
        if (!Directory.Exists(cursorDir))
            return;

        var backupDir = Path.Combine(_paths.DataDirectory, "settings-backup", "Cursor");
        var mainA = Path.Combine(cursorDir, "Normal.ani");
        var mainB = Path.Combine(cursorDir, "Normal-Cursor.ani");
        var pkA = Path.Combine(cursorDir, "pk.ani");
        var pkB = Path.Combine(cursorDir, "pk-Cursor.ani");
        BackupFileOnce(mainA, Path.Combine(backupDir, "Normal.ani"));
        BackupFileOnce(mainB, Path.Combine(backupDir, "Normal-Cursor.ani"));
        BackupFileOnce(pkA, Path.Combine(backupDir, "pk.ani"));
        BackupFileOnce(pkB, Path.Combine(backupDir, "pk-Cursor.ani"));

        if (mainStyle.Equals("Original", StringComparison.OrdinalIgnoreCase))
        {
            CopyFileForce(Path.Combine(backupDir, "Normal.ani"), mainA);
            CopyFileForce(Path.Combine(backupDir, "Normal-Cursor.ani"), mainB);
        }
        else if (TryParseStyleIndex(mainStyle, "Cursor", out var mainIndex))
        {
            var source = Path.Combine(cursorDir, $"Normal{mainIndex}.ani");
            CopyFileIfDifferent(source, mainA);
            CopyFileIfDifferent(source, mainB);
        }

        if (pkStyle.Equals("Original", StringComparison.OrdinalIgnoreCase))
        {
            CopyFileForce(Path.Combine(backupDir, "pk.ani"), pkA);
            CopyFileForce(Path.Combine(backupDir, "pk-Cursor.ani"), pkB);
        }
        else if (TryParseStyleIndex(pkStyle, "Cursor", out var pkIndex))
        {
            var source = Path.Combine(cursorDir, $"PK{pkIndex}.ani");
            CopyFileIfDifferent(source, pkA);
            CopyFileIfDifferent(source, pkB);
        }
    }

    /// <summary>
    /// "Shadow-0" prefers orignalShadow.dds from the game folder and falls back to the launcher's
    /// backup of simpleShadow.dds. "Shadow-n" with n &gt; 0 copies Shadow-n.dds. Unparseable names
    /// and n &lt;= 0 do nothing.
    /// </summary>
    private void ApplyShadowPreset(string preset)
    {
        var shadowDir = _paths.ResolveGamePath(Path.Combine("data", "pic", "Shadow"));
        if (!Directory.Exists(shadowDir))
            return;

        var backupDir = Path.Combine(_paths.DataDirectory, "settings-backup", "Shadow");
        var target = Path.Combine(shadowDir, "simpleShadow.dds");
        BackupFileOnce(target, Path.Combine(backupDir, "simpleShadow.dds"));

        if (preset.Equals("Shadow-0", StringComparison.OrdinalIgnoreCase))
        {
            var original = Path.Combine(shadowDir, "orignalShadow.dds");
            if (File.Exists(original))
                CopyFileIfDifferent(original, target);
            else
                CopyFileForce(Path.Combine(backupDir, "simpleShadow.dds"), target);
            return;
        }

        if (!TryParseStyleIndex(preset, "Shadow", out var index) || index <= 0)
            return;

        CopyFileIfDifferent(Path.Combine(shadowDir, $"Shadow-{index}.dds"), target);
    }

    /// <summary>
    /// Detects the active style by byte-comparing the live countb0.dds with each Count-1..Count-9
    /// folder's copy. The first match wins and no match means "Original". Only digit 0 is checked.
    /// </summary>
    private string ActiveCountEffectStyle()
    {
        var countDir = _paths.ResolveGamePath(Path.Combine("c3", "effect", "CountB"));
        var originalFirst = Path.Combine(countDir, "countb0.dds");
        for (var i = 1; i <= 9; i++)
        {
            var candidateDir = Path.Combine(countDir, $"Count-{i}");
            if (FilesMatch(originalFirst, Path.Combine(candidateDir, "countb0.dds")))
                return $"Count-{i}";
        }

        return "Original";
    }

    /// <summary>
    /// Returns "Cursor-n" for the first of Normal1..Normal10.ani identical to Normal.ani, matching
    /// the names ApplyCursorStyles parses.
    /// </summary>
    private string ActiveMainCursorStyle()
    {
        var cursorDir = _paths.ResolveGamePath(Path.Combine("data", "Cursor"));
        var original = Path.Combine(cursorDir, "Normal.ani");
        for (var i = 1; i <= 10; i++)
        {
            if (FilesMatch(original, Path.Combine(cursorDir, $"Normal{i}.ani")))
                return $"Cursor-{i}";
        }

        return "Original";
    }

    private string ActivePkCursorStyle()
    {
        var cursorDir = _paths.ResolveGamePath(Path.Combine("data", "Cursor"));
        var original = Path.Combine(cursorDir, "pk.ani");
        for (var i = 1; i <= 10; i++)
        {
            if (FilesMatch(original, Path.Combine(cursorDir, $"PK{i}.ani")))
                return $"Cursor-{i}";
        }

        return "Original";
    }

    /// <summary>
    /// "Shadow-0" is checked before the numbered presets, so a numbered file identical to
    /// orignalShadow.dds still reports "Shadow-0". Presets beyond 37 are never detected and report
    /// "Shadow-0".
    /// </summary>
    private string ActiveShadowPreset()
    {
        var shadowDir = _paths.ResolveGamePath(Path.Combine("data", "pic", "Shadow"));
        var target = Path.Combine(shadowDir, "simpleShadow.dds");
        if (FilesMatch(target, Path.Combine(shadowDir, "orignalShadow.dds")))
            return "Shadow-0";

        for (var i = 1; i <= 37; i++)
        {
            if (FilesMatch(target, Path.Combine(shadowDir, $"Shadow-{i}.dds")))
                return $"Shadow-{i}";
        }

        return "Shadow-0";
    }

    /// <summary>
    /// Keeps the first copy seen. Once a backup exists it is never refreshed, which lets "Original"
    /// restore the files as they were before any style was applied through this code. A missing
    /// source creates no backup.
    /// </summary>
    private static void BackupFileOnce(string source, string backup)
    {
        if (!File.Exists(source) || File.Exists(backup))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        File.Copy(source, backup, overwrite: false);
    }

    private static void CopyFileForce(string source, string target)
    {
        if (!File.Exists(source))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
    }

    private static void CopyFileIfDifferent(string source, string target)
    {
        if (!File.Exists(source))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: true);
    }

    /// <summary>
    /// Missing files never match. Comparing lengths first avoids reading both files in full when
    /// their sizes differ.
    /// </summary>
    private static bool FilesMatch(string first, string second)
    {
        if (!File.Exists(first) || !File.Exists(second))
            return false;

        var firstInfo = new FileInfo(first);
        var secondInfo = new FileInfo(second);
        if (firstInfo.Length != secondInfo.Length)
            return false;

        return File.ReadAllBytes(first).SequenceEqual(File.ReadAllBytes(second));
    }

    /// <summary>
    /// The prefix match ignores case, so "cursor-7" yields 7. A non-numeric suffix returns false
    /// with index 0, and "Shadow--1" parses to -1.
    /// </summary>
    private static bool TryParseStyleIndex(string value, string prefix, out int index)
    {
        index = 0;
        var marker = prefix + "-";
        return value.StartsWith(marker, StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(value[marker.Length..], out index);
    }

    /// <summary>
    /// Yields the single client sound file path, resolved under the game folder.
    /// </summary>
    private IEnumerable<string> ClientSoundConfigPaths()
    {
        yield return _paths.ResolveGamePath(Port.T1(Port.R10(0x35), Port.R66(0x3e), Port.R21(0x3b), Port.R299(0x3e)));
    }

    private IEnumerable<string> LauncherCachePaths()
    {
        yield return _paths.GameRoot;
    }

    /// <summary>
    /// Order matters to readers: ReadLauncherCacheDisplay takes the first existing file, while
    /// SaveGameDisplayMode writes both.
    /// </summary>
    private static IEnumerable<string> DisplayConfigPaths(string root)
    {
        var iniDirectory = Path.Combine(root, "ini");
        yield return Path.Combine(iniDirectory, "DefaultGameSetup.ini");
        yield return Path.Combine(iniDirectory, "GameSetUp.ini");
    }

    /// <summary>
    /// Ignores sections and replaces only the first line starting with "key=", keeping its
    /// indentation. A line written as "key = value", with a space before '=', does not match, so a
    /// new line is appended instead.
    /// </summary>
    private static void UpsertIniValue(List<string> lines, string key, string value)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            if (!trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                continue;

            var indentLength = line.Length - trimmed.Length;
            var indent = indentLength > 0 ? line[..indentLength] : "";
            lines[i] = indent + key + "=" + value;
            return;
        }

        lines.Add(key + "=" + value);
    }

    /// <summary>
    /// Stray copies of the key outside the target section are removed first. If the section is
    /// missing, it is appended with a blank separator line when the file does not already end in
    /// one. Otherwise the first in-section occurrence is replaced, or the key is inserted just
    /// before the next section header, or at the end.
    /// </summary>
    private static void UpsertIniString(List<string> lines, string section, string key, string value)
    {
        var sectionHeader = "[" + section + "]";
        RemoveIniKeyOutsideSection(lines, section, key);
        var sectionIndex = lines.FindIndex(line => line.Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase));
        if (sectionIndex < 0)
        {
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                lines.Add("");
            lines.Add(sectionHeader);
            lines.Add(key + "=" + value);
            return;
        }

        var insertIndex = lines.Count;
        for (var i = sectionIndex + 1; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                insertIndex = i;
                break;
            }

            if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                var indentLength = lines[i].Length - lines[i].TrimStart().Length;
                var indent = indentLength > 0 ? lines[i][..indentLength] : "";
                lines[i] = indent + key + "=" + value;
                return;
            }
        }

        lines.Insert(insertIndex, key + "=" + value);
    }

    /// <summary>
    /// Lines before any header have section "", so keys there are removed too. Indexes are removed
    /// from last to first so the earlier ones stay valid as the list shrinks.
    /// </summary>
    private static void RemoveIniKeyOutsideSection(List<string> lines, string allowedSection, string key)
    {
        var currentSection = "";
        var removeIndexes = new List<int>();
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                currentSection = trimmed.Trim('[', ']');
                continue;
            }

            if (!currentSection.Equals(allowedSection, StringComparison.OrdinalIgnoreCase)
                && trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            {
                removeIndexes.Add(i);
            }
        }

        for (var i = removeIndexes.Count - 1; i >= 0; i--)
            lines.RemoveAt(removeIndexes[i]);
    }

    /// <summary>
    /// Ignores sections and returns the first parseable value for the key. A missing file, no
    /// parseable match or a read error all give the fallback. Each call rereads the file.
    /// </summary>
    private static int ReadIniNumber(string path, string key, int fallback)
    {
        try
        {
            if (!File.Exists(path))
                return fallback;

            foreach (var rawLine in File.ReadLines(path))
            {
                var trimmed = rawLine.Trim();
                var equals = trimmed.IndexOf('=');
                if (equals <= 0)
                    continue;

                var name = trimmed[..equals].Trim();
                if (!string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (int.TryParse(trimmed[(equals + 1)..].Trim(), out var value))
                    return value;
            }
        }
        catch
        {
            return fallback;
        }

        return fallback;
    }
}
