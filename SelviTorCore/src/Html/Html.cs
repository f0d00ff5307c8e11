/*
 * Pulls plain text, metadata, links and images out of an HTML page in one forward scan. Extract
 * moves an index through the input, copies text between tags into a whitespace-collapsing builder,
 * and branches on each tag name. Script, style and similar bodies are skipped whole, meta tags go
 * to ReadMeta, and links and images are resolved through UrlNormalizer.Resolve against a base URI
 * that a later base tag can replace partway through. TryGetAttribute parses every attribute, and
 * the result is a PageContent with capped lists.
 */
using System.Buffers;
using System.Net;
using System.Text;

namespace SelviTor.Core.Html;

/// <summary>
/// A single <c>&lt;img&gt;</c> found in the page.
/// </summary>
/// <param name="Src">Absolute (resolved) URL of the image.</param>
/// <param name="Alt">Alt text or empty string.</param>
public readonly record struct PageImage(string Src, string Alt);

/// <summary>
/// Result of <see cref="HtmlExtractor.Extract"/>: plain text, metadata and outgoing links.
/// </summary>
public sealed class PageContent
{
    /// <summary>
    /// The first non-empty title, cleaned and capped at 300 chars; if there is none, og:title is
    /// used.
    /// </summary>
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The first rel="canonical" link that resolves. It stays null when there is none or it is not
    /// a crawlable http/https URL.
    /// </summary>
    public string? Canonical { get; set; }
    /// <summary>
    /// The first two chars of the html lang attribute, lowercased, e.g. "en-US" becomes "en".
    /// </summary>
    public string? Lang { get; set; }
    /// <summary>
    /// Set when a robots or selvitorbot meta contains "noindex" or "none".
    /// </summary>
    public bool NoIndex { get; set; }
    /// <summary>
    /// Set by "nofollow" or "none" in the same metas. Extract still fills Links; only a per-link
    /// rel="nofollow" drops a link.
    /// </summary>
    public bool NoFollow { get; set; }
    /// <summary>
    /// Entity-decoded and trimmed. The maxTextChars cap applies before decoding, so the result can
    /// be shorter than the cap.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// Holds at most 800 resolved hrefs, in document order.
    /// </summary>
    public List<string> Links { get; } = [];
    /// <summary>
    /// Holds at most 60 images.
    /// </summary>
    public List<PageImage> Images { get; } = [];
    /// <summary>
    /// Keeps only og: and product: names, at most 40, and the first value for a name wins.
    /// </summary>
    public Dictionary<string, string> Meta { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Content of <c>&lt;script type="application/ld+json"&gt;</c> blocks.</summary>
    public List<string> JsonLd { get; } = [];
    /// <summary>
    /// Counts script elements whose type is absent or does not contain "json".
    /// </summary>
    public int ScriptCount { get; set; }
}

/// <summary>
/// Fast single-pass HTML text extractor. Goals for a search engine:
/// <list type="bullet">
///   <item>visible text only (no markup, no scripts/styles)</item>
///   <item>block-level whitespace so words from different blocks don't fuse</item>
///   <item>link extraction with resolution against the page URL, honoring
///         <c>rel="nofollow"</c>, robots meta and <c>&lt;base href&gt;</c></item>
///   <item>no allocations beyond the output; single scan over the input</item>
/// </list>
/// </summary>
public static class HtmlExtractor
{
    /// <param name="maxTextChars">Stop collecting text once this many chars are gathered
    /// (tokenized later anyway — a cap keeps memory sane on tag soup).</param>
    public static PageContent Extract(ReadOnlySpan<char> html, Uri pageUri, int maxTextChars = 120_000)
    {
        var page = new PageContent();
        // Estimates text at a third of the markup. For example, 30,000 chars of HTML give a
        // capacity of 10,064, capped at maxTextChars + 64.
        var sb = new StringBuilder(Math.Min(html.Length / 3 + 64, maxTextChars + 64));
        // Starts as the page URL. A base tag replaces it only for links and images seen after it.
        var baseUri = pageUri;
        // Starts true so leading whitespace is never appended.
        var lastWasSpace = true; // collapse whitespace, no leading spaces
        // Counts open nav/footer/aside elements. Text is appended only at zero, but tags inside
        // are still processed, so their links and images are still collected.
        var skipDepth = 0;       // inside nav/footer/aside

        var i = 0;
        while (i < html.Length)
        {
            // Find next tag start.
            var lt = html[i..].IndexOf('<');
            // With no further tag, the rest of the input is trailing text.
            if (lt < 0)
            {
                if (skipDepth == 0) AppendText(sb, html[i..], ref lastWasSpace, maxTextChars);
                break;
            }
            if (lt > 0 && skipDepth == 0) AppendText(sb, html[i..(i + lt)], ref lastWasSpace, maxTextChars);
            i += lt;

            // ---- Comment / CDATA / DOCTYPE ----
            if (i + 1 >= html.Length) break;
            var c = html[i + 1];
            if (c == '!')
            {
                // The end search starts after "<!--", so "<!-->" does not end the comment at once.
                // An unterminated comment consumes the rest of the input.
                if (html[i..].StartsWith("<!--"))
                {
                    var end = html[(i + 4)..].IndexOf("-->");
                    i = end < 0 ? html.Length : i + 4 + end + 3;
                }
                else
                {
                    // A DOCTYPE or CDATA ends at its first '>'.
                    var end = html[i..].IndexOf('>');
                    i = end < 0 ? html.Length : i + end + 1;
                }
                continue;
            }
            // '<' not followed by a tag char → literal text
            if (!char.IsAsciiLetter(c) && c != '/' && c != '?')
            {
                // Text such as "a < b" keeps the '<' as text.
                AppendText(sb, "<", ref lastWasSpace, maxTextChars);
                i++;
                continue;
            }

            var tagEnd = FindTagEnd(html, i + 1);
            // An unterminated tag at the end discards everything after it.
            if (tagEnd < 0) break; // malformed tail

            var tag = html[(i + 1)..tagEnd];
            i = tagEnd + 1;
            // Skips a processing instruction such as "<?xml ...?>".
            if (tag.Length == 0 || tag[0] == '?') continue; // processing instruction

            var isClosing = tag[0] == '/';
            var nameSpan = isClosing ? tag[1..] : tag;
            // Take the element name (text up to whitespace or '/').
            var nameEnd = 0;
            while (nameEnd < nameSpan.Length && !char.IsWhiteSpace(nameSpan[nameEnd]) && nameSpan[nameEnd] != '/') nameEnd++;
            var name = nameSpan[..nameEnd];
            var attrs = nameSpan[nameEnd..];

            // ---- Boilerplate containers ----
            if (IsBoilerplate(name))
            {
                // A closing tag only lowers the depth, never below zero, so a stray closing tag
                // does not make later text invisible.
                skipDepth = isClosing ? Math.Max(0, skipDepth - 1) : skipDepth + 1;
                AppendSpace(sb, ref lastWasSpace);
                continue;
            }
            if (isClosing)
            {
                // A closing block tag separates words. "foo<b>bar</b>" stays "foobar", but "</p>"
                // inserts a space.
                if (!IsInline(name)) AppendSpace(sb, ref lastWasSpace);
                continue;
            }

            // ---- Opening tags ----
            if (Is(name, "script"))
            {
                // The end is found by a case-insensitive search for "</script", so a script body
                // is never scanned for tags.
                var closeAt = IndexOfClosing(html, i, "</script");
                var body = closeAt >= 0 ? html[i..closeAt] : html[i..];
                // Keeps at most 20 ld+json blocks of at most 300,000 chars each.
                if (page.JsonLd.Count < 20 && body.Length <= 300_000
                    && TryGetAttribute(attrs, "type", out var type) && type.Contains("ld+json", StringComparison.OrdinalIgnoreCase))
                {
                    var trimmed = body.Trim();
                    if (trimmed.Length > 1) page.JsonLd.Add(trimmed.ToString());
                }
                else if (!TryGetAttribute(attrs, "type", out var scriptType) || !scriptType.Contains("json", StringComparison.OrdinalIgnoreCase))
                    page.ScriptCount++;
                // A script with no closing tag swallows the rest of the input.
                i = SkipPastClosing(html, closeAt);
                continue;
            }
            if (Is(name, "style") || Is(name, "noscript") || Is(name, "template")
                || Is(name, "svg") || Is(name, "iframe") || Is(name, "textarea") || Is(name, "select"))
            {
                // The closing search uses the name as written but compares case-insensitively. The
                // first matching closing tag ends the skip, even for nested same-name elements.
                var closeAt = IndexOfClosing(html, i, "</" + name.ToString());
                i = SkipPastClosing(html, closeAt);
                AppendSpace(sb, ref lastWasSpace);
                continue;
            }
            if (Is(name, "title"))
            {
                var closeAt = IndexOfClosing(html, i, "</title");
                // Without a closing tag the title stays empty and the rest of the input is
                // skipped.
                var title = closeAt >= 0 ? html[i..closeAt] : ReadOnlySpan<char>.Empty;
                if (page.Title.Length == 0 && title.Length > 0)
                    page.Title = Clean(title, 300);
                i = SkipPastClosing(html, closeAt);
                continue;
            }
            if (Is(name, "meta"))
            {
                ReadMeta(page, attrs);
                continue;
            }
            if (Is(name, "a"))
            {
                // A link needs a non-empty href and must be under the 800 cap. A rel that contains
                // "nofollow" anywhere drops it.
                if (page.Links.Count < 800
                    && TryGetAttribute(attrs, "href", out var href)
                    && href.Length > 0
                    && !(TryGetAttribute(attrs, "rel", out var rel) && rel.Contains("nofollow", StringComparison.OrdinalIgnoreCase)))
                {
                    // Entities are decoded first because attribute values carry them, e.g. "&amp;"
                    // inside query strings. Links seen before a <base> tag resolve against the
                    // page URL.
                    var resolved = UrlNormalizer.Resolve(baseUri, WebUtility.HtmlDecode(href.ToString()));
                    if (resolved is not null) page.Links.Add(resolved);
                }
                continue;
            }
            if (Is(name, "img"))
            {
                if (page.Images.Count < 60)
                {
                    // Prefer a real src; fall back to data-src only when src is a
                    // data: placeholder or absent (lazy-loading convention).
                    if (!TryGetAttribute(attrs, "src", out var src) || src.Length == 0
                        || src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        TryGetAttribute(attrs, "data-src", out src);
                    // If data-src is also absent, TryGetAttribute leaves src empty and the image
                    // is skipped.
                    if (src.Length > 0 && !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    {
                        // A missing alt leaves an empty span, which Clean turns into "".
                        TryGetAttribute(attrs, "alt", out var alt);
                        var resolved = UrlNormalizer.Resolve(baseUri, WebUtility.HtmlDecode(src.ToString()));
                        if (resolved is not null) page.Images.Add(new PageImage(resolved, Clean(alt, 200)));
                    }
                }
                // An image is treated as a word break even when it is not recorded.
                AppendSpace(sb, ref lastWasSpace);
                continue;
            }
            if (Is(name, "link"))
            {
                // The rel must be exactly "canonical" after trimming. ??= keeps the first one
                // found.
                if (TryGetAttribute(attrs, "rel", out var rel) && rel.Equals("canonical", StringComparison.OrdinalIgnoreCase)
                    && TryGetAttribute(attrs, "href", out var href))
                    page.Canonical ??= UrlNormalizer.Resolve(baseUri, WebUtility.HtmlDecode(href.ToString()));
                continue;
            }
            if (Is(name, "base"))
            {
                // Resolves against the page URL, not the current base, and accepts only
                // http/https. If there are several base tags, the last valid one wins.
                if (TryGetAttribute(attrs, "href", out var href)
                    && Uri.TryCreate(pageUri, href.ToString(), out var nb)
                    && (nb.Scheme == Uri.UriSchemeHttp || nb.Scheme == Uri.UriSchemeHttps))
                    baseUri = nb;
                continue;
            }
            if (Is(name, "html"))
            {
                // A lang value shorter than two chars is ignored.
                if (TryGetAttribute(attrs, "lang", out var lang) && lang.Length >= 2)
                    page.Lang = lang[..2].ToString().ToLowerInvariant();
                continue;
            }

            // Block-level element → break words apart.
            if (!IsInline(name)) AppendSpace(sb, ref lastWasSpace);
        }

        // Decoding happens after the collapse and the cap.
        page.Text = WebUtility.HtmlDecode(sb.ToString()).Trim();

        // Fall back to OpenGraph for a missing title / description.
        if (page.Title.Length == 0 && page.Meta.TryGetValue("og:title", out var ogTitle)) page.Title = ogTitle;
        if (page.Description.Length == 0 && page.Meta.TryGetValue("og:description", out var ogDesc)) page.Description = ogDesc;

        return page;
    }

    private static void ReadMeta(PageContent page, ReadOnlySpan<char> attrs)
    {
        if (!TryGetAttribute(attrs, "content", out var content)) return;
        // A name attribute takes precedence; property is read only when name is absent.
        if (!TryGetAttribute(attrs, "name", out var name) && !TryGetAttribute(attrs, "property", out name)) return;
        // Names that are empty or longer than 60 chars are ignored.
        if (name.Length == 0 || name.Length > 60) return;

        if (name.Equals("description", StringComparison.OrdinalIgnoreCase))
        {
            if (page.Description.Length == 0) page.Description = Clean(content, 400);
        }
        else if (name.Equals("robots", StringComparison.OrdinalIgnoreCase) || name.Equals("selvitorbot", StringComparison.OrdinalIgnoreCase))
        {
            // "none" implies both noindex and nofollow.
            if (content.Contains("noindex", StringComparison.OrdinalIgnoreCase) || content.Contains("none", StringComparison.OrdinalIgnoreCase))
                page.NoIndex = true;
            if (content.Contains("nofollow", StringComparison.OrdinalIgnoreCase) || content.Contains("none", StringComparison.OrdinalIgnoreCase))
                page.NoFollow = true;
        }
        else if (name.StartsWith("og:", StringComparison.OrdinalIgnoreCase) || name.StartsWith("product:", StringComparison.OrdinalIgnoreCase))
        {
            // TryAdd keeps the first value for a repeated name, up to 40 entries.
            if (page.Meta.Count < 40) page.Meta.TryAdd(name.ToString(), Clean(content, 500));
        }
    }

    // ================================================================= helpers

    private static bool Is(ReadOnlySpan<char> name, string expected)
        => name.Equals(expected, StringComparison.OrdinalIgnoreCase);

    private static bool IsBoilerplate(ReadOnlySpan<char> name)
        => Is(name, "nav") || Is(name, "footer") || Is(name, "aside");

    /// <summary>
    /// Switching on length first limits the comparisons to names of that size. Any other length is
    /// a block.
    /// </summary>
    private static bool IsInline(ReadOnlySpan<char> name) => name.Length switch
    {
        1 => Is(name, "a") || Is(name, "b") || Is(name, "i") || Is(name, "u") || Is(name, "s") || Is(name, "q"),
        2 => Is(name, "em"),
        3 => Is(name, "sup") || Is(name, "sub") || Is(name, "wbr") || Is(name, "bdi"),
        4 => Is(name, "span") || Is(name, "mark") || Is(name, "code") || Is(name, "abbr") || Is(name, "font") || Is(name, "cite"),
        5 => Is(name, "small"),
        6 => Is(name, "strong"),
        _ => false,
    };

    /// <summary>Index of the terminating <c>&gt;</c> of a tag, honoring quoted attributes.</summary>
    private static int FindTagEnd(ReadOnlySpan<char> html, int start)
    {
        // Stops the quote-aware scan after 65,536 chars.
        var limit = Math.Min(html.Length, start + 65_536); // tags can't be longer than this
        var quote = '\0';
        for (int k = start; k < limit; k++)
        {
            var ch = html[k];
            // A '>' inside quotes does not end the tag, e.g. in <a title="x>y">.
            if (quote != 0) { if (ch == quote) quote = '\0'; }
            else if (ch == '"' || ch == '\'') quote = ch;
            else if (ch == '>') return k;
        }
        // Unterminated (tag soup): fall back to a plain '>' scan.
        var plain = html[start..].IndexOf('>');
        // If there is no end within the limit or a quote is left open, this takes the first '>'
        // and ignores quotes.
        return plain < 0 ? -1 : start + plain;
    }

    private static int IndexOfClosing(ReadOnlySpan<char> html, int from, string closing)
    {
        var rel = html[from..].IndexOf(closing, StringComparison.OrdinalIgnoreCase);
        return rel < 0 ? -1 : from + rel;
    }

    private static int SkipPastClosing(ReadOnlySpan<char> html, int closingStart)
    {
        // A missing closing tag sends the scan to the end of the input.
        if (closingStart < 0) return html.Length;
        var gt = html[closingStart..].IndexOf('>');
        return gt < 0 ? html.Length : closingStart + gt + 1;
    }

    private static void AppendSpace(StringBuilder sb, ref bool lastWasSpace)
    {
        // Prevents two spaces in a row, since the flag tracks the last char written.
        if (lastWasSpace) return;
        sb.Append(' ');
        lastWasSpace = true;
    }

    /// <summary>Appends <paramref name="s"/>, collapsing whitespace and stripping control chars.</summary>
    private static void AppendText(StringBuilder sb, ReadOnlySpan<char> s, ref bool lastWasSpace, int max)
    {
        // Checks the length after every appended char, so the builder stops at exactly max.
        if (sb.Length >= max) return;
        foreach (var ch in s)
        {
            // Control chars are treated as whitespace, so they collapse into one space with it.
            if (char.IsWhiteSpace(ch) || char.IsControl(ch))
            {
                if (!lastWasSpace) { sb.Append(' '); lastWasSpace = true; }
            }
            else
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
            if (sb.Length >= max) return;
        }
    }

    private static string Clean(ReadOnlySpan<char> s, int max)
    {
        if (s.Length == 0) return "";
        var sb = new StringBuilder(Math.Min(s.Length, max));
        // Starting as true drops leading whitespace.
        var flag = true;
        // Collects up to twice the limit before decoding because entities shrink. "&amp;" is five
        // chars but one after decoding; the result is then cut to max.
        AppendText(sb, s, ref flag, max * 2);
        var decoded = WebUtility.HtmlDecode(sb.ToString()).Trim();
        return decoded.Length > max ? decoded[..max] : decoded;
    }

    /// <summary>Extracts <c>name="value"</c> from an attribute span (single or double quotes, bare values).</summary>
    public static bool TryGetAttribute(ReadOnlySpan<char> attrs, ReadOnlySpan<char> name, out ReadOnlySpan<char> value)
    {
        int idx = 0, end = attrs.Length;
        while (idx < end)
        {
            while (idx < end && (char.IsWhiteSpace(attrs[idx]) || attrs[idx] == '/')) idx++;
            var nameStart = idx;
            while (idx < end && !char.IsWhiteSpace(attrs[idx]) && attrs[idx] != '=' && attrs[idx] != '/') idx++;
            var attrName = attrs[nameStart..idx];

            while (idx < end && char.IsWhiteSpace(attrs[idx])) idx++;
            ReadOnlySpan<char> val = default;
            // A bare attribute such as "async" keeps an empty value but still matches by name.
            if (idx < end && attrs[idx] == '=')
            {
                idx++;
                while (idx < end && char.IsWhiteSpace(attrs[idx])) idx++;
                if (idx < end && (attrs[idx] == '"' || attrs[idx] == '\''))
                {
                    var q = attrs[idx++];
                    var closeRel = attrs[idx..].IndexOf(q);
                    // An unclosed quote takes the rest of the span as the value.
                    if (closeRel < 0) closeRel = end - idx;
                    val = attrs.Slice(idx, closeRel);
                    idx = Math.Min(end, idx + closeRel + 1);
                }
                else
                {
                    var vs = idx;
                    while (idx < end && !char.IsWhiteSpace(attrs[idx])) idx++;
                    // An unquoted value runs to the next whitespace.
                    val = attrs[vs..idx];
                }
            }
            else if (attrName.Length == 0)
            {
                // Advances by one char when neither a name nor '=' was read, so the loop cannot
                // stall.
                idx++; // progress guard
                continue;
            }

            // The first attribute with that name, compared case-insensitively, is the one
            // returned.
            if (attrName.Length > 0 && attrName.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = val.Trim();
                return true;
            }
        }
        // A missing attribute yields an empty span, which callers treat as an empty value.
        value = default;
        return false;
    }
}
