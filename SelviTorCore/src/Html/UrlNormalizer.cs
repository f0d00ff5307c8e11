namespace SelviTor.Core.Html;

/// <summary>
/// Canonicalization of URLs so that links discovered on pages can be matched
/// against the document index and against previously crawled URLs.
/// </summary>
public static class UrlNormalizer
{
    /// <summary>
    /// Resolves <paramref name="href"/> relative to <paramref name="baseUri"/>,
    /// keeps only http/https URLs, strips fragments and tracking parameters,
    /// and lowercases scheme/host. Returns <c>null</c> for anything not crawlable.
    /// </summary>
    public static string? Resolve(Uri baseUri, string? href)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        href = href.Trim();
        // Fragment-only links point back into the same page.
        if (href.Length > 1024 || href[0] == '#') return null;

        // Relative and absolute hrefs both resolve here. Non-http schemes such as mailto: are
        // rejected in Normalize.
        if (!Uri.TryCreate(baseUri, href, out var uri)) return null;
        return Normalize(uri);
    }

    public static string? Normalize(Uri uri)
    {
        if (!uri.IsAbsoluteUri) return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
        if (uri.Host.Length == 0) return null;

        var sb = new System.Text.StringBuilder(uri.AbsoluteUri.Length);
        // IdnHost gives the ASCII form, so Unicode and punycode spellings of a host normalize the
        // same. An IPv6 host keeps its brackets, which IdnHost drops.
        sb.Append(uri.Scheme).Append("://").Append((uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost).ToLowerInvariant());
        if (!uri.IsDefaultPort) sb.Append(':').Append(uri.Port);

        var path = uri.AbsolutePath;
        sb.Append(path.Length == 0 ? "/" : path);

        // Fragment is dropped. Query: keep, minus tracking junk.
        var query = uri.Query;
        if (query.Length > 1)
        {
            // True until the first kept parameter, which takes '?'. If every parameter is
            // tracking, no query is appended.
            var keep = true;
            // Order is preserved and empty segments are dropped. "?utm_source=x&&id=5" becomes
            // "?id=5".
            foreach (var part in query.AsSpan(1).ToString().Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                var name = eq < 0 ? part : part[..eq];
                // Names are compared in their raw, still percent-encoded form.
                if (IsTracking(name)) continue;
                sb.Append(keep ? '?' : '&').Append(part);
                keep = false;
            }
        }

        // Prevent trap URLs (session-id in path) from blowing up memory.
        return sb.Length > 1024 ? null : sb.ToString();
    }

    /// <summary>
    /// Any parameter starting with one of these prefixes is dropped.
    /// </summary>
    private static readonly string[] TrackingPrefixes = ["utm_", "pk_", "mtm_"];
    private static readonly HashSet<string> TrackingParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "gclid", "fbclid", "msclkid", "dclid", "yclid", "mc_cid", "mc_eid",
        "igshid", "ref_src", "sessionid", "session_id", "sid", "phpsessid", "jsessionid", "_ga", "_gl",
    };

    private static bool IsTracking(string name)
    {
        if (TrackingParams.Contains(name)) return true;
        foreach (var p in TrackingPrefixes)
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
