/*
 * Lists startup programs from three Run keys and two Startup folders, and turns them on or off
 * through Explorer's StartupApproved values without removing them. Each registration's id packs
 * hive, approval subkey and value name as hive|subkey|name, which SetEnabled splits to find the
 * value to write. A missing approval value reads as enabled.
 */
using System.Security;
using Microsoft.Win32;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Platform;

/// <summary>
/// Run keys and Startup folders. The enabled state lives where Explorer keeps it
/// (Explorer\StartupApproved), so a disabled entry stays in place and can be enabled again.
/// </summary>
public sealed class RegistryStartupAppsSource : IStartupAppsSource
{
    /// <summary>
    /// The trailing backslash lets an approval subkey name be appended directly.
    /// </summary>
    private const string Approved = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>
    /// The third field names the StartupApproved subkey holding approvals for that Run key; the
    /// 32-bit HKLM key uses Run32.
    /// </summary>
    private static readonly (string Hive, string Key, string Approved, string Location)[] RunKeys =
    [
        ("HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run", "HKCU Run"),
        ("HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "Run", "HKLM Run"),
        ("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "HKLM Run (32-bit)"),
    ];

    private static readonly (string Hive, Environment.SpecialFolder Folder, string Location)[] Folders =
    [
        ("HKCU", Environment.SpecialFolder.Startup, "Startup folder"),
        ("HKLM", Environment.SpecialFolder.CommonStartup, "All users' Startup folder"),
    ];

    public IReadOnlyList<StartupRegistration> Enumerate()
    {
        var list = new List<StartupRegistration>();
        foreach (var (hive, path, approved, location) in RunKeys)
        {
            using var key = Hives.Open(hive).OpenSubKey(path);
            foreach (var name in key?.GetValueNames() ?? [])
            {
                // For Run values, the approval name and the shown name are both the value name,
                // and the command is the raw value text.
                list.Add(Registration(hive, approved, name, name, key!.GetValue(name)?.ToString() ?? "", location));
            }
        }

        foreach (var (hive, folder, location) in Folders)
        {
            var directory = Environment.GetFolderPath(folder);
            // The per-user folder pairs with HKCU and the common folder with HKLM; both keep
            // approvals under StartupFolder.
            foreach (var file in Directory.Exists(directory) ? Directory.GetFiles(directory) : [])
            {
                var name = Path.GetFileName(file);
                if (!name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                {
                    // The approval is keyed by the full file name but shown without its extension,
                    // so Tool.lnk appears as Tool; the command is the shortcut's target, or else
                    // the file, in quotes.
                    list.Add(Registration(hive, "StartupFolder", name, Path.GetFileNameWithoutExtension(file),
                        $"\"{Shortcuts.Target(file) ?? file}\"", location));
                }
            }
        }

        return list;
    }

    public OperationResult SetEnabled(string id, bool enabled)
    {
        // At most three parts, so a value name containing a bar stays whole: HKCU|Run|My|App gives
        // HKCU, Run and My|App.
        var parts = id.Split('|', 3);
        try
        {
            // CreateSubKey also works when Explorer has never written an approval key for this
            // location.
            using var key = Hives.Open(parts[0]).CreateSubKey(Approved + parts[1]);
            // Explorer's format: 02 enabled, 03 disabled, with the time of the change at offset 4.
            var value = new byte[12];
            value[0] = enabled ? (byte)2 : (byte)3;
            if (!enabled)
            {
                // Only disabling records a time; an enabled value keeps bytes 4 to 11 as zeros.
                BitConverter.GetBytes(DateTime.Now.ToFileTime()).CopyTo(value, 4);
            }

            key.SetValue(parts[2], value, RegistryValueKind.Binary);
            return new OperationResult(true, $"{parts[2]} {(enabled ? "enabled" : "disabled")}.");
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            return new OperationResult(false, $"{parts[2]} was not changed: {e.Message}");
        }
    }

    private static StartupRegistration Registration(string hive, string approved, string valueName, string name, string command, string location)
    {
        using var key = Hives.Open(hive).OpenSubKey(Approved + approved);
        // A missing or empty value counts as enabled; otherwise the parity of the first byte
        // decides, so 02 is enabled and 03 disabled.
        var enabled = key?.GetValue(valueName) is not byte[] { Length: > 0 } state || state[0] % 2 == 0;
        return new StartupRegistration($"{hive}|{approved}|{valueName}", name, command, location, enabled);
    }
}
