namespace At.Dorsazo.WinSight.Services;

/// <summary>The link schemes the application accepts.</summary>
public static class LinkRules
{
    /// <summary>
    /// Gives a hand-entered link an explicit scheme (scheme-less input is
    /// treated as HTTPS) and returns its absolute form, or an empty string
    /// when the link is not accepted.
    /// </summary>
    public static string Normalize(string? value)
    {
        var link = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(link))
            return string.Empty;
        if (!link.Contains("://", StringComparison.Ordinal)
            && !link.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            link = "https://" + link.TrimStart('/');
        // Any scheme other than https or mailto, http included, yields an empty string.
        return TryParse(link, out var normalized) ? normalized.AbsoluteUri : string.Empty;
    }

    /// <summary>True when the link parses as an HTTPS or mailto target.</summary>
    public static bool TryParse(string link, out Uri uri)
    {
        if (!string.IsNullOrWhiteSpace(link)
            && Uri.TryCreate(link, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeMailto))
        {
            uri = parsed;
            return true;
        }
        // uri is null whenever the method returns false, despite its non-nullable type.
        uri = null!;
        return false;
    }

    /// <summary>Formats a parsed link for the editor: bare address for mailto.</summary>
    public static string ManualValue(Uri uri) =>
        uri.Scheme == Uri.UriSchemeMailto
            ? uri.UserInfo + "@" + uri.Host
            : uri.AbsoluteUri;
}
