using System.Text;
using SelviTor.Core.Text;

namespace SelviTor.Core.Api;

/// <summary>Baut den Textauszug eines Treffers mit hervorgehobenen Suchwörtern.</summary>
public static class SnippetBuilder
{
    /// <summary>
    /// A window of at most maxChars around the first highlighted word (the text's start when there
    /// is none), cut at word boundaries with "…" where cut. Words whose normalized token is in
    /// highlight become parts with Hit set; highlight must compare ordinally.
    /// </summary>
    public static List<SnippetPart> Build(string text, HashSet<string> highlight, int maxChars)
    {
        var lookup = highlight.GetAlternateLookup<ReadOnlySpan<char>>();
        Span<char> scratch = stackalloc char[42];
        var first = 0;
        var en = new TokenEnumerator(text.AsSpan(), scratch);
        while (en.MoveNext())
        {
            if (lookup.Contains(en.Current)) { first = en.TokenStart; break; }
        }

        // Ein Drittel des Fensters steht vor dem ersten Treffer; Anfang und Ende auf Wortgrenzen.
        var start = Math.Max(0, first - maxChars / 3);
        while (start > 0 && start < first && !char.IsWhiteSpace(text[start - 1])) start++;
        var end = Math.Min(text.Length, start + maxChars);
        var cut = end;
        while (cut < text.Length && cut > start && !char.IsWhiteSpace(text[cut])) cut--;
        if (cut > start) end = cut;

        var parts = new List<SnippetPart>();
        var window = text.AsSpan(start, end - start);
        var plain = new StringBuilder(start > 0 ? "…" : "");
        var last = 0;
        en = new TokenEnumerator(window, scratch);
        while (en.MoveNext())
        {
            if (!lookup.Contains(en.Current))
                continue;
            plain.Append(window[last..en.TokenStart]);
            if (plain.Length > 0) parts.Add(new SnippetPart(plain.ToString(), false));
            plain.Clear();
            parts.Add(new SnippetPart(window[en.TokenStart..en.TokenEnd].ToString(), true));
            last = en.TokenEnd;
        }
        plain.Append(window[last..]).Append(end < text.Length ? "…" : "");
        if (plain.Length > 0) parts.Add(new SnippetPart(plain.ToString(), false));
        return parts;
    }
}
