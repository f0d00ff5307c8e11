namespace SelviTor.Core.Index;

public sealed class SearchOptions
{
    public int Count { get; init; } = 10;
    public int Offset { get; init; }
    public SortMode Sort { get; init; }
    /// <summary>Range filter on <see cref="DocMeta.Num"/>.</summary>
    public double? MinNum { get; init; }
    public double? MaxNum { get; init; }
    /// <summary>Cap per host; 0 disables.</summary>
    public int MaxPerHost { get; init; }
    /// <summary>When strict AND matches nothing, allow a relaxed retry.</summary>
    public bool AllowRelaxed { get; init; }
}

public sealed class SearchHits
{
    /// <summary>
    /// Holds only the current page; Total counts all matches.
    /// </summary>
    public List<SearchHit> Hits { get; init; } = new();
    /// <summary>Matches before paging.</summary>
    public int Total { get; init; }
    /// <summary>Strict AND matched nothing; results come from a relaxed retry.</summary>
    public bool Relaxed { get; init; }
}
