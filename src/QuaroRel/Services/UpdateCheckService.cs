/*
 * Fetches the feed's version and compares it with the running version. The answer is bundled with
 * the license prompt the coordinator picks. A feed that cannot be read still returns that prompt,
 * along with an error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using QuaroRel.Models;

namespace QuaroRel.Services;

/// <summary>Reads the update feed (<c>{ "version": "x.y.z" }</c>) and asks which license prompt to show.</summary>
public sealed class UpdateCheckService(
    HttpClient http,
    Uri feedUri,
    Version current,
    ILicenseStatusProvider license,
    LicensePromptCoordinator prompts) : IUpdateCheckService
{
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        // The prompt is chosen before the request, so a feed failure still carries it.
        var prompt = prompts.AfterAutoActivate(license.Current);
        try
        {
            var feed = await http.GetFromJsonAsync<Feed>(feedUri, cancellationToken);
            var latest = Version.TryParse(feed?.Version, out var parsed) ? parsed : null;
            // A missing or unparsable version leaves latest null; null > current is false, so no
            // update is offered.
            return new UpdateCheckResult(latest > current, latest?.ToString(), prompt);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new UpdateCheckResult(false, null, prompt, $"The update feed could not be read: {e.Message}");
        }
    }

    private sealed record Feed(string? Version);
}
