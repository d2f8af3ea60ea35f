/*
 * Plain data shapes for the watchdog: a rule-list response, the blacklist rule, a detected-process
 * result, a report with severity and string context, and a runtime manifest listing required files
 * by path, size, SHA-256 and critical flag, plus an integrity finding record. ProcessScanner
 * consumes BlacklistedProcess rules and produces DetectedProcess; the manifest types bind to
 * camelCase JSON keys through explicit property names.
 */
using System.Text.Json.Serialization;

namespace SoldaLio.Watchdog;

internal sealed class ProcessRulesResponse
{
    public bool Ok { get; set; }
    public List<BlacklistedProcess> Rules { get; set; } = new();
    public string Message { get; set; } = "";
}

/// <summary>
/// Defaults make a rule active and blocking; ProcessScanner keeps a rule only if Enabled is true,
/// Action equals "block" ignoring case, and at least one of Name, WindowTitle, Product, Company or
/// Path is non-empty.
/// </summary>
public sealed class BlacklistedProcess
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Only applied to Name; ProcessScanner treats "contains" and "prefix" specially and any other
    /// value as a whole-string comparison.
    /// </summary>
    public string Match { get; set; } = "exact";
    public string WindowTitle { get; set; } = "";
    public string Product { get; set; } = "";
    public string Company { get; set; } = "";
    public string Path { get; set; } = "";
    public string Reason { get; set; } = "Unauthorized tool detected.";
    public string Action { get; set; } = "block";
    public bool Enabled { get; set; } = true;
}

public sealed class DetectedProcess
{
    public string ProcessName { get; init; } = "";
    public int ProcessId { get; init; }
    public string DisplayName { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Holds the field that hit: "name", "window", "product", "company", "path" or "description".
    /// </summary>
    public string MatchedBy { get; init; } = "";
}

internal sealed class LauncherReport
{
    public int LocalVersion { get; set; }
    public string Event { get; set; } = "";
    public string Severity { get; set; } = "info";
    public string HwidHash { get; set; } = "";
    public string Message { get; set; } = "";
    public Dictionary<string, string> Context { get; set; } = new();
}

internal sealed class RuntimeManifest
{
    [JsonPropertyName("requiredFiles")]
    public List<RequiredFileSnapshot> RequiredFiles { get; set; } = new();
}

internal sealed class RequiredFileSnapshot
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    /// <summary>
    /// Defaults to true, so an entry whose JSON omits "critical" counts as critical.
    /// </summary>
    [JsonPropertyName("critical")]
    public bool Critical { get; set; } = true;
}

internal sealed record IntegrityIssue(string Path, string Status, string Details);
