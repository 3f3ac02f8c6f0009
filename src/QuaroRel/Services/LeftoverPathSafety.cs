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
    private static readonly HashSet<string> BroadNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Program Files", "Program Files (x86)", "Common Files", "ProgramData", "Users", "Public", "AppData",
        "Local", "LocalLow", "Roaming", "Programs", "Start Menu", "Temp", "Documents", "Desktop", "Downloads", "Windows"
    };

    private static readonly HashSet<string> SharedDllNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Common Files", "Microsoft Shared", "System32", "SysWOW64", "WinSxS"
    };

    private static readonly HashSet<string> SystemSoftwareKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft", "Classes", "Policies", "Windows", "Clients", "RegisteredApplications"
    };

    private static readonly string[] RuntimeMarkers =
    [
        "redistributable", "vcredist", "vc_redist", "visual c++", ".net", "dotnet", "runtime", "directx", "webview2"
    ];

    // Words that name no particular vendor or product.
    private static readonly HashSet<string> GenericTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "inc", "llc", "ltd", "corp", "corporation", "company", "software", "microsoft", "windows", "program",
        "programs", "app", "apps", "application", "system", "tools", "update", "unknown", "none", "publisher unavailable"
    };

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

    public static bool HasSegment(string? path, string segment) =>
        Segments(path).Any(s => s.Equals(segment, StringComparison.OrdinalIgnoreCase));

    public static bool PathsEqual(string? a, string? b)
    {
        var left = Normalize(a);
        return left.Length > 0 && left.Equals(Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="path"/> lies strictly beneath <paramref name="root"/>.</summary>
    public static bool IsUnder(string? path, string? root)
    {
        var parent = Normalize(root);
        return parent.Length > 0 && Normalize(path).StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsBroadRoot(string? path)
    {
        var segments = WithoutDrive(Segments(path));
        return segments.Count == 0
            || BroadNames.Contains(segments[^1])
            || (segments.Count == 2 && segments[0].Equals("Users", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Windows' own folders, service image paths that run from them, and system registry keys.</summary>
    public static bool IsWindowsSystemPath(string? path)
    {
        var segments = Segments(path);
        if (segments.Count == 0)
        {
            return false;
        }

        var first = segments[0];
        if (first.Equals("SystemRoot", StringComparison.OrdinalIgnoreCase)
            || first.StartsWith("%SystemRoot%", StringComparison.OrdinalIgnoreCase)
            || first.StartsWith("%windir%", StringComparison.OrdinalIgnoreCase)
            || segments.Any(s => s.Equals("System32", StringComparison.OrdinalIgnoreCase)
                || s.Equals("SysWOW64", StringComparison.OrdinalIgnoreCase)
                || s.Equals("WinSxS", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (first.EndsWith(':'))
        {
            return segments.Count > 1 && (segments[1].Equals("Windows", StringComparison.OrdinalIgnoreCase)
                || (segments.Count > 2 && segments[1].StartsWith("Program Files", StringComparison.OrdinalIgnoreCase)
                    && segments[2].StartsWith("Windows", StringComparison.OrdinalIgnoreCase)));
        }

        // Registry key paths, with or without their hive.
        var key = segments.SkipWhile(s => s.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase)
            || s.Equals("HKLM", StringComparison.OrdinalIgnoreCase) || s.Equals("HKCU", StringComparison.OrdinalIgnoreCase)).ToList();
        if (key.Count == 0)
        {
            return false;
        }

        if (key[0].Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var vendor = key.Skip(1).SkipWhile(s => s.Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        return key[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase) && vendor is not null && SystemSoftwareKeys.Contains(vendor);
    }

    public static bool IsSharedDllDirectory(string? path) => Segments(path).Any(SharedDllNames.Contains);

    public static bool IsDocumentsPath(string? path) => HasSegment(path, "Documents") || HasSegment(path, "My Documents");

    public static bool LooksLikeRuntime(string? text) =>
        !string.IsNullOrWhiteSpace(text) && RuntimeMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>A vendor folder directly under ProgramData that holds more than one item.</summary>
    public static bool IsGenericProgramDataVendorFolder(string? path, IReadOnlyList<string> childNames)
    {
        var segments = WithoutDrive(Segments(path));
        return segments.Count == 2 && segments[0].Equals("ProgramData", StringComparison.OrdinalIgnoreCase) && childNames.Count > 1;
    }

    /// <summary>An absolute path that is narrower than a broad root; anything else is no usable location.</summary>
    public static bool IsRecordedInstallLocation([NotNullWhen(true)] string? location)
    {
        var value = Normalize(location);
        return (value.StartsWith(@"\\", StringComparison.Ordinal) || (value.Length >= 2 && value[1] == ':'))
            && !IsBroadRoot(value);
    }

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
        if (Compact(text).Equals(Compact(name), StringComparison.Ordinal))
        {
            return true;
        }

        for (var i = 0; i + nameWords.Length <= words.Length; i++)
        {
            if (nameWords.SequenceEqual(words.Skip(i).Take(nameWords.Length)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A segment of the path, with or without its file extension, matches the name.</summary>
    public static bool NameMatchesPath(string? path, string? name) =>
        Segments(path).Any(segment => NameMatchesText(segment, name)
            || (segment.LastIndexOf('.') is > 0 and var dot && NameMatchesText(segment[..dot], name)));

    private static IReadOnlyList<string> WithoutDrive(IReadOnlyList<string> segments) =>
        segments.Count > 0 && segments[0].EndsWith(':') ? segments.Skip(1).ToList() : segments;

    private static string[] Words(string text) =>
        text.ToLowerInvariant().Split(text.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);

    private static string Compact(string text) => string.Concat(text.Where(char.IsLetterOrDigit)).ToLowerInvariant();
}
