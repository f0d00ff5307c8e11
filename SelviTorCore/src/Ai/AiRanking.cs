namespace SelviTor.Core.Ai;

/// <summary>
/// Bewertung eines Kandidaten – ein Eintrag der <c>results</c>-Antwort, schon aufgelöst.
/// </summary>
/// <param name="Id">Kandidaten-Nummer aus dem Aufruf.</param>
/// <param name="Relevance">Wert von 0 (passt nicht) bis 1 (passt genau).</param>
/// <param name="Reason">Kurze Begründung des Modells. <c>null</c>, wenn keine geliefert wurde.</param>
public sealed record AiRanking(int Id, double Relevance, string? Reason);
