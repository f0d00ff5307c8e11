/*
 * Per-document record carried by search hits: text fields, a length, ticks, a numeric range-filter
 * value and a deletion flag.
 */
namespace SelviTor.Core.Index;

public sealed class DocMeta
{
    public string Url = "", Title = "", Text = "", Host = "", Lang = "";
    public int Length;
    public long Ticks;
    public double Num;
    /// <summary>Opaque caller data.</summary>
    public string? Payload;
    /// <summary>Tombstone.</summary>
    public bool Deleted;
    internal byte Depth;
}
