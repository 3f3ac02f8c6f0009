namespace QuaroRel.ViewModels;

public enum IconKind { Dashboard, Apps, Windows, Startup, Search, History, Tools, Gear, Headset }

/// <summary>A sidebar entry and the module view models it stands for.</summary>
public sealed class NavigationItem
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public required IconKind Icon { get; init; }
    public required Action Navigate { get; init; }
    public required IReadOnlyList<Type> ViewModelTypes { get; init; }
}

/// <summary>Reports on the caller's thread, so a status line shows each stage in order.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
