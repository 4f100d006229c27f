using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Caldevel.Resources;

namespace Caldevel.Update;

/// <summary>Reads the published releases from GitHub's public releases API.</summary>
public static class UpdateChecker
{
    /// <summary>The running program's version, in the same three-part form as the release versions.</summary>
    public static Version CurrentVersion { get; } = Normalize(typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>The releases API address; the tests point it at a local listener.</summary>
    internal static string ReleasesUrl { get; set; } = "https://api.github.com/repos/SYSARIX/caldevel/releases";

    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("caldevel", CurrentVersion.ToString()));
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return client;
    }

    /// <summary>The releases, newest first; failures become an <see cref="UpdateException"/>.</summary>
    public static async Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken cancellationToken)
    {
        string json;
        try
        {
            using var response = await Client.GetAsync(ReleasesUrl, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(StatusMessage(response));
            json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            throw new UpdateException(Strings.Update_Timeout, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateException(Strings.Update_Unreachable, ex);
        }

        return ReadReleases(json);
    }

    private static string StatusMessage(HttpResponseMessage response)
    {
        // GitHub answers an exhausted rate limit with 403 and no remaining requests, or with 429.
        if (response.StatusCode == HttpStatusCode.TooManyRequests
            || response.StatusCode == HttpStatusCode.Forbidden
            && response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining)
            && remaining.FirstOrDefault() == "0")
            return Strings.Update_RateLimit;
        return response.StatusCode == HttpStatusCode.NotFound
            ? Strings.Update_NotFound
            : string.Format(Strings.Update_HttpError, (int)response.StatusCode);
    }

    /// <summary>Reads a releases answer (a JSON array) into releases, newest version first.</summary>
    internal static IReadOnlyList<ReleaseInfo> ReadReleases(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var releases = new List<ReleaseInfo>();
            foreach (var release in document.RootElement.EnumerateArray())
            {
                var tag = release.GetProperty("tag_name").GetString() ?? string.Empty;
                // A tag that is no version (such as "v2.0-beta") is not offered as an update.
                if (ParseVersion(tag) is not { } version)
                    continue;
                releases.Add(new ReleaseInfo
                {
                    Version = version,
                    Tag = tag,
                    Date = release.TryGetProperty("published_at", out var date) && date.ValueKind == JsonValueKind.String
                        ? date.GetDateTimeOffset()
                        : null,
                    Body = release.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.String
                        ? body.GetString()
                        : null,
                    InstallerUrl = FindInstaller(release),
                });
            }

            return releases.OrderByDescending(r => r.Version).ToList();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw new UpdateException(Strings.Update_BadResponse, ex);
        }
    }

    /// <summary>The .exe asset, one named "setup" first.</summary>
    private static string? FindInstaller(JsonElement release)
    {
        if (!release.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
            return null;
        var executables = assets.EnumerateArray()
            .Select(a => (Name: a.GetProperty("name").GetString() ?? string.Empty,
                          Url: a.GetProperty("browser_download_url").GetString()))
            .Where(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return (executables.FirstOrDefault(a => a.Name.Contains("setup", StringComparison.OrdinalIgnoreCase)).Url
                ?? executables.FirstOrDefault().Url);
    }

    private static Version? ParseVersion(string tag)
    {
        var text = tag.StartsWith('v') || tag.StartsWith('V') ? tag[1..] : tag;
        return Version.TryParse(text, out var version) ? Normalize(version) : null;
    }

    /// <summary>
    /// Gives "1.2" and "1.2.0.0" the form 1.2.0, since Version ranks a missing part below zero and
    /// the assembly version always has four.
    /// </summary>
    private static Version Normalize(Version version) => version.Revision > 0
        ? new Version(version.Major, version.Minor, Math.Max(version.Build, 0), version.Revision)
        : new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
}
