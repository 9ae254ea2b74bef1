/*
 * Checks the project's latest release on the GitHub releases API and reports an update when its
 * tag is a newer version than the running one. A marker file's last-write time limits real checks
 * to one per 24 hours, and metered connections are skipped; both cases return null without sending
 * a request. After a successful fetch the marker is rewritten and the tag is compared as a
 * Version. The result points to the installer asset or to the release page. Network and parse
 * failures also return null.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenestrae.Core.Interfaces;
using Fenestrae.Core.Models;

namespace Fenestrae.Platform.Windows;

public class WindowsUpdateService : IUpdateService
{
    /// <summary>
    /// One client is shared by all instances, and each request gives up after 10 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
        DefaultRequestHeaders = { { "Accept", "application/vnd.github+json" }, { "User-Agent", "Fenestrae-UpdateCheck" } }
    };

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private const string ReleaseUrl = "https://api.github.com/repos/BelraDex/Fenestrae/releases/latest";
    private readonly string _lastCheckFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fenestrae", "last-update-check");

    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion)
    {
        // 24-hour rate limit: skip if we checked recently
        if (File.Exists(_lastCheckFile))
        {
            // Only the file's write time matters; the timestamp written into the file is never
            // read.
            var lastCheck = File.GetLastWriteTimeUtc(_lastCheckFile);
            if (DateTime.UtcNow - lastCheck < TimeSpan.FromHours(24)) return null;
        }

        // Metered connection check
        if (IsMeteredConnection()) return null;

        try
        {
            var json = await Http.GetStringAsync(ReleaseUrl);
            var release = JsonSerializer.Deserialize<GitHubRelease>(json, JsonOptions);
            if (release is null) return null;

            // Record that we performed a real check
            var dir = Path.GetDirectoryName(_lastCheckFile);
            if (dir is not null) Directory.CreateDirectory(dir);
            // The marker is written only after a successful fetch and parse, and before the
            // version comparison. Failed attempts therefore don't start the 24-hour wait, but an
            // up-to-date result does.
            await File.WriteAllTextAsync(_lastCheckFile, DateTime.UtcNow.ToString("O"));

            var remoteVersion = release.TagName.TrimStart('v');
            // Both strings must parse and the remote version must be strictly newer; Version
            // compares numerically, so 1.10.0 beats 1.9.0.
            if (Version.TryParse(remoteVersion, out var remote) &&
                Version.TryParse(currentVersion, out var current) &&
                remote > current)
            {
                // A setup executable asset is preferred; without one, the release page URL is
                // used.
                var asset = release.Assets?.FirstOrDefault(
                    a => a.Name.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase));

                return new UpdateInfo
                {
                    Version = remoteVersion,
                    Url = asset?.BrowserDownloadUrl ?? release.HtmlUrl,
                    Notes = release.Body
                };
            }

            return null;
        }
        catch
        {
            // Timeout, 403 rate limit, 404, network error — all silent
            return null;
        }
    }

    private static bool IsMeteredConnection()
    {
        try
        {
            var profile = global::Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            if (profile is null) return false;
            var cost = profile.GetConnectionCost();
            // Any cost type other than Unrestricted, including unknown, counts as metered; a
            // missing profile or an error lets the check go ahead.
            return cost.NetworkCostType != global::Windows.Networking.Connectivity.NetworkCostType.Unrestricted;
        }
        catch
        {
            return false;
        }
    }

    private sealed class GitHubRelease
    {
        /// <summary>
        /// Defaults of "" mean an absent tag fails Version parsing, so no update is reported.
        /// </summary>
        [JsonPropertyName("tag_name")] public string TagName { get; set; } = "";
        [JsonPropertyName("html_url")] public string HtmlUrl { get; set; } = "";
        [JsonPropertyName("body")] public string? Body { get; set; }
        [JsonPropertyName("assets")] public List<GitHubAsset>? Assets { get; set; }
    }

    private sealed class GitHubAsset
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("browser_download_url")] public string BrowserDownloadUrl { get; set; } = "";
    }
}
