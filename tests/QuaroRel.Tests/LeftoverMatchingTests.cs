/*
 * Checks how the leftover matcher ranks one snapshot of the machine, both for a chosen program and
 * with no program, and how uninstall command lines are split. A single shared snapshot mixes true
 * leftovers, near misses and items owned by another installed program, so each test reads the same
 * data from a different angle. The expected values spell out confidence, risk and whether an item
 * starts selected.
 */
using QuaroRel.Models;
using QuaroRel.Services;
using static QuaroRel.Models.LeftoverConfidence;
using static QuaroRel.Models.LeftoverRisk;

namespace QuaroRel.Tests;

public sealed class LeftoverMatchingTests
{
    private const string StartMenu = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Builds an application as the inventory would report it, always with HasUninstaller set;
    /// location and uninstall string may be null to test matching without them.
    /// </summary>
    internal static InstalledApplication App(string key, string name, string? location, string? uninstall = null, string publisher = "Acme Labs") => new()
    {
        ProductKey = key, DisplayName = name, Publisher = publisher, InstallLocation = location,
        UninstallString = uninstall, HiveName = "HKLM", KeyPath = UninstallKey, HasUninstaller = true
    };

    /// <summary>
    /// The program under test: its uninstaller sits inside its install folder, which the scoped
    /// scan reports with the install-path signal.
    /// </summary>
    private static readonly InstalledApplication Widget =
        App("AcmeWidget", "Acme Widget", @"C:\Program Files\Acme Widget", @"""C:\Program Files\Acme Widget\unins000.exe"" /SILENT");

    private static UninstallRegistryEntry Record(string key, string name, string? location, string uninstall) =>
        new("HKLM", UninstallKey, key, new Dictionary<string, object?>
        {
            ["DisplayName"] = name, ["InstallLocation"] = location, ["UninstallString"] = uninstall
        });

    private static LeftoverFileSystemEntry Dir(string path, params string[] children) => new(path, true, 2048, children);

    /// <summary>
    /// Holds the Widget folder twice, once in lower case with a trailing backslash, so the scoped
    /// result listing it once shows paths are compared that way. Other Tool appears in
    /// InstalledApps, so its cache and shortcut have an owner.
    /// </summary>
    private static readonly LeftoverSnapshot Snapshot = new()
    {
        FileSystem =
        [
            Dir(@"C:\Program Files\Acme Widget", "acme.exe", "data"),
            Dir(@"c:\program files\acme widget\"),
            Dir(@"C:\Program Files\Other Tool\cache"),
            Dir(@"C:\Users\me\Documents\Notes"),
            Dir(@"C:\Users\me\Documents\Acme Widget"),
            new(@"C:\Windows\System32\AcmeWidget.dll", false, 100, []),
            Dir(@"C:\Users\me\AppData\Roaming\Acme Widget"),
            Dir(@"C:\Program Files\Acme Labs", "Acme Widget", "Other Tool"),
            Dir(@"D:\Half App"),
        ],
        Shortcuts =
        [
            new(StartMenu + "Acme Widget.lnk", "Acme Widget", @"C:\Program Files\Acme Widget\acme.exe", false),
            new(StartMenu + "Other Tool.lnk", "Other Tool", @"C:\Program Files\Other Tool\other.exe", true),
            new(StartMenu + "Old Game.lnk", "Old Game", @"D:\Games\Old Game\game.exe", false),
        ],
        UninstallEntries =
        [
            Record("AcmeWidget", "Acme Widget", null, @"C:\Program Files\Acme Widget\unins000.exe"),
            Record("GoneApp", "Gone App", @"C:\Program Files\Gone App", @"C:\Program Files\Gone App\uninstall.exe"),
            // The folder is still there, so a missing uninstaller alone does not make it orphaned.
            Record("HalfApp", "Half App", @"D:\Half App", @"D:\Half App\uninstall.exe"),
        ],
        SoftwareKeys = [new("HKCU", @"SOFTWARE\Acme Labs"), new("HKCU", @"SOFTWARE\Acme Labs\Acme Widget"), new("HKLM", @"SOFTWARE\Microsoft\Acme Widget")],
        Services = [new("AcmeWidget", "Acme Widget Updater", @"""C:\Program Files\Acme Widget\updater.exe""")],
        Tasks = [new("Acme Widget Update", @"\Acme Widget Update", @"C:\Program Files\Acme Widget\updater.exe")],
        InstalledApps = [App("OtherTool", "Other Tool", @"C:\Program Files\Other Tool", publisher: "Other Co")],
        ExistingPaths = [@"D:\Half App\readme.txt"],
    };

    /// <summary>
    /// A new service per call keeps evaluations independent; a null app gives an unscoped scan.
    /// </summary>
    private static IReadOnlyList<LeftoverCandidate> Evaluate(LeftoverSnapshot snapshot, InstalledApplication? app) =>
        new LeftoverMatchingService().EvaluateSnapshot(snapshot, new LeftoverScanRequest(app));

    [Fact]
    public void ScopedScan_SelectsTheInstallFolder_AndListsEachItemOnceByConfidenceKindAndPath()
    {
        // Only the four compared fields are kept, and order matters because Assert.Equal compares
        // the sequences item by item.
        var result = Evaluate(Snapshot, Widget).Select(c => (c.Path, c.Confidence, c.Risk, c.IsSelectedByDefault));

        // Expected order is confidence from High to Low, then kind, then path. Only the install
        // folder, its shortcut and its own uninstall key start selected. The lower-case duplicate,
        // Other Tool's cache, Notes, Old Game, Gone App, Half App and the Microsoft key are all
        // left out.
        Assert.Equal(
        [
            (@"C:\Program Files\Acme Widget", High, AppOwned, true),
            (StartMenu + "Acme Widget.lnk", High, AppOwned, true),
            (@"HKLM\" + UninstallKey + @"\AcmeWidget", High, AppOwned, true),
            (@"C:\Users\me\AppData\Roaming\Acme Widget", Medium, ReviewRequired, false),
            (@"HKCU\SOFTWARE\Acme Labs\Acme Widget", Medium, ReviewRequired, false),
            // A vendor folder shared with another product, personal and system places, a publisher-only key.
            (@"C:\Program Files\Acme Labs", Low, ReviewRequired, false),
            (@"C:\Users\me\Documents\Acme Widget", Low, Protected, false),
            (@"C:\Windows\System32\AcmeWidget.dll", Low, Protected, false),
            (@"HKCU\SOFTWARE\Acme Labs", Low, ReviewRequired, false),
            ("AcmeWidget", Low, Protected, false),
            (@"\Acme Widget Update", Low, Protected, false),
        ], result);
        Assert.Contains("install-path", Evaluate(Snapshot, Widget)[0].Signals);
    }

    [Fact]
    public void UnscopedScan_SelectsOrphansAndListsTheRestForReview()
    {
        // Adds a targetless shortcut for Gone App, so the orphaned program has both a key and a
        // shortcut to find.
        var snapshot = Snapshot with { Shortcuts = [.. Snapshot.Shortcuts, new(StartMenu + "Gone App.lnk", "Gone App", null, false)] };

        // Keyed by path, which also fails the test if the scan lists one path twice.
        var result = Evaluate(snapshot, null).ToDictionary(c => c.Path);

        // Gone App's folder and uninstaller exist nowhere in the snapshot, so its key and shortcut
        // are selected.
        Assert.True(result[@"HKLM\" + UninstallKey + @"\GoneApp"].IsSelectedByDefault);
        Assert.True(result[StartMenu + "Gone App.lnk"].IsSelectedByDefault);
        // Half App keeps its folder, so its key is left out while the folder itself starts
        // selected.
        Assert.False(result.ContainsKey(@"HKLM\" + UninstallKey + @"\HalfApp"));
        Assert.True(result[@"D:\Half App"].IsSelectedByDefault);
        Assert.False(result[StartMenu + "Old Game.lnk"].IsSelectedByDefault);
        Assert.Equal(["name-only"], result[@"C:\Users\me\Documents\Notes"].Signals);
        // Services and tasks are only reported when a program is chosen.
        Assert.DoesNotContain(result.Values, c => c.Kind is LeftoverKind.Services or LeftoverKind.Tasks);
    }

    [Fact]
    public void UninstallerInABroadRoot_DoesNotClaimEverythingUnderIt()
    {
        // The uninstaller sits straight in C:\Program Files and there is no install location, so
        // the only folder near it is that broad root.
        var app = App("Loose", "Loose Thing", null, @"C:\Program Files\uninst.exe");
        var snapshot = new LeftoverSnapshot { FileSystem = [Dir(@"C:\Program Files\Zeta"), Dir(@"C:\Program Files")] };

        // Neither the root nor the unrelated Zeta under it may be claimed.
        Assert.Empty(Evaluate(snapshot, app));
    }

    /// <summary>
    /// A quoted path splits at its closing quote; an unquoted path with spaces still splits after
    /// .exe; an msiexec line returns a lower-case file name, /I turned into /X and IsMsi set.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files\Acme\unins000.exe"" /SILENT", @"C:\Program Files\Acme\unins000.exe", "/SILENT", false)]
    [InlineData(@"C:\Program Files\Acme Widget\uninstall.exe /S", @"C:\Program Files\Acme Widget\uninstall.exe", "/S", false)]
    [InlineData("MsiExec.exe /I{12345678-ABCD-1234-ABCD-1234567890AB}", "msiexec.exe", "/X{12345678-ABCD-1234-ABCD-1234567890AB}", true)]
    public void Parser_SplitsProgramAndArguments(string text, string file, string arguments, bool msi)
    {
        Assert.True(UninstallCommandParser.TryParse(text, out var command));
        Assert.Equal((file, arguments, msi), (command.FileName, command.Arguments, command.IsMsi));
        Assert.False(UninstallCommandParser.TryParse("  ", out _));
    }
}
