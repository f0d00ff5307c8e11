namespace SelviTor.Core.Index;

/// <summary>Wie Treffer geordnet werden.</summary>
public enum SortMode
{
    /// <summary>Nach Relevanz.</summary>
    Relevance,

    /// <summary>Nach einer sortierbaren Zahl, steigend.</summary>
    NumAscending,

    /// <summary>Nach einer sortierbaren Zahl, fallend.</summary>
    NumDescending
}
