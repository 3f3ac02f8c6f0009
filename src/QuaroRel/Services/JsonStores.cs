using System.Text.Json;
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>The settings in a JSON file; a missing file reads as the defaults.</summary>
public sealed class JsonUninstallerSettingsStore(string path) : IUninstallerSettingsStore
{
    public UninstallerSettings Current { get; } = JsonFile.Read(path, new UninstallerSettings());

    public void Save() => JsonFile.Write(path, Current);
}

/// <summary>The uninstall runs this app recorded, newest first, in a JSON file.</summary>
public sealed class UninstallHistoryStore(string path)
{
    public IReadOnlyList<UninstallHistoryEntry> Load() => JsonFile.Read(path, new List<UninstallHistoryEntry>());

    public void Add(UninstallHistoryEntry entry) => JsonFile.Write(path, Load().Prepend(entry));
}

internal static class JsonFile
{
    public static T Read<T>(string path, T fallback) =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? fallback : fallback;

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }
}
