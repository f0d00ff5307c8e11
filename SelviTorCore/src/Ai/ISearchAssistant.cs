using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SelviTor.Core.Ai;

/// <summary>
/// KI-Unterstützung für Suchen. Was auch immer die KI liefert, ist nur eine
/// Verbesserung: wer eine der Methoden mit dem Ergebnis „nicht verfügbar"
/// behandelt, muss zur einfachen Suche zurückfallen – keine Suche darf an der
/// KI hängen.
/// </summary>
public interface ISearchAssistant
{
    /// <summary>Erweitert eine Suchanfrage um weitere Suchbegriffe, passend zur Suchart.</summary>
    /// <returns>
    /// Suchbegriffe für die OR-Suche oder eine leere Liste, wenn die KI nichts dazu beitragen kann.
    /// </returns>
    Task<IReadOnlyList<string>> ExpandQueryAsync(string query, AiSearchKind kind,
        CancellationToken ct = default);

    /// <summary>
    /// Bewertet gefundene Treffer; unbrauchbare Einträge der Antwort fallen weg.
    /// </summary>
    Task<IReadOnlyList<AiRanking>> RankAsync(string query, IReadOnlyList<AiCandidate> candidates,
        AiSearchKind kind, CancellationToken ct = default);
}

/// <summary>
/// Wonach gesucht wird. Was in einer Website-Suche hilft (Synonyme und Fachbegriffe fürs Web), wäre
/// in der Dateisuche falsch: Beispiele, Anweisungen und Wertung müssen zur Suchfläche passen.
/// </summary>
public enum AiSearchKind
{
    /// <summary>Die Websuche.</summary>
    Web,

    /// <summary>Der Preissuchmaschinen-Dienst: Produktangebote mit Preis.</summary>
    Products,

    /// <summary>Die Lokale Suche: Dateien auf dem Datenträger.</summary>
    Files
}
