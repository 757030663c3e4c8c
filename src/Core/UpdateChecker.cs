/*
 * Asks a release server for its newest version and build, and reports an UpdateInfo only when that
 * release is newer than the version and build fixed in here. CheckForUpdateAsync does the fetch
 * and JSON parsing, then hands the values to Evaluate, which holds all comparison rules and needs
 * no network.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BuildingSketcher2.Core;

/// <summary>
/// Vergleicht die laufende App-Version mit der neuesten auf dem Server.
/// Dieser Checker meldet einfach, dass ein Update <em>verfuegbar</em> ist.
/// </summary>
public static class UpdateChecker
{
    private const string LatestVersionUrl = "https://updates.example/download/latest.php";

    /// <summary>
    /// One shared client is reused for every check, and the 5-second timeout bounds how long a
    /// check can wait.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Prueft ONLINE, ob eine neuere Version angeboten wird.
    /// Gibt <c>null</c> zurueck, wenn die App aktuell ist oder der Server nicht erreichbar ist.
    /// </summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        // Any failure, from network errors and timeouts to malformed JSON, ends as null, the same
        // result as being up to date.
        try
        {
            string json = await Http.GetStringAsync(AppSettings.Current.UpdateUrl ?? LatestVersionUrl);
            LatestVersionResponse? info = JsonSerializer.Deserialize<LatestVersionResponse>(json);
            return Evaluate(AppVersion.Version,
                            AppVersion.Build,
                            info?.Version,
                            info?.Build);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reine Vergleichslogik, von Netzwerkzugriff getrennt (testbar).
    /// </summary>
    public static UpdateInfo? Evaluate(string currentVersionRaw,
                                       string currentBuildRaw,
                                       string? latestVersionRaw,
                                       int? latestBuild)
    {
        if (string.IsNullOrWhiteSpace(latestVersionRaw))
        {
            return null;
        }

        Version? latestVersion, currentVersion;
        // Unparseable text on either side gives null. Version compares component by component, and
        // a version with fewer parts sorts lower, so a latest "2.1.0" counts as newer than a
        // current "2.1".
        if (!Version.TryParse(latestVersionRaw, out latestVersion) ||
            !Version.TryParse(currentVersionRaw, out currentVersion))
        {
            return null;
        }

        int versionCompare = latestVersion!.CompareTo(currentVersion);
        if (versionCompare > 0)
        {
            return new UpdateInfo(latestVersionRaw, latestBuild);
        }

        if (versionCompare < 0)
        {
            return null;
        }

        // Builds decide only when the versions are equal. An unparseable current build becomes 0,
        // and a missing latest build never reports an update. For example, current 2.1/86 against
        // latest 2.1/87 reports an update.
        int.TryParse(currentBuildRaw, out int currentBuild);
        if (latestBuild.HasValue && latestBuild.Value > currentBuild)
        {
            return new UpdateInfo(latestVersionRaw, latestBuild);
        }

        return null;
    }

    private sealed class LatestVersionResponse
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("build")]
        public int? Build { get; set; }
    }
}

public sealed record UpdateInfo(string Version, int? Build);
