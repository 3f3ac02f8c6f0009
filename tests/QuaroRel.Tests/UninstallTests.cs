/*
 * Runs the uninstall flow from restore point to history over FakeMachine, and checks the inventory
 * filter and settings store it relies on. Each test starts with Acme Widget added by AddProgram, a
 * fresh history file in its own temp folder and the fake's cooperative defaults; a test changes
 * one fake flag to force a failure. Run reads the program from the inventory and can record every
 * stage reported.
 */
using QuaroRel.Models;
using QuaroRel.Services;
using QuaroRel.ViewModels;
using static QuaroRel.Models.UninstallStage;

namespace QuaroRel.Tests;

public sealed class UninstallTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly FakeMachine _machine = new();
    private readonly InstalledAppsService _inventory;
    private readonly UninstallHistoryStore _history;
    private readonly UninstallService _uninstall;

    public UninstallTests()
    {
        _inventory = new InstalledAppsService(_machine, _machine);
        _history = new UninstallHistoryStore(Path.Combine(_folder, "history.json"));
        _uninstall = new UninstallService(_inventory, new RestorePointService(_machine, _machine), _machine, _machine,
            new UninstallMonitorService(_machine), _history);
        _machine.AddProgram("AcmeWidget", "Acme Widget");
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private async Task<UninstallSession> Run(bool restorePoint = true, List<UninstallStage>? stages = null)
    {
        var app = (await _inventory.GetAppsAsync()).Single();
        // A null stages list leaves the stages unrecorded.
        return await _uninstall.RunAsync(new UninstallRequest(app, restorePoint), new SyncProgress<UninstallSession>(s => stages?.Add(s.Stage)));
    }

    [Fact]
    public async Task Uninstall_RemovesTheProgramAfterARestorePointAndRecordsIt()
    {
        var stages = new List<UninstallStage>();

        var session = await Run(stages: stages);

        Assert.Equal((Completed, UninstallOutcome.Removed, true), (session.Stage, session.Outcome, session.RestorePoint?.Created));
        // With nothing failing, each stage is reported once, in this order.
        Assert.Equal([Preparing, CreatingRestorePoint, Launching, Monitoring, Completed], stages);
        Assert.Equal(("Acme Widget", UninstallOutcome.Removed), (_history.Load().Single().DisplayName, _history.Load().Single().Outcome));
    }

    /// <summary>
    /// Not elevated or protection off are refused before the creator is asked, so RestorePoints
    /// stays 0 and the message names the reason; a creator error is tried once and its text passed
    /// on. The uninstaller removes the program in every case.
    /// </summary>
    [Theory]
    [InlineData(false, true, null, "administrator")]
    [InlineData(true, false, null, "System Protection")]
    [InlineData(true, true, "disk full", "disk full")]
    public async Task RestorePointRefusedOrFailed_IsReportedAndTheUninstallerStillRuns(bool elevated, bool protection, string? error, string reason)
    {
        (_machine.Elevated, _machine.ProtectionOn, _machine.RestorePointError) = (elevated, protection, error);

        var session = await Run();

        Assert.Equal((false, UninstallOutcome.Removed), (session.RestorePoint?.Created, session.Outcome));
        Assert.Contains(reason, session.RestorePoint!.Message);
        Assert.Equal(error is null ? 0 : 1, _machine.RestorePoints);
    }

    [Fact]
    public async Task FailedLaunch_EndsAsFailedWithTheReasonAndNoHistory()
    {
        // With a launch error the fake returns no process, so there is nothing to monitor.
        _machine.LaunchError = "The user refused elevation.";

        var session = await Run(restorePoint: false);

        Assert.Equal(Failed, session.Stage);
        Assert.Contains("refused elevation", session.Message);
        // A run that never launched leaves no history record.
        Assert.Empty(_history.Load());
    }

    [Theory]
    [InlineData(0, UninstallOutcome.StillInstalled)]
    [InlineData(1602, UninstallOutcome.Cancelled)]
    public async Task EntryThatStays_IsStillInstalledOrCancelledByExitCode(int exitCode, UninstallOutcome outcome)
    {
        // The entry stays, so the outcome comes from the exit code: 0 is expected to mean
        // StillInstalled and 1602 Cancelled, and either is recorded.
        _machine.UninstallerRemovesEntry = false;
        _machine.ExitCode = exitCode;

        var session = await Run(restorePoint: false);

        Assert.Equal(outcome, session.Outcome);
        Assert.Equal(outcome, _history.Load().Single().Outcome);
    }

    [Fact]
    public async Task Inventory_ListsOnlyProgramsAndChecksTheirUninstaller()
    {
        // SystemComponent hides an entry and ParentKeyName marks an update of another program;
        // neither is expected in the list.
        _machine.Registry.Add(FakeMachine.Entry("Hidden", ("DisplayName", "Hidden Part"), ("SystemComponent", 1)));
        _machine.Registry.Add(FakeMachine.Entry("KB1", ("DisplayName", "Update for Acme"), ("ParentKeyName", "AcmeWidget")));
        // Gone Tool's uninstaller is missing from Files, so it lists without one; the MSI command
        // counts as an uninstaller though msiexec.exe is not in Files.
        _machine.Registry.Add(FakeMachine.Entry("Gone", ("DisplayName", "Gone Tool"), ("UninstallString", @"C:\Gone\un.exe")));
        _machine.Registry.Add(FakeMachine.Entry("{MSI}", ("DisplayName", "Msi Tool"), ("UninstallString", "MsiExec.exe /X{12345678-ABCD-1234-ABCD-1234567890AB}")));

        var apps = await _inventory.GetAppsAsync();

        Assert.Equal([("Acme Widget", true), ("Gone Tool", false), ("Msi Tool", true)], apps.Select(a => (a.DisplayName, a.HasUninstaller)));
        // Gone Tool has no Publisher value, so it gets the placeholder text.
        Assert.Equal("Publisher unavailable", apps[1].Publisher);
    }

    [Fact]
    public void Stores_ReadDefaultsWhenMissingAndKeepWhatWasSaved()
    {
        // The QuaroRel subfolder does not exist yet, so Save has to create it.
        var path = Path.Combine(_folder, "QuaroRel", "settings.json");
        var store = new JsonUninstallerSettingsStore(path);
        store.Current.CreateRestorePoint = !store.Current.CreateRestorePoint;
        store.Save();

        // Holds only if the default is true: it is flipped to false, saved, and a new store on the
        // same file reads false.
        Assert.False(new JsonUninstallerSettingsStore(path).Current.CreateRestorePoint);
    }
}
