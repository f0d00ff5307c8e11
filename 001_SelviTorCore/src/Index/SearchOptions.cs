namespace SelviTor.Core.Index;

public sealed class SearchOptions
{
    public int Count { get; init; } = 10;
    public int Offset { get; }
    public SortMode Sort { get; }
    /// <summary>Range filter on <see cref="DocMeta.Num"/>.</summary>
    public double? MinNum { get; }
    public double? MaxNum { get; }
    /// <summary>Cap per host; 0 disables.</summary>
    public int MaxPerHost { get; }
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
