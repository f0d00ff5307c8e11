/*
 * Immutable records that carry local search results to callers: LocalSearchResponse wraps
 * LocalResult hits with counts and timing, and LocalAiResponse wraps LocalAiHit entries that pair
 * a result with a relevance score and reason.
 */
using System;
using System.Text.Json.Serialization;

namespace SelviTor.Core.Local;

using System.Collections.Generic;
using SelviTor.Core.Api;

/// <summary>Ein Treffer im lokalen Modus.</summary>
public sealed record LocalResult(
    string Id,
    string Kind,
    string Title,
    string Location,
    string Type,
    List<SnippetPart> Snippet,
    DateTime? ModifiedUtc,
    long? Size,
    string Url = null);

/// <summary>Antwort einer lokalen Suche.</summary>
public sealed record LocalSearchResponse(
    string Query,
    int Total,
    double TookMs,
    bool Relaxed,
    bool Indexing,
    int Files,
    List<LocalResult> Results)
{
    /// <summary>
    /// Keeps only the query: totals and time are zero, both flags are false and the result list is
    /// empty.
    /// </summary>
    public static LocalSearchResponse Empty(string query) =>
        new(query, 0, 0.0, false, false, 0, []);
}

/// <summary>Einzelner Treffer inkl. Relevanz-Score und Bewertungsbegründung.</summary>
public sealed record LocalAiHit(
    LocalResult Result,
    double Relevance,
    string Reason);

/// <summary>Antwort auf eine Suche im KI-Modus.</summary>
public sealed record LocalAiResponse(
    string Query,
    string State,
    string Message,
    string Mode,
    List<string> Keywords,
    double TookMs,
    List<LocalAiHit> Results)
{
    /// <summary>
    /// Keywords and hits are empty and time is zero, so state, mode and message alone describe the
    /// outcome.
    /// </summary>
    public static LocalAiResponse Of(string query, string state, string mode = "off", string message = null)
        => new(query, state, message, mode, [], 0.0, []);
}
