namespace SelviTor.Core.Ai;

/// <summary>Ein Treffer der normalen Suche, wie er der KI zur Bewertung vorgelegt wird.</summary>
/// <param name="Id">Nummer innerhalb des Aufrufs.</param>
/// <param name="Title">Titel der Seite, Produktname oder Dateiname.</param>
/// <param name="Source">Website, Shop beziehungsweise Ordner – hilft der Bewertung bei der Einordnung.</param>
/// <param name="Excerpt">Auszug zum Treffer.</param>
public sealed record AiCandidate(int Id, string Title, string Source, string Excerpt);
