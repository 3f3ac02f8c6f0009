/*
 * Exercises the smaller services: Windows apps and startup entries over FakeMachine, activation
 * and the update check over FakeServer. FakeServer answers inside HttpClient, so the real request
 * code runs while tests choose the reply and count calls. Every store gets a fresh file from
 * Settings, so no saved license or option leaks between tests.
 */
using System.Net;
using QuaroRel.Models;
using QuaroRel.Services;

namespace QuaroRel.Tests;

/// <summary>The activation server and update feed: answers with a status and body, or, with no body, refuses the connection.</summary>
internal sealed class FakeServer(HttpStatusCode status, string? body) : HttpMessageHandler
{
    /// <summary>
    /// Counts every request, refused connections included.
    /// </summary>
    public int Calls { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls++;
        // A null body means an unreachable server, so the client gets HttpRequestException instead
        // of a response.
        return body is null
            ? throw new HttpRequestException("Connection refused")
            : Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    public static FakeServer RefusesEveryKey() => new(HttpStatusCode.Forbidden, """{"status":"invalid"}""");
}

public sealed class ServicesTests
{
    private readonly FakeMachine _machine = new();

    private static JsonUninstallerSettingsStore Settings() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));

    [Fact]
    public async Task WindowsApps_RemovesOnlyUnprotectedPackagesAndRefreshes()
    {
        _machine.Packages.AddRange([new("Calc_1", "Calculator", "Microsoft", "1", false, true, "System"), new("Game_1", "Game", "Fun Co", "2", false, false, "Store")]);
        var service = new WindowsAppsService(_machine);
        var packages = await service.GetPackagesAsync();

        // The Microsoft system package is protected and its removal refused; removing Game deletes
        // it from the fake's Packages, so the refresh shows only Calculator.
        Assert.Equal([true, false], packages.Select(p => p.IsProtected));
        Assert.False((await service.RemoveAsync(packages[0])).Success);
        Assert.True((await service.RemoveAsync(packages[1])).Success);
        Assert.Equal(["Calculator"], (await service.GetPackagesAsync()).Select(p => p.Name));
    }

    [Fact]
    public async Task StartupApps_MarksMissingTargetsBrokenAndTogglesThroughTheSource()
    {
        _machine.Files.Add(@"C:\Tools\sync.exe");
        // Sync's command quotes a file that exists and adds an argument; Old points to a file
        // missing from Files.
        _machine.Startup.AddRange([new("run|Sync", "Sync", @"""C:\Tools\sync.exe"" /min", "HKCU Run", true), new("run|Old", "Old", @"C:\Gone\old.exe", "HKCU Run", true)]);
        var service = new StartupAppsService(_machine, _machine);
        var entries = await service.GetEntriesAsync();

        // Entries come back ordered by name, so Old is first and broken, Sync second and intact.
        Assert.Equal([("Old", true), ("Sync", false)], entries.Select(e => (e.Name, e.IsBroken)));
        // Goes through the fake's SetEnabled, which replaces the record, so the reload sees Sync
        // disabled.
        Assert.True(service.SetEnabled(entries[1], false).Success);
        Assert.False((await service.GetEntriesAsync()).Single(e => e.Name == "Sync").IsEnabled);
    }

    [Fact]
    public async Task Activation_RefusedKeysAndEmptyKeysLeaveTheAppUnlicensed()
    {
        var server = FakeServer.RefusesEveryKey();
        var settings = Settings();
        var license = new LicenseService(new HttpClient(server), new Uri("https://vendor.example/activate"), settings);

        // A blank key fails before any request is sent.
        Assert.False((await license.ActivateAsync("  ")).Success);
        Assert.Equal(0, server.Calls);
        Assert.False((await license.ActivateAsync("ABCD-1234")).Success);
        // One request for the real key; the refusal leaves the status unlicensed and saves no key.
        Assert.Equal((1, false, null), (server.Calls, license.Current.IsLicensed, settings.Current.LicenseKey));
    }

    [Fact]
    public void Coordinator_PromptsByStatusUntilDismissed()
    {
        var prompts = new LicensePromptCoordinator();

        // Licensed gives no prompt, expired gives Renewal, a default status gives Upgrade; once
        // Upgrade is dismissed, this coordinator stops offering it.
        Assert.Equal(LicensePromptKind.None, prompts.AfterAutoActivate(new LicenseStatus { IsLicensed = true }));
        Assert.Equal(LicensePromptKind.Renewal, prompts.AfterAutoActivate(new LicenseStatus { IsExpired = true }));
        Assert.Equal(LicensePromptKind.Upgrade, prompts.AfterAutoActivate(new LicenseStatus()));
        prompts.Dismiss(LicensePromptKind.Upgrade);
        Assert.Equal(LicensePromptKind.None, prompts.AfterAutoActivate(new LicenseStatus()));
    }

    [Theory]
    [InlineData("""{"version":"1.3.0"}""", false, true)]
    [InlineData("""{"version":"1.2.0"}""", false, false)]
    [InlineData(null, true, false)]
    public async Task UpdateCheck_ComparesTheFeedWithTheRunningVersion(string? body, bool unreachable, bool available)
    {
        // Its fresh settings hold no key, and every case expects the Upgrade prompt, as a default
        // status gives in the coordinator test.
        var license = new LicenseService(new HttpClient(), new Uri("http://localhost/"), Settings());
        var http = new HttpClient(new FakeServer(HttpStatusCode.OK, body));

        // Feed 1.3.0 against running 1.2.0 reports an update, 1.2.0 against 1.2.0 does not, and a
        // refused connection sets Error and reports none.
        var result = await new UpdateCheckService(http, new Uri("https://vendor.example/feed.json"), new Version(1, 2, 0), license, new LicensePromptCoordinator()).CheckAsync();

        Assert.Equal((available, unreachable, LicensePromptKind.Upgrade), (result.IsUpdateAvailable, result.Error is not null, result.LicensePrompt));
    }
}
