namespace SelviTor.Core.Ai;

/// <summary>Antwort des Servers auf <c>/api/ai/expand</c>: Suchbegriffe zur Anfrage.</summary>
/// <param name="State">"done", sonst der Grund, warum es keine Begriffe gibt.</param>
/// <param name="Message">Meldung für den Benutzer, oder <c>null</c>.</param>
public sealed record AiKeywordsResponse(string Query, string State, string? Message, List<string> Keywords);
