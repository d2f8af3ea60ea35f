/*
 * Checks running processes against a blacklist and reports the first hit. Scan joins the built-in
 * rules with the rules passed in and drops inactive ones. Then, for every process other than the
 * current one, it gathers the name, main window title, executable path and the product, company
 * and description from the file's version resource. Rules are tried in list order until one
 * matches. Both sides are normalized before comparing, and fields are tried in a fixed order, so
 * the result records which field matched. No state carries over between calls, and each Scan
 * re-reads the process list.
 */
using System.Diagnostics;

namespace SoldaLio.Watchdog;

internal sealed class ProcessScanner
{
    /// <summary>
    /// Built-in rules come before passed-in rules in Scan, so when both match a process, the
    /// built-in rule's label and reason are reported. Name rules using "contains" also catch
    /// renamed or versioned executables.
    /// </summary>
    private readonly List<BlacklistedProcess> _defaultRules = new()
    {
        Rule("cheatengine", "Cheat Engine", "contains", "Memory editor not allowed."),
        Rule("x64dbg", "x64dbg", "exact", "Debugger not allowed."),
        Rule("x32dbg", "x32dbg", "exact", "Debugger not allowed."),
        Rule("ollydbg", "OllyDbg", "exact", "Debugger not allowed."),
        Rule("processhacker", "Process Hacker", "contains", "Process manipulation tool not allowed."),
        Rule("extremeinjector", "Extreme Injector", "contains", "Injector not allowed."),
        Rule("artmoney", "ArtMoney", "contains", "Memory editor not allowed."),
        Rule("autohotkey", "AutoHotkey", "contains", "External macro tool not allowed."),
        Rule("autoit3", "AutoIt", "contains", "External automation tool not allowed."),
        Rule("tinytask", "TinyTask", "contains", "Macro recorder not allowed."),
        Rule("macrorecorder", "Macro Recorder", "contains", "Macro recorder not allowed."),
        Rule("jitbit", "Jitbit Macro Recorder", "contains", "Macro recorder not allowed."),
        Rule("pulover", "Pulover's Macro Creator", "contains", "Macro creator not allowed."),
        Rule("opautoclicker", "OP Auto Clicker", "contains", "Auto clicker not allowed."),
        Rule("autoclicker", "Auto Clicker", "contains", "Auto clicker not allowed."),
        Rule("gsautoclicker", "GS Auto Clicker", "contains", "Auto clicker not allowed."),
        Rule("murgee", "MurGee Auto Clicker", "contains", "Auto clicker not allowed."),
        Rule("maxautoclicker", "Max Auto Clicker", "contains", "Auto clicker not allowed."),
        Rule("fastclicker", "Fast Clicker", "contains", "Auto clicker not allowed."),
        Rule("gmacro", "G Macro", "contains", "Macro tool not allowed."),
        Rule("macrogamer", "MacroGamer", "contains", "Macro tool not allowed."),
        Rule("darkbot", "DarkBot", "contains", "Bot externo no permitido."),
        WindowRule("DarkBot", "DarkBot", "Bot externo no permitido."),
        WindowRule("KekkaPlayer", "KekkaPlayer", "Bot externo no permitido."),
        Rule("xmousebuttoncontrol", "X-Mouse Button Control", "contains", "Mouse macro tool not allowed."),
        Rule("lghub", "Logitech G HUB", "contains", "Peripheral macro software not allowed."),
        Rule("logioptions", "Logi Options", "contains", "Peripheral macro software not allowed."),
        Rule("logioptionsplus", "Logi Options+", "contains", "Peripheral macro software not allowed."),
        Rule("razercentral", "Razer Central", "contains", "Peripheral macro software not allowed."),
        Rule("razersynapse", "Razer Synapse", "contains", "Peripheral macro software not allowed."),
        Rule("corsairicue", "Corsair iCUE", "contains", "Peripheral macro software not allowed."),
        Rule("icue", "Corsair iCUE", "exact", "Peripheral macro software not allowed."),
        Rule("steelseriesgg", "SteelSeries GG", "contains", "Peripheral macro software not allowed."),
        Rule("roccatswarm", "ROCCAT Swarm", "contains", "Peripheral macro software not allowed."),
        ProductRule("Auto Clicker", "Auto Clicker", "Auto clicker not allowed."),
        ProductRule("Macro Recorder", "Macro Recorder", "Macro recorder not allowed."),
        ProductRule("TinyTask", "TinyTask", "Macro recorder not allowed."),
        ProductRule("Logitech G HUB", "Logitech G HUB", "Peripheral macro software not allowed."),
        ProductRule("Logi Options", "Logi Options", "Peripheral macro software not allowed."),
        ProductRule("Razer Synapse", "Razer Synapse", "Peripheral macro software not allowed."),
        ProductRule("Corsair iCUE", "Corsair iCUE", "Peripheral macro software not allowed."),
        ProductRule("SteelSeries GG", "SteelSeries GG", "Peripheral macro software not allowed."),
        CompanyRule("Jitbit", "Jitbit Macro Recorder", "Macro recorder not allowed."),
        CompanyRule("MurGee", "MurGee Macro Tool", "Macro tool not allowed."),
        CompanyRule("AutoHotkey", "AutoHotkey", "External macro tool not allowed.")
    };

    /// <summary>
    /// Returns the first process matched by any enabled rule, or null when no readable process
    /// matches.
    /// </summary>
    public DetectedProcess? Scan(IReadOnlyList<BlacklistedProcess> remoteRules)
    {
        // Materialized once so the Enabled/Action/pattern filter runs once per scan rather than
        // once per process.
        var rules = _defaultRules.Concat(remoteRules).Where(IsRuleEnabled).ToList();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Skips the watchdog itself so its own name or window title cannot trigger a rule.
                if (process.Id == Environment.ProcessId) continue;

                // ProcessName is read without SafeRead, so a process that has already exited
                // throws here and the catch skips it.
                var info = ReadProcessInfo(process);
                // Select is lazy and FirstOrDefault stops at the first non-empty field, so rules
                // after the first hit are never evaluated.
                var match = rules
                    .Select(rule => new { Rule = rule, Field = MatchRule(rule, info) })
                    .FirstOrDefault(item => item.Field != "");

                if (match is not null)
                {
                    return new DetectedProcess
                    {
                        ProcessName = info.Name,
                        ProcessId = process.Id,
                        DisplayName = string.IsNullOrWhiteSpace(match.Rule.DisplayName) ? MatchLabel(match.Rule) : match.Rule.DisplayName,
                        Reason = string.IsNullOrWhiteSpace(match.Rule.Reason) ? "Unauthorized tool detected." : match.Rule.Reason,
                        MatchedBy = match.Field
                    };
                }
            }
            catch
            {
                // A failure on one process skips only that process instead of aborting the whole
                // scan.
                continue;
            }
            finally
            {
                // Runs on continue and on the early return too, so each process examined in the
                // loop has its handle released.
                process.Dispose();
            }
        }

        return null;
    }

    /// <summary>
    /// Window title and module path go through SafeRead because reading them can throw for
    /// processes this one cannot open. Version fields are only read when a path was obtained;
    /// otherwise Product, Company and Description stay "".
    /// </summary>
    private static ProcessInfo ReadProcessInfo(Process process)
    {
        var info = new ProcessInfo
        {
            Name = process.ProcessName,
            WindowTitle = SafeRead(() => process.MainWindowTitle) ?? ""
        };

        var path = SafeRead(() => process.MainModule?.FileName) ?? "";
        info.Path = path;

        if (path != "")
        {
            // A version resource without these fields yields nulls, which become "" so Matches
            // sees an empty value and returns false.
            var version = SafeRead(() => FileVersionInfo.GetVersionInfo(path));
            info.Product = version?.ProductName ?? "";
            info.Company = version?.CompanyName ?? "";
            info.Description = version?.FileDescription ?? "";
        }

        return info;
    }

    /// <summary>
    /// Returns default(T) on any exception, which is null for the reference types used here;
    /// callers coalesce it to "".
    /// </summary>
    private static T? SafeRead<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return default;
        }
    }

    private sealed class ProcessInfo
    {
        public string Name { get; init; } = "";
        public string WindowTitle { get; set; } = "";
        public string Product { get; set; } = "";
        public string Company { get; set; } = "";
        public string Description { get; set; } = "";
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// All three conditions must hold. For example, a rule with Action "log" is dropped, and a rule
    /// with every pattern blank is dropped too, since it could never match.
    /// </summary>
    private static bool IsRuleEnabled(BlacklistedProcess rule)
    {
        return rule.Enabled &&
               string.Equals(rule.Action, "block", StringComparison.OrdinalIgnoreCase) &&
               (rule.Name != "" || rule.WindowTitle != "" || rule.Product != "" || rule.Company != "" || rule.Path != "");
    }

    /// <summary>
    /// Returns a label for the first field that matches, or "" for no match. Only Name honours
    /// rule.Match; the other fields always use "contains". The Product pattern is tried again
    /// against the file description as a last resort, which catches a program whose product name
    /// differs but whose description mentions it.
    /// </summary>
    private static string MatchRule(BlacklistedProcess rule, ProcessInfo info)
    {
        if (rule.Name != "" && Matches(info.Name, rule.Name, rule.Match)) return "name";
        if (rule.WindowTitle != "" && Matches(info.WindowTitle, rule.WindowTitle, "contains")) return "window";
        if (rule.Product != "" && Matches(info.Product, rule.Product, "contains")) return "product";
        if (rule.Company != "" && Matches(info.Company, rule.Company, "contains")) return "company";
        if (rule.Path != "" && Matches(info.Path, rule.Path, "contains")) return "path";
        if (rule.Product != "" && Matches(info.Description, rule.Product, "contains")) return "description";
        return "";
    }

    /// <summary>
    /// Empty values or patterns after normalization never match, so a missing window title or
    /// version field cannot satisfy a rule.
    /// </summary>
    private static bool Matches(string value, string pattern, string matchMode)
    {
        var normalized = Normalize(value);
        var normalizedRule = Normalize(pattern);
        if (normalized == "" || normalizedRule == "") return false;

        // An unrecognized mode falls through to exact equality. For example, "x64dbg.exe"
        // normalizes to "x64dbg" and equals the pattern "x64dbg", while "x64dbg_old.exe"
        // normalizes to "x64dbgold" and does not.
        return matchMode.Trim().ToLowerInvariant() switch
        {
            "contains" => normalized.Contains(normalizedRule, StringComparison.OrdinalIgnoreCase),
            "prefix" => normalized.StartsWith(normalizedRule, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(normalized, normalizedRule, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Fallback order differs from MatchRule: Product and Company come before WindowTitle, and Path
    /// is returned even if empty.
    /// </summary>
    private static string MatchLabel(BlacklistedProcess rule)
    {
        if (rule.Name != "") return rule.Name;
        if (rule.Product != "") return rule.Product;
        if (rule.Company != "") return rule.Company;
        if (rule.WindowTitle != "") return rule.WindowTitle;
        return rule.Path;
    }

    /// <summary>
    /// Lowercases, removes one trailing ".exe", then strips spaces, underscores, hyphens, dots and
    /// parentheses. For example, "Cheat_Engine-7.5.exe" becomes "cheatengine75", which the
    /// "contains" pattern "cheatengine" matches. The ".exe" is removed before dots are stripped, so
    /// "tool.exe" and "tool" normalize alike.
    /// </summary>
    private static string Normalize(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^4];
        }
        return normalized.Replace(" ", "").Replace("_", "").Replace("-", "").Replace(".", "").Replace("(", "").Replace(")", "");
    }

    /// <summary>
    /// Fields not set here keep the BlacklistedProcess defaults, so every built-in rule is enabled
    /// with Action "block".
    /// </summary>
    private static BlacklistedProcess Rule(string name, string displayName, string match, string reason)
    {
        return new BlacklistedProcess
        {
            Name = name,
            DisplayName = displayName,
            Match = match,
            Reason = reason
        };
    }

    /// <summary>
    /// Sets only Product, so the match goes through the "product" check or, failing that, the
    /// "description" check; the default Match value is never consulted.
    /// </summary>
    private static BlacklistedProcess ProductRule(string product, string displayName, string reason)
    {
        return new BlacklistedProcess
        {
            Product = product,
            DisplayName = displayName,
            Reason = reason
        };
    }

    private static BlacklistedProcess WindowRule(string windowTitle, string displayName, string reason)
    {
        return new BlacklistedProcess
        {
            WindowTitle = windowTitle,
            DisplayName = displayName,
            Reason = reason
        };
    }

    private static BlacklistedProcess CompanyRule(string company, string displayName, string reason)
    {
        return new BlacklistedProcess
        {
            Company = company,
            DisplayName = displayName,
            Reason = reason
        };
    }
}
