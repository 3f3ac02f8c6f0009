/*
 * Implements the registry and file ports against Windows: uninstall entries from three Uninstall
 * keys, a file check, the pending-rename queue, and System Protection plus elevation. Every
 * adapter opens its base key through Hives in the 64-bit view and disposes each subkey it opens. A
 * missing key reads as empty, null or false rather than throwing.
 */
using System.Security.Principal;
using Microsoft.Win32;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Platform;

// The 64-bit view, which reaches 32-bit keys through WOW6432Node.
internal static class Hives
{
    /// <summary>
    /// Any name other than "HKCU" opens HKLM.
    /// </summary>
    public static RegistryKey Open(string name) =>
        RegistryKey.OpenBaseKey(name == "HKCU" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);

    public static IEnumerable<string> SubKeyNames(string hive, string path)
    {
        using var key = Open(hive).OpenSubKey(path);
        // A missing key gives an empty list, so Enumerate skips that Uninstall path.
        return key?.GetSubKeyNames() ?? [];
    }
}

/// <summary>Every entry under the Uninstall keys of HKLM (64- and 32-bit) and HKCU.</summary>
public sealed class RegistryUninstallSource : IUninstallRegistrySource
{
    private static readonly (string Hive, string Path)[] Keys =
    [
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    /// <summary>
    /// Each subkey is opened twice, once to list and once to read; a subkey gone in between reads
    /// as null and is dropped.
    /// </summary>
    public IReadOnlyList<UninstallRegistryEntry> Enumerate() =>
    [
        .. from key in Keys
           from name in Hives.SubKeyNames(key.Hive, key.Path)
           let values = ReadValues(key.Hive, $@"{key.Path}\{name}")
           where values is not null
           select new UninstallRegistryEntry(key.Hive, key.Path, name, values)
    ];

    private static Dictionary<string, object?>? ReadValues(string hive, string path)
    {
        using var key = Hives.Open(hive).OpenSubKey(path);
        // Value names ignore case, so a lookup of "DisplayName" finds "displayname" too.
        return key?.GetValueNames().ToDictionary(n => n, n => key.GetValue(n), StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>Checks files with environment variables expanded, as the registry often records them.</summary>
public sealed class FileUninstallCommandProbe : IUninstallCommandProbe
{
    public bool FileExists(string path) => File.Exists(Environment.ExpandEnvironmentVariables(path));
}

/// <summary>Reads the Session Manager's queue of renames that wait for a restart.</summary>
public sealed class RegistryPendingRebootDetector : IPendingRebootDetector
{
    public bool HasPendingFileRenameOperations()
    {
        using var key = Hives.Open("HKLM").OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        // Only a multi-string value with at least one element counts; an absent, empty or
        // differently typed value gives false.
        return key?.GetValue("PendingFileRenameOperations") is string[] { Length: > 0 };
    }
}

/// <summary>Elevation from the process token; System Protection from the SystemRestore key.</summary>
public sealed class SystemProtectionProbe : ISystemProtectionProbe
{
    public SystemProtectionState Detect()
    {
        using var key = Hives.Open("HKLM").OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore");
        // Both conditions must hold: RPSessionInterval is a DWORD above 0, and DisableSR is
        // anything but 1, including absent.
        return new SystemProtectionState(key?.GetValue("RPSessionInterval") is int interval && interval > 0
            && key.GetValue("DisableSR") is not 1);
    }

    public bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
