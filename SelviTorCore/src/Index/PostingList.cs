/*
 * Stores one term's postings as 7-bit varints in a growable byte buffer. Add writes each doc id as
 * a gap from the previous one and positions as gaps from each other, so documents must arrive in
 * ascending order. PostingReader.MoveNext sums the gaps back, skips positions while noting their
 * offset, and ReadPositions decodes them on demand.
 */
using System.Runtime.CompilerServices;

namespace SelviTor.Core.Index;

/// <summary>
/// Varint-encoded postings: per doc <c>[docDelta][bodyTf][titleTf][posCount][posDeltas...]</c>.</summary>
internal sealed class PostingList
{
    public byte[] Data = new byte[12]; // grown on demand
    public int Size, Count, LastDoc = -1;

    public void Add(int docId, int bodyTf, int titleTf, ReadOnlySpan<int> positions)
    {
        // Sizes for the worst case up front so Write needs no growth check: four header values
        // plus each position, five bytes apiece.
        int worst = Size + 5 * (1 + 3 + positions.Length); // at most five bytes per u32 varint
        if (worst > Data.Length)
        {
            Array.Resize(ref Data, Math.Max(worst, Data.Length * 2));
        }
        // LastDoc starts at -1, so doc 0 is written as gap 1 and a reader starting at Doc -1
        // recovers 0.
        Write(docId - LastDoc);
        Write(bodyTf);
        Write(titleTf);
        Write(positions.Length);
        int prev = 0;
        foreach (int p in positions)
        {
            Write(p - prev);
            prev = p;
        }
        LastDoc = docId;
        Count++;
    }

    private void Write(int value)
    {
        // Low seven bits go first, with the high bit set while more follow; e.g. 300 becomes 0xAC
        // then 0x02.
        uint v = (uint)value;
        while (v >= 128)
        {
            Data[Size++] = (byte)(v | 0x80);
            v >>= 7;
        }
        Data[Size++] = (byte)v;
    }

    public PostingReader GetReader() => new(Data.AsSpan(0, Size));

    public static int ReadPositions(ReadOnlySpan<byte> data, int offset, int count, Span<int> destination)
    {
        // Decodes at most as many positions as destination holds, re-adding the gaps; offset is
        // expected to be a reader's PosOffset.
        int n = Math.Min(count, destination.Length);
        int prev = 0;
        for (int i = 0; i < n; i++)
        {
            prev += PostingReader.ReadVarint(data, ref offset);
            destination[i] = prev;
        }
        return n;
    }
}

internal ref struct PostingReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private int _pos = 0;
    public int Doc = -1, BodyTf, TitleTf;
    public int PosCount, PosOffset;
    public readonly ReadOnlySpan<byte> Data => _data;

    /// <summary>
    /// Liest den nächsten Eintrag; die Positionen werden nur übersprungen, PosOffset zeigt auf sie.
    /// </summary>
    public bool MoveNext()
    {
        if (_pos >= _data.Length)
            return false;
        Doc += ReadVarint(_data, ref _pos);
        BodyTf = ReadVarint(_data, ref _pos);
        TitleTf = ReadVarint(_data, ref _pos);
        PosCount = ReadVarint(_data, ref _pos);
        PosOffset = _pos;
        for (var i = 0; i < PosCount; i++)
            ReadVarint(_data, ref _pos);
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ReadVarint(ReadOnlySpan<byte> data, ref int pos)
    {
        uint result = 0;
        int shift = 0;
        while (true)
        {
            byte b = data[pos++];
            result |= (uint)(b & 0x7F) << shift;
            if (b < 0x80)
            {
                return (int)result;
            }
            shift += 7;
        }
    }
}
