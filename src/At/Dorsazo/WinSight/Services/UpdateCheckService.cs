/*
 * Finds the latest published version, returned as major.minor.build with a release page link.
 * CheckAsync makes one HttpClient with a ten-second timeout and tries the website feed first; any
 * failure except a cancellation is logged and the GitLab latest-release API is tried, whose errors
 * reach the caller. Both paths normalise the version through TryParseVersion, and the website's
 * release link is kept only if it passes the scheme, port and host checks.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace At.Dorsazo.WinSight.Services;

/// <summary>
/// Checks the two published version feeds. The website is authoritative;
/// GitLab is only a fallback when the website check fails.
/// </summary>
public static class UpdateCheckService
{
    private static readonly Uri WebsiteVersionEndpoint = new("https://winsight.vendor.example/pages/download/versions/versions.json");
    private static readonly Uri WebsiteReleasePage = new("https://winsight.vendor.example/");
    private static readonly Uri GitLabLatestReleaseApi = new("https://gitlab.com/api/v4/projects/Dorsazo%2FWinSight-NET/releases/permalink/latest");

    public static async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("WinSight", AppVersion.Current));

        try
        {
            return await CheckWebsiteAsync(client, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (!cancellationToken.IsCancellationRequested)
        {
            DiagnosticsLog.Warning("Website update check failed, trying GitLab fallback: " + error.Message);
        }

        return await CheckGitLabAsync(client, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<UpdateCheckResult> CheckWebsiteAsync(HttpClient client, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(WebsiteVersionEndpoint, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!TryParseVersion(ReadString(document.RootElement, "version"), out var latest))
            throw new InvalidOperationException("The website version file returned no valid version.");

        // Matching ignores case and follows the property order in the JSON, not the order of these
        // names, so whichever of the three appears first wins.
        var releaseUrl = ReadString(document.RootElement, "release_url", "releaseUrl", "url");
        return new UpdateCheckResult(latest.ToString(3), ResolveReleasePage(releaseUrl));
    }

    internal static bool TryParseVersion(string? text, out Version version)
    {
        if (Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var parsed))
        {
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            return true;
        }

        version = new Version(0, 0, 0);
        return false;
    }

    /// <summary>
    /// Compares numerically, so 1.10.0 is newer than 1.9.2; an unparseable candidate or current
    /// version gives false.
    /// </summary>
    public static bool IsNewerVersion(string? candidate, string? current)
        => TryParseVersion(candidate, out var latest)
           && TryParseVersion(current, out var installed)
           && latest > installed;

    /// <summary>
    /// A missing, relative or rejected link falls back to the website release page.
    /// </summary>
    internal static Uri ResolveReleasePage(string? releaseUrl)
        => Uri.TryCreate(releaseUrl, UriKind.Absolute, out var uri) && IsTrustedReleasePage(uri)
            ? uri
            : WebsiteReleasePage;

    /// <summary>
    /// Requires HTTPS on its default port, no user info, and a host that is the website's domain,
    /// one of its subdomains, or gitlab.com; IdnHost compares the ASCII form of international host
    /// names.
    /// </summary>
    internal static bool IsTrustedReleasePage(Uri uri)
        => uri.IsAbsoluteUri
           && uri.Scheme == Uri.UriSchemeHttps
           && uri.IsDefaultPort
           && uri.UserInfo.Length == 0
           && (uri.IdnHost.Equals("vendor.example", StringComparison.OrdinalIgnoreCase)
               || uri.IdnHost.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase)
               || uri.IdnHost.Equals("gitlab.com", StringComparison.OrdinalIgnoreCase));

    private static async Task<UpdateCheckResult> CheckGitLabAsync(HttpClient client, CancellationToken cancellationToken)
    {
        using var response = await client.GetAsync(GitLabLatestReleaseApi, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);
        var tag = ReadString(document.RootElement, "tag_name")?.Trim();
        if (string.IsNullOrWhiteSpace(tag))
            throw new InvalidOperationException("The fallback release service returned no version tag.");
        if (!TryParseVersion(tag, out var latest))
            throw new InvalidOperationException("The fallback release service returned no valid version tag.");

        // The raw tag, including any v prefix, is escaped into the page path, while the returned
        // version is the normalised one.
        var releaseUrl = new Uri("https://gitlab.com/Dorsazo/WinSight-NET/-/releases/" + Uri.EscapeDataString(tag));
        return new UpdateCheckResult(latest.ToString(3), releaseUrl);
    }

    /// <summary>
    /// Returns the first string-valued property, in document order, whose name matches any given
    /// name ignoring case; non-string matches are skipped.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] names)
    {
        foreach (var property in element.EnumerateObject())
            foreach (var name in names)
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String)
                    return property.Value.GetString();

        return null;
    }
}
