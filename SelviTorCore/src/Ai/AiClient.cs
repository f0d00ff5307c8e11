using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelviTor.Core.Index;

namespace SelviTor.Core.Ai;

/// <summary>
/// Helpers for LLM-assisted search.
/// </summary>
public sealed class AiSearchService
{
    /// <summary>True when the query should be answered from the index alone, without an LLM.</summary>
    public static bool IsPlain(ParsedQuery q) =>
        q.Terms.Count > 0 && q.Phrases.Count == 0 && q.Excluded.Count == 0
        && q.TitleTerms.Count == 0 && q.Site is null && q.Lang is null
        && q.Terms.Any(t => t.Length >= 3) && q.Terms.Any(AiClient.IsDescriptive);

    /// <summary>
    /// Turns a keyword into a query: quote and colon characters become spaces, leading
    /// <c>-</c> and <c>#</c> are stripped, and a multi-word keyword is quoted as a phrase.
    /// </summary>
    public static string KeywordQuery(string keyword)
    {
        var words = new System.Text.StringBuilder(keyword.Length);
        foreach (var c in keyword)
            words.Append(c is '"' or ':' or '“' or '”' or '„' ? ' ' : c);
        // Trims again after stripping, so "- foo" yields "foo". For "-foo: bar" this gives "foo
        // bar", with the inner double space kept.
        var q = words.ToString().Trim().TrimStart('-', '#').Trim();
        // A keyword of several words becomes a quoted phrase; "foo  bar" turns into "\"foo
        // bar\"".
        return q.Contains(' ') ? "\"" + q + "\"" : q;
    }
}

/// <summary>Einschätzung einzelner Suchbegriffe für die KI-Stufe.</summary>
public static class AiClient
{
    /// <summary>Häufige Funktionswörter (normalisiert wie der Tokenizer) ohne eigene Bedeutung.</summary>
    private static readonly HashSet<string> FunctionWords = new(StringComparer.Ordinal)
    {
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "und", "oder", "mit", "von", "fur",
        "auf", "aus", "bei", "nach", "uber", "unter", "wie", "was", "wer", "ist", "sind", "nicht",
        "the", "and", "for", "with", "from", "that", "this", "are", "not", "how", "what"
    };

    /// <summary>Ob ein Begriff Bedeutung trägt: keine reine Zahl und kein Funktionswort.</summary>
    public static bool IsDescriptive(string term) =>
        !term.All(char.IsDigit) && !FunctionWords.Contains(term);
}

/// <summary>Failure talking to the model.</summary>
public sealed class AiServiceException : Exception
{
    public AiServiceException(string message, Exception? inner = null) : base(message, inner) { }
    public HttpStatusCode? Status { get; init; }
}
