/*
 * Data types for the launcher's JSON exchanges with its server (signed manifest, session and asset
 * keys, sign-in polling, status, security checks, process rules, reports), plus local records: the
 * settings object, the patch journal and the scan and integrity results. Most types are plain
 * property bags whose initializers supply the value when the JSON omits a field. LauncherSettings
 * is the exception: every setter normalizes its input before storing it, so a value read back can
 * differ from the one assigned. AssetKeyResponse.Clear and SessionResponse.Dispose blank and drop
 * key material. JsonIgnore keeps locally set fields out of serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SoldaLio.Launcher.Services;
using SoldaLio.Watchdog;

namespace SoldaLio.Launcher.Models;

public sealed class AssetKeyResponse
{
    public string ManifestSha256 { get; set; } = "";
    public List<AssetKeyGrant> Keys { get; set; } = [];

    /// <summary>
    /// Blanks each grant's KeyBase64 before emptying the list, so grant objects still referenced
    /// elsewhere no longer carry key text; a null list returns early and null entries are skipped.
    /// </summary>
    public void Clear()
    {
        if (Keys is null)
        {
            return;
        }

        foreach (var key in Keys)
        {
            if (key is not null)
            {
                key.KeyBase64 = "";
            }
        }

        Keys.Clear();
    }
}

public sealed class AssetKeyGrant
{
    public string Path { get; set; } = "";
    public string KeyId { get; set; } = "";
    public string ContentId { get; set; } = "";
    public string KeyBase64 { get; set; } = "";
}

public sealed class ManifestEnvelope
{
    /// <summary>
    /// These initializers apply only when the envelope JSON omits the field.
    /// </summary>
    public string Algorithm { get; set; } = "Ed25519";
    public string KeyId { get; set; } = "dev-2026";
    public string PayloadBase64 { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class LauncherManifest
{
    public int LatestVersion { get; set; }
    public int MinimumVersion { get; set; }
    public LauncherUpdateInfo? Launcher { get; set; }
    public string ServerName { get; set; } = "SoldaLio";
    public string LaunchExecutable { get; set; } = "conquerloader.exe";
    /// <summary>
    /// Falls back to 2 when the manifest omits the field.
    /// </summary>
    public int MaxClients { get; set; } = 2;
    public LinkSet Links { get; set; } = new();
    public LauncherSecuritySettings Security { get; set; } = new();
    public PatchPackage? Package { get; set; }
    public List<string> DeletedFiles { get; set; } = [];
    public List<RequiredFile> RequiredFiles { get; set; } = [];
    public List<NewsItem> News { get; set; } = [];

    /// <summary>
    /// JsonIgnore means this is never read from or written to JSON, so code must fill it after
    /// parsing; it stays empty on a freshly deserialized manifest.
    /// </summary>
    [JsonIgnore]
    public string VerifiedEnvelopeJson { get; set; } = "";
}

public sealed class LinkSet
{
    public string Website { get; set; } = "https://conquer.example";
    public string Discord { get; set; } = "https://discord.gg/example-invite";
    public string Support { get; set; } = "https://discord.gg/example-invite";
    public string Store { get; set; } = "https://conquer.example/store.php";
    public string Ranking { get; set; } = "https://conquer.example/ranking.php";
}

public sealed class LauncherSecuritySettings
{
    public bool ProcessScanEnabled { get; set; } = true;
    public List<BlacklistedProcess> ProcessBlacklist { get; set; } = [];
}

public sealed class ProcessRulesResponse
{
    public bool Ok { get; set; }
    public List<BlacklistedProcess> Rules { get; set; } = [];
    public string Message { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

public sealed class ProcessScanResult
{
    /// <summary>
    /// Computed on every read, and Detections has no setter, so callers fill the existing list with
    /// Add rather than replacing it.
    /// </summary>
    public bool IsClean => Detections.Count == 0;
    public List<DetectedProcess> Detections { get; } = [];
}

public sealed class IntegrityIssue
{
    /// <summary>
    /// Init-only, so an issue's file, status and details are fixed once it is constructed.
    /// </summary>
    public RequiredFile File { get; init; } = new();
    public string Status { get; init; } = "unknown";
    public string Details { get; init; } = "";
}

public sealed class IntegrityResult
{
    public int CheckedFiles { get; set; }
    /// <summary>
    /// True until the first issue is added; CheckedFiles is counted separately, so 0 checked files
    /// with no issues also reads as clean.
    /// </summary>
    public bool IsClean => Issues.Count == 0;
    public List<IntegrityIssue> Issues { get; } = [];
}

/// <summary>
/// Settings bound through ObservableObject; values assigned by the UI or by deserialization go
/// through the same clamps and name checks below.
/// </summary>
public sealed class LauncherSettings : ViewModels.ObservableObject
{
    private int _fps = 60;
    private int _screenWidth = 1920;
    private int _screenHeight = 1080;
    private bool _fullscreen = true;
    private bool _soundEnabled = true;
    private int _musicVolume = 50;
    private int _effectVolume = 80;
    private bool _shadowsEnabled = true;
    private string _cursorStyle = "Classic";
    private string _shadowStyle = "Original";
    private string _countEffectStyle = "Original";
    private string _mainCursorStyle = "Original";
    private string _pkCursorStyle = "Original";
    private string _shadowPreset = "Shadow-0";
    private string _language = "es";
    private int _maxClients = 2;
    private string _accountAuthToken = "";
    private string _accountUsername = "";
    private bool _accountVipActive;
    private int _accountVipLevel;
    private int _accountMaxClients;
    private string _accountAuthExpiresAt = "";
    private string _characterName = "";
    private int _characterLevel;
    private string _characterClass = "";
    private long _characterGold;
    private int _characterCps;
    private int _characterPk;
    private string _characterMap = "";
    private bool _characterOnline;
    private int? _characterPlayMinutes;

    public int Fps
    {
        get => _fps;
        // Clamped to 30..200, so 500 is stored as 200 and 10 as 30.
        set => SetProperty(ref _fps, Math.Clamp(value, 30, 200));
    }

    public int ScreenWidth
    {
        get => _screenWidth;
        set
        {
            // The Resolution notification is raised only when SetProperty returns true, after
            // clamping to 640..7680; assigning 100 stores 640.
            if (SetProperty(ref _screenWidth, Math.Clamp(value, 640, 7680)))
            {
                OnPropertyChanged(nameof(Resolution));
            }
        }
    }

    public int ScreenHeight
    {
        get => _screenHeight;
        set
        {
            if (SetProperty(ref _screenHeight, Math.Clamp(value, 480, 4320)))
            {
                OnPropertyChanged(nameof(Resolution));
            }
        }
    }

    /// <summary>
    /// The getter formats the two dimensions, e.g. "1920x1080". The setter splits on 'x' or 'X':
    /// "1280X720" sets 1280 and 720, while "1280", "1280x720x1" or "abcx720" are ignored and leave
    /// both dimensions unchanged.
    /// </summary>
    public string Resolution
    {
        get => $"{ScreenWidth}x{ScreenHeight}";
        set
        {
            var parts = value.Split(['x', 'X']);
            if (parts.Length != 2
                || !int.TryParse(parts[0], out var width)
                || !int.TryParse(parts[1], out var height))
            {
                return;
            }

            // Each dimension still passes its own clamp, so "100x100" becomes 640x480.
            ScreenWidth = width;
            ScreenHeight = height;
            // Raised even when neither dimension changed, e.g. "100x100" assigned while already at
            // 640x480, so bindings re-read the normalized "640x480" instead of keeping the
            // rejected text.
            OnPropertyChanged(nameof(Resolution));
        }
    }

    public bool Fullscreen
    {
        get => _fullscreen;
        set => SetProperty(ref _fullscreen, value);
    }

    public bool SoundEnabled
    {
        get => _soundEnabled;
        set => SetProperty(ref _soundEnabled, value);
    }

    public int MusicVolume
    {
        get => _musicVolume;
        set => SetProperty(ref _musicVolume, Math.Clamp(value, 0, 100));
    }

    public int EffectVolume
    {
        get => _effectVolume;
        set => SetProperty(ref _effectVolume, Math.Clamp(value, 0, 100));
    }

    public bool ShadowsEnabled
    {
        get => _shadowsEnabled;
        set => SetProperty(ref _shadowsEnabled, value);
    }

    public string CursorStyle
    {
        get => _cursorStyle;
        // Case-insensitive match that stores the canonical spelling: "raven" becomes "Raven", and
        // an unknown name becomes "Classic".
        set => SetProperty(ref _cursorStyle, NormalizeSetting(value, "Classic", "Raven"));
    }

    public string ShadowStyle
    {
        get => _shadowStyle;
        set => SetProperty(ref _shadowStyle, NormalizeSetting(value, "Original", "Raven"));
    }

    public string CountEffectStyle
    {
        get => _countEffectStyle;
        // Accepts "Count-1" through "Count-9" or "Original"; anything else becomes "Original".
        set => SetProperty(ref _countEffectStyle, NormalizeNumberedSetting(value, "Count", 1, 9, "Original"));
    }

    public string MainCursorStyle
    {
        get => _mainCursorStyle;
        set => SetProperty(ref _mainCursorStyle, NormalizeNumberedSetting(value, "Cursor", 1, 10, "Original"));
    }

    public string PkCursorStyle
    {
        get => _pkCursorStyle;
        set => SetProperty(ref _pkCursorStyle, NormalizeNumberedSetting(value, "Cursor", 1, 10, "Original"));
    }

    public string ShadowPreset
    {
        get => _shadowPreset;
        // The fallback "Shadow-0" is also the first name in the range, so "Shadow-0" through
        // "Shadow-37" are accepted.
        set => SetProperty(ref _shadowPreset, NormalizeNumberedSetting(value, "Shadow", 0, 37, "Shadow-0"));
    }

    public string Language
    {
        get => _language;
        // Null, empty or whitespace falls back to "es"; other text is stored as given, without a
        // check against a list.
        set => SetProperty(ref _language, string.IsNullOrWhiteSpace(value) ? "es" : value);
    }

    /// <summary>
    /// Not serialized, so it keeps its default of 2 until code assigns it; Math.Max keeps it at 1
    /// or more.
    /// </summary>
    [JsonIgnore]
    public int MaxClients
    {
        get => _maxClients;
        set => SetProperty(ref _maxClients, Math.Max(1, value));
    }

    /// <summary>
    /// JsonIgnore keeps the token out of serialized settings; null is stored as "".
    /// </summary>
    [JsonIgnore]
    public string AccountAuthToken
    {
        get => _accountAuthToken;
        set => SetProperty(ref _accountAuthToken, value ?? "");
    }

    public string AccountUsername
    {
        get => _accountUsername;
        set => SetProperty(ref _accountUsername, value ?? "");
    }

    public bool AccountVipActive
    {
        get => _accountVipActive;
        set => SetProperty(ref _accountVipActive, value);
    }

    public int AccountVipLevel
    {
        get => _accountVipLevel;
        // Negative levels are stored as 0; the character counters below use the same floor.
        set => SetProperty(ref _accountVipLevel, Math.Max(0, value));
    }

    public int AccountMaxClients
    {
        get => _accountMaxClients;
        set => SetProperty(ref _accountMaxClients, Math.Max(0, value));
    }

    public string AccountAuthExpiresAt
    {
        get => _accountAuthExpiresAt;
        set => SetProperty(ref _accountAuthExpiresAt, value ?? "");
    }

    public string CharacterName
    {
        get => _characterName;
        set => SetProperty(ref _characterName, value ?? "");
    }

    public int CharacterLevel
    {
        get => _characterLevel;
        set => SetProperty(ref _characterLevel, Math.Max(0, value));
    }

    public string CharacterClass
    {
        get => _characterClass;
        set => SetProperty(ref _characterClass, value ?? "");
    }

    public long CharacterGold
    {
        get => _characterGold;
        set => SetProperty(ref _characterGold, Math.Max(0, value));
    }

    public int CharacterCps
    {
        get => _characterCps;
        set => SetProperty(ref _characterCps, Math.Max(0, value));
    }

    public int CharacterPk
    {
        get => _characterPk;
        set => SetProperty(ref _characterPk, Math.Max(0, value));
    }

    public string CharacterMap
    {
        get => _characterMap;
        set => SetProperty(ref _characterMap, value ?? "");
    }

    public bool CharacterOnline
    {
        get => _characterOnline;
        set => SetProperty(ref _characterOnline, value);
    }

    public int? CharacterPlayMinutes
    {
        get => _characterPlayMinutes;
        // Null stays null; negative minutes become 0.
        set => SetProperty(ref _characterPlayMinutes, value is null ? null : Math.Max(0, value.Value));
    }

    /// <summary>
    /// Returns the canonical casing of either defaultValue or the matching allowed value, compared
    /// case-insensitively. Null, whitespace and unrecognized input all return defaultValue, which
    /// is checked first, so the caller need not list it among the allowed values.
    /// </summary>
    private static string NormalizeSetting(string? value, string defaultValue, params string[] allowedValues)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        if (string.Equals(value, defaultValue, StringComparison.OrdinalIgnoreCase))
        {
            return defaultValue;
        }

        foreach (var allowedValue in allowedValues)
        {
            if (string.Equals(value, allowedValue, StringComparison.OrdinalIgnoreCase))
            {
                return allowedValue;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Builds "prefix-n" for each n from min to max inclusive and compares case-insensitively. With
    /// ("Cursor", 1, 10): "cursor-3" returns "Cursor-3", while "Cursor-03", "Cursor-11" and "Cursor
    /// 3" return the default, because only the exact generated spelling matches.
    /// </summary>
    private static string NormalizeNumberedSetting(string? value, string prefix, int min, int max, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        if (string.Equals(value, defaultValue, StringComparison.OrdinalIgnoreCase))
        {
            return defaultValue;
        }

        for (var number = min; number <= max; number++)
        {
            var candidate = $"{prefix}-{number}";
            if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return defaultValue;
    }
}

public sealed class LauncherStatusResponse
{
    public bool Ok { get; set; }
    public string ServerName { get; set; } = "SoldaLio";
    public int OnlinePlayers { get; set; }
    public int RegisteredAccounts { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Holds key material, so whoever receives it should dispose it once the launch no longer needs the
/// keys.
/// </summary>
public sealed class SessionResponse : IDisposable
{
    public bool Ok { get; set; }
    public string Token { get; set; } = "";
    public int ExpiresIn { get; set; }
    public int MaxClients { get; set; }
    public string AccountUsername { get; set; } = "";
    public AssetKeyResponse? AssetKeys { get; set; }
    /// <summary>
    /// Not serialized, so a deserialized response has no context until code attaches one.
    /// </summary>
    [JsonIgnore]
    public AssetLaunchContext? AssetContext { get; set; }
    public string Message { get; set; } = "";

    /// <summary>
    /// Disposes the launch context, then blanks the keys; both are nulled, so a second Dispose does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        AssetContext?.Dispose();
        AssetContext = null;
        AssetKeys?.Clear();
        AssetKeys = null;
    }
}

public sealed class LauncherAuthStartResponse
{
    public bool Ok { get; set; }
    public string RequestToken { get; set; } = "";
    public string AuthUrl { get; set; } = "";
    public int ExpiresIn { get; set; }
    public string Message { get; set; } = "";
}

public sealed class LauncherAuthStatusResponse
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    public string AuthToken { get; set; } = "";
    /// <summary>
    /// Kept as the raw string and not parsed here; null when the server sends none.
    /// </summary>
    public string? ExpiresAt { get; set; }
    public LauncherAuthAccount Account { get; set; } = new();
    public string Message { get; set; } = "";
}

public sealed class LauncherAuthAccount
{
    public int Uid { get; set; }
    public string Username { get; set; } = "";
    public int VipLevel { get; set; }
    public bool VipActive { get; set; }
    public string? VipExpiresAt { get; set; }
    /// <summary>
    /// Defaults to 2 when the account JSON omits the field.
    /// </summary>
    public int MaxClients { get; set; } = 2;
    public LauncherAuthCharacter? Character { get; set; }
}

public sealed class LauncherAuthCharacter
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public string ClassName { get; set; } = "";
    public long Gold { get; set; }
    public int Cps { get; set; }
    public int Pk { get; set; }
    public string Map { get; set; } = "";
    public bool Online { get; set; }
    public int? PlayMinutes { get; set; }
}

public sealed class LauncherReport
{
    public string Event { get; set; } = "";
    public string Severity { get; set; } = "info";
    public string HwidHash { get; set; } = "";
    public int LocalVersion { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// The empty collection expression creates an empty Dictionary, so callers can add entries
    /// without a null check.
    /// </summary>
    public Dictionary<string, string> Context { get; set; } = [];
}

/// <summary>
/// Journal of a patch run: each entry records a path's size and hash before and after, plus a
/// Delete flag.
/// </summary>
public sealed class PatchJournal
{
    /// <summary>
    /// Format 1 and State "prepared" are the values for a newly created journal, or for JSON that
    /// omits them.
    /// </summary>
    public int Format { get; set; } = 1;
    public string Root { get; set; } = "";
    public string State { get; set; } = "prepared";
    public List<PatchJournalEntry> Entries { get; set; } = [];
}

public sealed class PatchJournalEntry
{
    public string Path { get; set; } = "";
    /// <summary>
    /// When this is false the OriginalSize and OriginalHash fields carry no data.
    /// </summary>
    public bool OriginalExists { get; set; }
    public long OriginalSize { get; set; }
    public string OriginalHash { get; set; } = "";
    public long NewSize { get; set; }
    public string NewHash { get; set; } = "";
    public bool Delete { get; set; }
}

public sealed class RequiredFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class PatchPackage
{
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Type { get; set; } = "zip";
}

public sealed class LauncherUpdateInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string UpdaterUrl { get; set; } = "";
    public string UpdaterSha256 { get; set; } = "";
    public long UpdaterSize { get; set; }
}

public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class SecurityCheckResponse
{
    public bool Ok { get; set; }
    public bool Allowed { get; set; }
    public string Reason { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ExpiresAt { get; set; }
}
