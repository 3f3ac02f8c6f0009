using System.Diagnostics.CodeAnalysis;

namespace QuaroRel.Services;

/// <summary>
/// Rules on Windows paths (strings with backslashes, compared ignoring case) that keep the leftover
/// matcher away from system, shared and personal locations. System.IO.Path is not used: it follows
/// the host's rules, not Windows'.
/// </summary>
public static class LeftoverPathSafety
{
    // Container folders that hold many programs' or the user's data, never one program's.
    private static readonly HashSet<string> BroadNames = Set("Program Files", "Program Files (x86)", "Common Files", "ProgramData",
        "Users", "Public", "AppData", "Local", "LocalLow", "Roaming", "Programs", "Start Menu", "Temp", "Documents", "Desktop", "Downloads", "Windows");

    private static readonly HashSet<string> SharedDllNames = Set("Common Files", "Microsoft Shared", "System32", "SysWOW64", "WinSxS");

    private static readonly HashSet<string> SystemSoftwareKeys = Set("Microsoft", "Classes", "Policies", "Windows", "Clients", "RegisteredApplications");

    private static readonly string[] RuntimeMarkers =
        ["redistributable", "vcredist", "vc_redist", "visual c++", ".net", "dotnet", "runtime", "directx", "webview2"];

    // Words that name no particular vendor or product.
    private static readonly HashSet<string> GenericTokens = Set("inc", "llc", "ltd", "corp", "corporation", "company", "software",
        "microsoft", "windows", "program", "programs", "app", "apps", "application", "system", "tools", "update", "unknown", "none");

    public static string Normalize(string? path)
    {
        var value = (path ?? "").Trim().Trim('"').Trim().Replace('/', '\\');
        var unc = value.StartsWith(@"\\", StringComparison.Ordinal);
        while (value.Contains(@"\\", StringComparison.Ordinal))
        {
            value = value.Replace(@"\\", @"\", StringComparison.Ordinal);
        }

        value = value.TrimEnd('\\');
        return unc && value.Length > 0 ? "\\" + value : value;
    }

    public static IReadOnlyList<string> Segments(string? path) =>
        Normalize(path).Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool HasSegment(string? path, string segment) => Segments(path).Any(s => Is(s, segment));

    public static bool PathsEqual(string? a, string? b) => Normalize(a) is { Length: > 0 } left && Is(left, Normalize(b));

    public static bool IsUnder(string? path, string? root) =>
        Normalize(root) is { Length: > 0 } parent && Normalize(path).StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);

    public static bool IsBroadRoot(string? path)
    {
        var segments = WithoutDrive(Segments(path));
        return segments.Count == 0 || BroadNames.Contains(segments[^1]) || (segments.Count == 2 && Is(segments[0], "Users"));
    }

    /// <summary>Windows' own folders, service image paths that run from them, and system registry keys.</summary>
    public static bool IsWindowsSystemPath(string? path)
    {
        var s = Segments(path);
        if (s.Count == 0)
        {
            return false;
        }

        // \SystemRoot\…, %SystemRoot%\… and %windir%\… all start in Windows' own folder.
        if (s[0].Contains("SystemRoot", StringComparison.OrdinalIgnoreCase) || s[0].Contains("%windir%", StringComparison.OrdinalIgnoreCase)
            || s.Any(x => Is(x, "System32") || Is(x, "SysWOW64") || Is(x, "WinSxS")))
        {
            return true;
        }

        if (s[0].EndsWith(':'))
        {
            return s.Count > 1 && (Is(s[1], "Windows")
                || (s.Count > 2 && s[1].StartsWith("Program Files", StringComparison.OrdinalIgnoreCase) && s[2].StartsWith("Windows", StringComparison.OrdinalIgnoreCase)));
        }

        // Registry key paths, with or without their hive.
        var key = s.SkipWhile(x => x.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase) || Is(x, "HKLM") || Is(x, "HKCU")).ToList();
        var vendor = key.Skip(1).SkipWhile(x => Is(x, "WOW6432Node")).FirstOrDefault();
        return key.Count > 0 && (Is(key[0], "SYSTEM") || (Is(key[0], "SOFTWARE") && vendor is not null && SystemSoftwareKeys.Contains(vendor)));
    }

    public static bool IsSharedDllDirectory(string? path) => Segments(path).Any(SharedDllNames.Contains);

    public static bool IsDocumentsPath(string? path) => HasSegment(path, "Documents") || HasSegment(path, "My Documents");

    public static bool LooksLikeRuntime(string? text) =>
        !string.IsNullOrWhiteSpace(text) && RuntimeMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>A vendor folder directly under ProgramData that holds more than one item.</summary>
    public static bool IsGenericProgramDataVendorFolder(string? path, IReadOnlyList<string> childNames) =>
        WithoutDrive(Segments(path)) is { Count: 2 } s && Is(s[0], "ProgramData") && childNames.Count > 1;

    /// <summary>An absolute path that is narrower than a broad root; anything else is no usable location.</summary>
    public static bool IsRecordedInstallLocation([NotNullWhen(true)] string? location) =>
        Normalize(location) is var value && (value.StartsWith(@"\\", StringComparison.Ordinal) || (value.Length >= 2 && value[1] == ':'))
        && !IsBroadRoot(value);

    public static bool TokenIsUseful([NotNullWhen(true)] string? token) =>
        token is not null && Compact(token).Length >= 3 && !GenericTokens.Contains(token.Trim());

    /// <summary>
    /// The name's words stand together in the text, or both read the same without spaces and
    /// punctuation ("AcmeWidget" is "Acme Widget").
    /// </summary>
    public static bool NameMatchesText(string? text, string? name)
    {
        if (string.IsNullOrWhiteSpace(text) || !TokenIsUseful(name))
        {
            return false;
        }

        var words = Words(text);
        var nameWords = Words(name);
        return Compact(text) == Compact(name)
            || Enumerable.Range(0, Math.Max(0, words.Length - nameWords.Length + 1)).Any(i => words.Skip(i).Take(nameWords.Length).SequenceEqual(nameWords));
    }

    public static bool NameMatchesPath(string? path, string? name) =>
        Segments(path).Any(segment => NameMatchesText(segment, name)
            || (segment.LastIndexOf('.') is > 0 and var dot && NameMatchesText(segment[..dot], name)));

    private static bool Is(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> Set(params string[] names) => new(names, StringComparer.OrdinalIgnoreCase);

    private static IReadOnlyList<string> WithoutDrive(IReadOnlyList<string> segments) =>
        segments.Count > 0 && segments[0].EndsWith(':') ? segments.Skip(1).ToList() : segments;

    private static string[] Words(string text) =>
        text.ToLowerInvariant().Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);

    private static string Compact(string text) => string.Concat(text.Where(char.IsLetterOrDigit)).ToLowerInvariant();
}
