/*
 * Turns a search-box string into a ParsedQuery in one left-to-right scan. Quoted spans become
 * phrases, or a plain term when they hold one token. A leading minus adds exclusions, and site:,
 * intitle: and lang: prefixes fill their own fields, while other words are tokenized into required
 * terms. Lists skip duplicates, and a shared term budget stops the scan early.
 */
using SelviTor.Core.Text;

namespace SelviTor.Core.Index;

public sealed class ParsedQuery
{
    public string Raw { get; init; } = "";
    public List<string> Terms { get; } = new();            // positive conjunctive
    public List<string[]> Phrases { get; } = new();        // exact sequences
    public List<string> TitleTerms { get; } = new();       // intitle:
    public List<string> Excluded { get; } = new();
    public string? Site { get; set; }
    public string? Lang { get; set; }
    public bool IsEmpty => Terms.Count == 0 && Phrases.Count == 0 && TitleTerms.Count == 0;

    /// <summary>Everything that should be highlighted in snippets.</summary>
    public HashSet<string> HighlightTerms()
    {
        // Uses ordinal comparison, so terms match exactly as the tokenizer produced them.
        var set = new HashSet<string>(Terms, StringComparer.Ordinal);
        foreach (var p in Phrases)
        {
            set.UnionWith(p);
        }
        set.UnionWith(TitleTerms);
        return set;
    }
}

/// <summary>
/// Google-style operators: <c>word</c> AND, <c>"a b"</c> phrase, <c>-word</c> NOT,
/// <c>intitle:word</c>, <c>site:host</c>, <c>lang:xx</c>. No OR parentheses — keeps
/// parsing trivially robust and is exactly what a search box should offer.
/// </summary>
public static class QueryParser
{
    public static ParsedQuery Parse(string? raw)
    {
        raw = (raw ?? "").Trim();
        // Input is trimmed and cut to 400 characters before scanning.
        if (raw.Length > 400)
        {
            raw = raw[..400];
        }

        var q = new ParsedQuery { Raw = raw };
        // Budget is checked only before each word, so the word or phrase that crosses zero is
        // still kept whole.
        int termBudget = 16; // hard cap on intersection width
        int i = 0;
        while (i < raw.Length && termBudget > 0)
        {
            char c = raw[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            if (IsQuote(c))
            {
                // An unclosed quote runs to the end of the input; any of the four quote characters
                // closes it.
                int end = i + 1;
                while (end < raw.Length && !IsQuote(raw[end]))
                {
                    end++;
                }
                var toks = Tokenizer.Tokenize(raw.AsSpan(i + 1, end - i - 1));
                // Phrases keep at most eight tokens.
                if (toks.Count > 8)
                {
                    toks.RemoveRange(8, toks.Count - 8);
                }
                // A quoted single word acts as an ordinary term; an empty quote adds nothing and
                // costs nothing.
                if (toks.Count == 1)
                {
                    AddUnique(q.Terms, toks[0]);
                }
                else if (toks.Count > 1)
                {
                    q.Phrases.Add(toks.ToArray());
                }
                termBudget -= toks.Count;
                // Skips the closing quote; Math.Min covers the unclosed case where end already
                // equals the length.
                i = Math.Min(raw.Length, end + 1);
                continue;
            }

            int start = i;
            while (i < raw.Length && !char.IsWhiteSpace(raw[i]) && !IsQuote(raw[i]))
            {
                i++;
            }
            var word = raw.AsSpan(start, i - start);

            // A lone '-' has length 1 and falls through to plain term handling. Exclusions consume
            // no budget.
            if (word.Length > 1 && word[0] == '-')
            {
                foreach (var t in Tokenizer.Tokenize(word[1..]))
                {
                    AddUnique(q.Excluded, t);
                }
            }
            else if (word.StartsWith("site:", StringComparison.OrdinalIgnoreCase))
            {
                var host = word[5..].ToString().ToLowerInvariant();
                var scheme = host.IndexOf("://", StringComparison.Ordinal);
                if (scheme >= 0)
                {
                    host = host[(scheme + 3)..];
                }
                var slash = host.IndexOf('/');
                if (slash >= 0)
                {
                    host = host[..slash];
                }
                if (host.StartsWith("www.", StringComparison.Ordinal))
                {
                    host = host[4..];
                }
                if (host.Length > 0)
                {
                    q.Site = host;
                }
            }
            else if (word.StartsWith("intitle:", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var t in Tokenizer.Tokenize(word[8..]))
                {
                    AddUnique(q.TitleTerms, t);
                    termBudget--;
                }
            }
            else if (word.StartsWith("lang:", StringComparison.OrdinalIgnoreCase))
            {
                // Takes exactly the two letters after 'lang:', so 'lang:german' gives 'ge' and
                // 'lang:d' is ignored.
                if (word.Length >= 7)
                {
                    q.Lang = word.Slice(5, 2).ToString().ToLowerInvariant();
                }
            }
            else
            {
                foreach (var t in Tokenizer.Tokenize(word))
                {
                    AddUnique(q.Terms, t);
                    termBudget--;
                }
            }
        }
        return q;
    }

    /// <summary>
    /// Opening and closing typographic quotes are accepted interchangeably with ASCII ones.
    /// </summary>
    private static bool IsQuote(char c) => c is '"' or '“' or '”' or '„';

    private static void AddUnique(List<string> list, string term)
    {
        if (!list.Contains(term))
        {
            list.Add(term);
        }
    }
}
