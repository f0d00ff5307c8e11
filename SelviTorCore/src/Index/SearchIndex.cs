/*
 * Keeps an in-memory inverted index behind one reader-writer lock. AddOrUpdate tokenizes a page
 * outside the lock, then takes the write lock to append a new document slot and add one posting
 * per term. Replaced or removed pages are only flagged as deleted, so a document id always stays a
 * valid index into _docs. Search decodes each distinct query term once, runs SearchAll, and may
 * fall back to a majority-of-terms pass; every hit goes through Accept into a bounded heap, then
 * host spreading and paging. Completion reads a sorted term snapshot, and Save and Load write and
 * read the same fixed field order.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using SelviTor.Core.Text;

namespace SelviTor.Core.Index;

public sealed partial class SearchIndex
{
    /// <summary>
    /// Writers (AddOrUpdate, Remove) hold the write lock; Search, the lookups, the snapshot copy
    /// and the Save body hold the read lock.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new();
    private readonly Dictionary<string, PostingList> _terms = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only URLs that are still live, each pointing at its newest slot; a removed URL leaves
    /// the map.
    /// </summary>
    private readonly Dictionary<string, int> _urlToDoc = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only when a term is new to the whole index and its original token was at most 40
    /// chars with a non-ASCII character; the first spelling seen wins.
    /// </summary>
    private readonly Dictionary<string, string> _surface = new(StringComparer.Ordinal);   // term → einmal gesehene Schreibweise (Index-Abfrage)
    /// <summary>
    /// Slots are never removed here: deleted ones stay flagged so that posting lists keep pointing
    /// at valid indexes.
    /// </summary>
    private readonly List<DocMeta> _docs = [];
    /// <summary>
    /// Sum of Length over live documents only; Search divides it by _liveDocs to get the average
    /// length for scoring.
    /// </summary>
    private long _totalLength;
    private int _liveDocs;
    /// <summary>
    /// Bumped on every change; GetSnapshot compares it with the snapshot's version.
    /// </summary>
    private int _version;
    /// <summary>
    /// Replaced as a whole reference; a reader keeps using whichever snapshot it picked up.
    /// </summary>
    private TermSnapshot? _snapshot;

    /// <summary>
    /// The volatile read lets callers poll the count without taking the lock.
    /// </summary>
    public int Count => Volatile.Read(ref _liveDocs);

    /// <summary>
    /// Title tokens get positions 0..pos-1, and body token k gets pos + 50 + k. With 3 title tokens
    /// the body starts at 53, so a phrase can never join the last title word with the first body
    /// word.
    /// </summary>
    public void AddOrUpdate(string url, string title, string text, string host, string lang, long ticks,
        double num = 0, string? payload = null, int storeChars = 2000)
    {
        // Analyse (Tokenisieren + Zählen) passiert außerhalb des Locks.
        var acc = new Dictionary<string, TermAcc>(256, StringComparer.Ordinal);
        // The span-keyed lookup probes the dictionary without allocating; a string key is only
        // created in GetAcc when a term is new.
        var lookup = acc.GetAlternateLookup<ReadOnlySpan<char>>();
        Span<char> scratch = stackalloc char[42];
        var pos = 0;
        var en = new TokenEnumerator(title.AsSpan(), scratch);
        // MoveNext runs before the cap test, so at most 64 title tokens are counted and any
        // further ones are consumed and dropped.
        while (en.MoveNext() && pos < 64) // einige Titel enthalten den gesamten Fließtext (SPAs ohne <title>)
        {
            // The slice of the raw title is used only for the surface spelling, not for the key.
            var a = GetAcc(lookup, en.Current, title.AsSpan(en.TokenStart, en.TokenEnd - en.TokenStart));
            a.TitleTf++; a.AddPosition(pos++);
        }
        var bodyTokens = 0;
        en = new TokenEnumerator(text.AsSpan(), scratch);
        // At most 20000 body tokens are counted; bodyTokens ends as the number kept and feeds
        // Length together with the title count.
        for (; en.MoveNext() && bodyTokens < 20000; bodyTokens++)
        {
            var a = GetAcc(lookup, en.Current, text.AsSpan(en.TokenStart, en.TokenEnd - en.TokenStart));
            a.BodyTf++; a.AddPosition(pos + 50 + bodyTokens); // Titel-Wörter belegen Pos 0..n; Body + Phrasen-Versatz
        }

        // Only the first storeChars characters are stored, while the terms come from the whole
        // text up to the token cap.
        var meta = new DocMeta
        {
            Url = url, Title = title,
            Text = text.Length > storeChars ? text[..storeChars] : text, // Snippet-Quelle + Titel-Mismatch-Prüfung
            Host = host, Lang = lang ?? "", Length = Math.Max(1, bodyTokens + pos),
            Ticks = ticks, Num = num, Payload = payload, Depth = UrlDepth(url)
        };

        _lock.EnterWriteLock();
        try
        {
            // A new id is always the current list count, so every posting list receives ids in
            // ascending order; the binary search in Accept relies on this. Re-adding a URL
            // therefore retires the old slot instead of rewriting it.
            if (_urlToDoc.TryGetValue(url, out var old))
                MarkDeleted(old);

            var docId = _docs.Count;
            _docs.Add(meta);
            _urlToDoc[url] = docId;
            _liveDocs++;
            _totalLength += meta.Length;

            // Counts are clamped to the posting widths, so 70000 body hits are stored as 65535 and
            // 300 title hits as 255.
            foreach (var (term, a) in acc)
            {
                if (!_terms.TryGetValue(term, out var pl))
                {
                    pl = new PostingList();
                    _terms.Add(term, pl);
                    if (a.Surface is not null)
                        _surface[term] = a.Surface;
                }
                pl.Add(docId, Math.Min(a.BodyTf, ushort.MaxValue), Math.Min(a.TitleTf, byte.MaxValue),
                    a.Pos.AsSpan(0, a.NPos));
            }
            _version++;
        }
        finally { _lock.ExitWriteLock(); }
    }

    /// <summary>
    /// Returns this document's accumulator for a normalized token, creating it on the first
    /// occurrence. The surface spelling is taken from that first occurrence only, lowercased with
    /// the invariant culture.
    /// </summary>
    private static TermAcc GetAcc(Dictionary<string, TermAcc>.AlternateLookup<ReadOnlySpan<char>> lookup,
        ReadOnlySpan<char> term, ReadOnlySpan<char> original)
    {
        if (!lookup.TryGetValue(term, out var a))
        {
            a = new TermAcc();
            if (original.Length <= 40 && original.ContainsAnyExceptInRange('\x00', '\x7F'))
                a.Surface = original.ToString().ToLowerInvariant();
            lookup[term] = a; // Schlüsselkopie nur pro neuem Term, nicht pro Vorkommen
        }
        return a;
    }

    /// <summary>Wie ein Term einmal geschrieben wurde (transliteriert ile→ыle); sonst der Term selbst.</summary>
    private string Display(string term) => _surface.TryGetValue(term, out var s) ? s : term;

    /// <summary>
    /// Returns false for an unknown URL. Otherwise the postings stay in place and Accept and
    /// SearchAny skip the flagged slot.
    /// </summary>
    public bool Remove(string url)
    {
        _lock.EnterWriteLock();
        try
        {
            if (!_urlToDoc.Remove(url, out var id))
                return false;
            MarkDeleted(id);
            _version++;
            return true;
        }
        finally { _lock.ExitWriteLock(); }
    }

    /// <summary>
    /// A second call on the same slot returns early, so the live count and the total length drop
    /// only once per document.
    /// </summary>
    private void MarkDeleted(int id)
    {
        var meta = _docs[id];
        if (meta.Deleted)
            return;
        meta.Deleted = true;
        meta.Text = ""; meta.Payload = null; // Speicher freigeben, Metadaten bleiben bis Compact
        _liveDocs--;
        _totalLength -= meta.Length;
    }

    public bool TryGetTicks(string url, out long ticks)
    {
        _lock.EnterReadLock();
        try
        {
            // Gives the ticks of the current version of a URL; an unknown URL yields 0 and false.
            if (_urlToDoc.TryGetValue(url, out var id)) { ticks = _docs[id].Ticks; return true; }
            ticks = 0; return false;
        }
        finally { _lock.ExitReadLock(); }
    }

    public List<string> GetUrls()
    {
        _lock.EnterReadLock();
        // The list is copied under the lock, so the caller can enumerate it while writers
        // continue.
        try { return new List<string>(_urlToDoc.Keys); }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>Pfadtiefe einer URL (Segmente bis Query/Fragment) — aus dieser URL selbst rekonstruierbar, deshalb nicht persistiert.</summary>
    private static byte UrlDepth(string url)
    {
        var schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return 0;
        var depth = 0;
        for (var i = schemeEnd + 3; i < url.Length; i++)
        {
            var c = url[i];
            if (c is '?' or '#') { depth++; break; }
            if (c == '/' && i + 1 < url.Length && url[i + 1] != '?') depth++;
        }
        // Capped at 20 so that the value fits the byte.
        return (byte)Math.Min(depth, 20);
    }

    // ---------- Suche ----------

    private sealed class TermAcc
    {
        public int BodyTf;
        public int TitleTf;
        public int NPos;
        public string? Surface;
        public int[] Pos = new int[4];

        /// <summary>
        /// Keeps only the first 32 positions of a term per document, growing the array 4→8→16→32;
        /// the frequency counters keep counting past that.
        /// </summary>
        public void AddPosition(int p)
        {
            if (NPos >= 32)
                return;
            if (NPos == Pos.Length)
                Array.Resize(ref Pos, Pos.Length * 2);
            Pos[NPos++] = p;
        }
    }

    /// <summary>
    /// One term's posting list unpacked into parallel arrays indexed by entry. Positions are not
    /// copied: only an offset and count into List.Data are kept for ReadPositions.
    /// </summary>
    private sealed class Decoded
    {
        public required PostingList List;
        public required int[] Docs;
        public required ushort[] BodyTf;
        public required byte[] TitleTf;
        public required byte[] PosCount;
        public required int[] PosOffset;
        public int Count;
        public float Idf;
        /// <summary>AND-Term kam nur im Titel vor (title:-Operator) — Scoring wertet ihn als Titeltreffer.</summary>
        public bool TitleOnly;
        public string Term = "";
    }

    private Decoded? Decode(string term)
    {
        // Null for an unknown or empty term, which Require records as missing.
        if (!_terms.TryGetValue(term, out var pl) || pl.Count == 0)
            return null;

        var n = pl.Count;
        var d = new Decoded
        {
            List = pl,
            Docs = new int[n], BodyTf = new ushort[n], TitleTf = new byte[n], PosCount = new byte[n], PosOffset = new int[n],
            Term = term
        };
        var reader = pl.GetReader();
        var i = 0;
        for (; reader.MoveNext() && i < n; i++)
        {
            d.Docs[i] = reader.Doc;
            d.BodyTf[i] = (ushort)reader.BodyTf;
            d.TitleTf[i] = (byte)reader.TitleTf;
            d.PosCount[i] = (byte)reader.PosCount;
            d.PosOffset[i] = reader.PosOffset;
        }
        // Count is the number of entries actually read, never more than the list's stored count.
        d.Count = i;

        // Postings of deleted slots stay in the list, so i can exceed the live count; Min keeps
        // the numerator from going negative. With 100 live docs and i = 10: ln(1 + 90.5/10.5) ≈
        // 2.26.
        var liveDocs = Math.Max(_liveDocs, 1);
        d.Idf = MathF.Log(1f + (liveDocs - Math.Min(i, liveDocs) + .5f) / (i + .5f));
        return d;
    }

    public SearchHits Search(ParsedQuery query, SearchOptions options)
    {
        if (query.IsEmpty)
            return new SearchHits();

        // Offset 20 and Count 10 keep 30 hits; with MaxPerHost set, 30*3+20 = 110. The cap of 1000
        // means offsets past 1000 ranked hits return an empty page.
        var needHeap = Math.Clamp(options.Offset + options.Count, 1, 1000); // flache Seiten: Heap dazwischen abschneiden
        var heapSize = options.MaxPerHost > 0 ? Math.Min(1000, needHeap * 3 + 20) : needHeap; // Diversität bekommt Spielraum
        _lock.EnterReadLock();
        try
        {
            var required = new List<Decoded>();
            var byTerm = new Dictionary<string, Decoded>(StringComparer.Ordinal);
            var missing = false;

            // Decodes each distinct term once, so a term given both plain and as title: shares one
            // entry and gets TitleOnly on it. Any unknown term sets missing, which skips the first
            // pass.
            Decoded? Require(string term)
            {
                if (byTerm.TryGetValue(term, out var cached))
                    return cached;
                var list = Decode(term);
                if (list is null) { missing = true; return null; }
                byTerm[term] = list;
                required.Add(list);
                return list;
            }

            foreach (var t in query.Terms)
                Require(t);
            // title:token — Term oder jedes Phrasen-Token muss im Titel stehen (Titel-TF je Dokument)
            foreach (var t in query.TitleTerms)
            {
                var dec = Require(t);
                if (dec is not null) dec.TitleOnly = true;
            }
            foreach (var phrase in query.Phrases)
                foreach (var t in phrase)
                    Require(t);

            // Excluded terms bypass Require, so an unknown excluded term just excludes nothing.
            var excluded = new List<Decoded>();
            foreach (var t in query.Excluded)
            {
                var dec = Decode(t);
                if (dec is not null) excluded.Add(dec);
            }

            // With no live documents the average falls back to 1 to avoid dividing by zero.
            var avgLen = _liveDocs > 0 ? (float)_totalLength / _liveDocs : 1f;
            var heap = new PriorityQueue<SearchHit, double>(heapSize + 1);
            var matched = 0;

            var relaxed = false;
            if (!missing && required.Count > 0)
                matched = SearchAll(query, options, required, byTerm, excluded, avgLen, heap, heapSize);

            // Lockerung: wenige AND-Treffer → Dokumente mit der Mehrheit der Terme auffüllen
            if (matched == 0 && options.AllowRelaxed && query.Phrases.Count == 0 && query.TitleTerms.Count == 0
                && query.Terms.Count > 1 && required.Count > 0)
            {
                // The fallback runs only when the first pass found nothing, the query has no
                // phrase or title: term, has more than one plain term, and at least one term was
                // decodable; a missing term does not block it.
                relaxed = true;
                matched = SearchAny(query, options, required, excluded, avgLen, heap, heapSize);
            }

            // The heap dequeues the lowest key first, so reversing yields best-first order.
            var ordered = new List<SearchHit>(heap.Count);
            while (heap.Count > 0)
                ordered.Add(heap.Dequeue());
            ordered.Reverse();

            // Skipped for site: queries, where every hit lies under the same site.
            if (options.MaxPerHost > 0 && query.Site is null)
                ordered = Diversify(ordered, options.MaxPerHost);

            // Total is the full match count, which can exceed the hits kept in the heap.
            var page = ordered.Skip(options.Offset).Take(options.Count).ToList();
            return new SearchHits { Total = matched, Relaxed = relaxed, Hits = page };
        }
        finally { _lock.ExitReadLock(); }
    }

    /// <summary>Diversität je Host: überzählige Treffer nach hinten (nicht löschen, nur weiterblättern).</summary>
    private static List<SearchHit> Diversify(List<SearchHit> ordered, int maxPerHost)
    {
        // Hosts compare without regard to case. With maxPerHost 2, hosts A A A B become A A B A.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var head = new List<SearchHit>(ordered.Count);
        var tail = new List<SearchHit>();
        foreach (var hit in ordered)
        {
            counts.TryGetValue(hit.Doc.Host, out var n);
            counts[hit.Doc.Host] = n + 1;
            (n < maxPerHost ? head : tail).Add(hit);
        }
        head.AddRange(tail);
        return head;
    }

    /// <summary>
    /// Strenges UND: läuft über die kürzeste Liste und sucht jedes Dokument in den übrigen
    /// (aufsteigende Doc-Ids). title:-Terme brauchen einen Titeltreffer, jede Phrase muss stehen.
    /// </summary>
    private int SearchAll(ParsedQuery query, SearchOptions options, List<Decoded> required,
        Dictionary<string, Decoded> byTerm, List<Decoded> excluded, float avgLen,
        PriorityQueue<SearchHit, double> heap, int heapSize)
    {
        var phrases = query.Phrases.Select(p => p.Select(t => required.IndexOf(byTerm[t])).ToArray()).ToList();
        var order = Enumerable.Range(0, required.Count).OrderBy(k => required[k].Count).ToArray();
        var match = new int[required.Count];
        var posA = new int[32];
        var posB = new int[32];
        var lead = required[order[0]];
        var matched = 0;
        for (var i = 0; i < lead.Count; i++)
        {
            var docId = lead.Docs[i];
            match[order[0]] = i;
            var all = true;
            for (var k = 1; k < order.Length && all; k++)
            {
                // Die Cursor in match laufen nur vorwärts, weil die Doc-Ids aufsteigen.
                var d = required[order[k]];
                var c = match[order[k]];
                while (c < d.Count && d.Docs[c] < docId) c++;
                if (c == d.Count)
                    return matched;
                match[order[k]] = c;
                all = d.Docs[c] == docId;
            }
            if (!all)
                continue;
            var titleMissing = false;
            for (var k = 0; k < required.Count && !titleMissing; k++)
                titleMissing = required[k].TitleOnly && required[k].TitleTf[match[k]] == 0;
            if (titleMissing || phrases.Any(p => !PhraseMatches(required, match, p, posA, posB)))
                continue;
            var meta = _docs[docId];
            if (!Accept(meta, docId, query, options, excluded))
                continue;
            var score = 0f;
            for (var k = 0; k < required.Count; k++)
                score += Bm25(required[k], match[k], meta, avgLen);
            matched++;
            Push(heap, heapSize, meta, score, options.Sort);
        }
        return matched;
    }

    /// <summary>
    /// The term frequency weights a title hit as 4 body hits, in BM25 form with k1 1.2 and b 0.75.
    /// With bodyTf 2, titleTf 1 and average length: 6*2.2/(6+1.2) ≈ 1.83 × Idf. A title: term
    /// counts its title hits only.
    /// </summary>
    private static float Bm25(Decoded d, int i, DocMeta m, float avgLen)
    {
        var length = (d.TitleOnly ? 0 : d.BodyTf[i]) + 4f * d.TitleTf[i];
        return d.Idf * (length * (1.2f + 1)) / (length + 1.2f * (1 - 0.75f + 0.75f * m.Length / avgLen));
    }

    private int SearchAny(ParsedQuery query, SearchOptions options, List<Decoded> required, List<Decoded> excluded,
        float avgLen, PriorityQueue<SearchHit, double> heap, int heapSize)
    {
        // Dokument -> (Score-Summe, Treffer-Anzahl) aus allen Termen
        var docs = new Dictionary<int, (float sum, int hits)>();
        foreach (var d in required)
        {
            for (var i = 0; i < d.Count; i++)
            {
                var docId = d.Docs[i];
                var m = _docs[docId];
                if (m.Deleted)
                    continue;
                var s = Bm25(d, i, m, avgLen);
                docs.TryGetValue(docId, out var cur);
                docs[docId] = (cur.sum + s, cur.hits + 1);
            }
        }

        // Korb-Schwellenwert: mindestens die Hälfte der Terme, je nach Termzahl aufgerundet
        var min = Math.Max(1, (required.Count + 1) / 2);

        var matched = 0;
        // The threshold is half the terms rounded up: 3 or 4 terms need 2 hits, 5 terms need 3.
        foreach (var (docId, (sum, hits)) in docs)
        {
            if (hits < min) continue;
            var meta = _docs[docId];
            if (!Accept(meta, docId, query, options, excluded))
                continue;
            matched++;
            // Multiplying by hits favours documents that match more terms: a sum of 3 over 2 terms
            // scores 6.
            Push(heap, heapSize, meta, sum * hits, options.Sort);
        }
        return matched;
    }

    /// <summary>
    /// Num bounds are inclusive. Any language filter rejects a document with an empty language. The
    /// exclusion test binary-searches each excluded list, which needs ascending doc ids.
    /// </summary>
    private static bool Accept(DocMeta meta, int doc, ParsedQuery query, SearchOptions options, List<Decoded> excluded)
    {
        if (meta.Deleted)
            return false;
        if (options.MinNum is { } minNum && meta.Num < minNum)
            return false;
        if (options.MaxNum is { } maxNum && meta.Num > maxNum)
            return false;
        if (query.Lang is { } lang && !meta.Lang.Equals(lang, StringComparison.OrdinalIgnoreCase))
            return false;
        if (query.Site is { } site && !HostMatches(meta.Host, site))
            return false;
        foreach (var e in excluded)
        {
            if (Array.BinarySearch(e.Docs, 0, e.Count, doc) >= 0)
                return false;
        }
        return true;
    }

    private static bool HostMatches(string host, string site)
    {
        if (host.Equals(site, StringComparison.OrdinalIgnoreCase))
            return true;
        return host.Length > site.Length && host.EndsWith(site, StringComparison.OrdinalIgnoreCase)
            && host[host.Length - site.Length - 1] == '.';
    }

    private static void Push(PriorityQueue<SearchHit, double> heap, int heapSize, DocMeta meta, float score, SortMode sort)
    {
        // Höher = besser. Relevanz und nach Zahl absteigend wandern verlustfrei in den Double-Wert;
        // NumAscending spiegelt die Zahl, damit derselbe Max-Vergleich gilt.
        var key = sort switch
        {
            SortMode.NumDescending => meta.Num,
            SortMode.NumAscending => -meta.Num,
            _ => score
        };
        // The heap keeps the lowest key on top. When it is full a hit enters only with a strictly
        // higher key, so equal keys keep the earlier hit. In the Num sorts the score does not
        // affect order.
        if (heap.Count < heapSize)
        {
            heap.Enqueue(new SearchHit(meta, score), key);
        }
        else if (heap.TryPeek(out _, out var worst) && key > worst)
        {
            heap.EnqueueDequeue(new SearchHit(meta, score), key);
        }
    }

    /// <summary>
    /// phrase holds indexes into required, and match holds each required term's entry index for the
    /// current document. The method looks for a start p of the first token such that token k sits
    /// at p+k. posA and posB must hold as many values as PosCount can reach.
    /// </summary>
    private static bool PhraseMatches(List<Decoded> required, ReadOnlySpan<int> match, int[] phrase,
        Span<int> posA, Span<int> posB)
    {
        var first = required[phrase[0]];
        var firstIdx = match[phrase[0]];
        var n = PostingList.ReadPositions(first.List.Data, first.PosOffset[firstIdx], first.PosCount[firstIdx], posA);
        for (var i = 0; i < n; i++)
        {
            var p = posA[i];
            var found = true;
            for (var k = 1; k < phrase.Length && found; k++)
            {
                var dec = required[phrase[k]];
                var idx = match[phrase[k]];
                // The later tokens' positions are re-read for every candidate start position.
                var m = PostingList.ReadPositions(dec.List.Data, dec.PosOffset[idx], dec.PosCount[idx], posB);
                found = posB[..m].IndexOf(p + k) >= 0;
            }
            if (found)
                return true;
        }
        return false;
    }

    // ---------- Autovervollständigung ----------

    /// <summary>Sortierte Term-Liste für Präfix-Suchen — nach 30 s statt pro <c>Add</c> neu aufbauen.</summary>
    private sealed record TermSnapshot(string[] Terms, int[] Df, int Version, long CreatedAt);

    /// <summary>
    /// Reuses the snapshot if nothing changed or it is under 30 s old, so completions can lag
    /// additions by up to 30 s. Terms are copied under the read lock and sorted outside it;
    /// Array.Sort moves df in step with terms.
    /// </summary>
    private TermSnapshot GetSnapshot()
    {
        var snap = _snapshot;
        var now = Environment.TickCount64;
        if (snap is not null && (snap.Version == _version || now - snap.CreatedAt < 30_000))
            return snap;

        _lock.EnterReadLock();
        string[] terms;
        int[] df;
        int version;
        try
        {
            terms = new string[_terms.Count];
            df = new int[_terms.Count];
            var i = 0;
            foreach (var (t, pl) in _terms) { terms[i] = t; df[i++] = pl.Count; }
            version = _version;
        }
        finally { _lock.ExitReadLock(); }

        Array.Sort(terms, df, StringComparer.Ordinal);
        snap = new TermSnapshot(terms, df, version, now);
        _snapshot = snap;
        return snap;
    }

    /// <summary>
    /// Returns the first index whose term is ordinally ≥ prefix; all terms with that prefix follow
    /// contiguously. For [ab, ac, b] and the prefix ac it returns 1.
    /// </summary>
    private static int LowerBound(string[] terms, ReadOnlySpan<char> prefix)
    {
        int lo = 0, hi = terms.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) >>> 1;
            if (terms[mid].AsSpan().CompareTo(prefix, StringComparison.Ordinal) < 0)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>Begonnene Zeichenkette des letzten Worts — die meistgefundenen passenden Terme absteigend (dokumentenstark) sortiert.</summary>
    public List<string> CompleteTerm(string prefix, int count)
    {
        // Empty prefix returns nothing rather than scanning every term.
        var result = new List<string>();
        if (prefix.Length == 0)
            return result;

        var snap = GetSnapshot();
        // Min-Heap: Queue hält die nach Häufigkeit höchsten <count> Terme
        var hits = new PriorityQueue<string, int>();
        // The queue is a min-heap keyed by document frequency: once it holds more than count terms
        // the least frequent is dropped. Dequeuing then yields ascending order, and Reverse puts
        // the most frequent first.
        var index = LowerBound(snap.Terms, prefix.AsSpan());
        var scanned = 0;
        // The scan stops at the first non-matching term or after 50000 scanned; over-long terms
        // are skipped but still counted.
        while (index < snap.Terms.Length && snap.Terms[index].StartsWith(prefix, StringComparison.Ordinal)
            && scanned++ < 50_000)
        {
            var t = snap.Terms[index++];
            if (t.Length > 28) continue; // zusammengeklebter Quelltext-Müll
            hits.Enqueue(t, snap.Df[index - 1]);
            if (hits.Count > count) hits.Dequeue();
        }
        while (hits.Count > 0)
            result.Add(hits.Dequeue());
        result.Reverse();

        // Wörter, die so im Index stehen — transliterierte (ile→ыle) in ihrer verfassten Schreibweise
        _lock.EnterReadLock();
        // Read lock because _surface is written under the write lock.
        try { for (var i = 0; i < result.Count; i++) result[i] = Display(result[i]); }
        finally { _lock.ExitReadLock(); }
        return result;
    }

    /// <summary>
    /// Entfernt gelöschte Slots: die lebenden Dokumente werden neu durchnummeriert (Reihenfolge
    /// bleibt), jede Postingliste samt Positionen neu geschrieben, Terme ohne lebendes Dokument fallen weg.
    /// </summary>
    public void Compact()
    {
        _lock.EnterWriteLock();
        try
        {
            var map = new int[_docs.Count];
            var live = new List<DocMeta>(_liveDocs);
            for (var i = 0; i < _docs.Count; i++)
            {
                map[i] = _docs[i].Deleted ? -1 : live.Count;
                if (!_docs[i].Deleted)
                    live.Add(_docs[i]);
            }
            var positions = new int[32];
            foreach (var term in _terms.Keys.ToList())
            {
                var old = _terms[term];
                var pl = new PostingList();
                var reader = old.GetReader();
                while (reader.MoveNext())
                {
                    if (map[reader.Doc] < 0)
                        continue;
                    var n = PostingList.ReadPositions(old.Data, reader.PosOffset, reader.PosCount, positions);
                    pl.Add(map[reader.Doc], reader.BodyTf, reader.TitleTf, positions.AsSpan(0, n));
                }
                if (pl.Count > 0)
                {
                    _terms[term] = pl;
                    continue;
                }
                _terms.Remove(term);
                _surface.Remove(term);
            }
            _docs.Clear();
            _docs.AddRange(live);
            foreach (var url in _urlToDoc.Keys.ToList())
                _urlToDoc[url] = map[_urlToDoc[url]];
            _version++;
        }
        finally { _lock.ExitWriteLock(); }
    }

    // ---------- Persistenz ----------

    private static readonly byte[] Magic = "ZSI1"u8.ToArray();

    public void Save(string path)
    {
        // Compacts first when there are over 1000 slots and fewer than 75% live, e.g. 2000 slots
        // with 1400 live.
        if (_docs.Count > 1000 && _liveDocs < _docs.Count * 0.75)
            Compact();

        // Writes to a temporary file and moves it over the target only after the stream is closed,
        // so a failed write leaves the previous file as it was.
        var tmp = path + ".tmp";
        _lock.EnterReadLock();
        try
        {
            using var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
            using var w = new BinaryWriter(stream, Encoding.UTF8);
            // The layout is: magic, doc count, each doc's fields, then term count, each term with
            // count, LastDoc, size and bytes, then surface pairs; Load reads exactly this order.
            // Depth is not written.
            w.Write(Magic);
            w.Write(_docs.Count);
            foreach (var m in _docs)
            {
                w.Write(m.Deleted);
                w.Write(m.Url); w.Write(m.Title); w.Write(m.Text); w.Write(m.Host); w.Write(m.Lang);
                // A null payload is written as an empty string, and Load turns it back into null.
                w.Write(m.Length); w.Write(m.Ticks); w.Write(m.Num); w.Write(m.Payload ?? "");
            }
            w.Write(_terms.Count);
            foreach (var (term, pl) in _terms)
            {
                w.Write(term);
                w.Write(pl.Count); w.Write(pl.LastDoc); w.Write(pl.Size);
                w.Write(pl.Data, 0, pl.Size);
            }
            w.Write(_surface.Count);
            foreach (var (t, s) in _surface) { w.Write(t); w.Write(s); }
        }
        finally { _lock.ExitReadLock(); }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// A missing file gives an empty index; a wrong magic throws. The version stays 0 and no
    /// snapshot exists until the first completion.
    /// </summary>
    public static SearchIndex Load(string path)
    {
        var index = new SearchIndex();
        if (!File.Exists(path))
            return index;

        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var r = new BinaryReader(stream, Encoding.UTF8);
        if (!Magic.AsSpan().SequenceEqual(r.ReadBytes(4)))
            throw new InvalidDataException($"{path}: unbekanntes Indexformat");

        var docCount = r.ReadInt32();
        index._docs.Capacity = docCount;
        for (var i = 0; i < docCount; i++)
        {
            var m = new DocMeta
            {
                Deleted = r.ReadBoolean(), Url = r.ReadString(), Title = r.ReadString(), Text = r.ReadString(),
                Host = r.ReadString(), Lang = r.ReadString(), Length = r.ReadInt32(), Ticks = r.ReadInt64(), Num = r.ReadDouble()
            };
            var payload = r.ReadString();
            m.Payload = payload.Length == 0 ? null : payload;
            m.Depth = UrlDepth(m.Url);
            index._docs.Add(m);
            // Deleted slots are still added so that posting doc ids stay aligned, but they are
            // neither mapped nor counted.
            if (!m.Deleted)
            {
                // If one URL appears in several live slots, the later slot wins.
                index._urlToDoc[m.Url] = i;
                index._liveDocs++;
                index._totalLength += m.Length;
            }
        }

        var termCount = r.ReadInt32();
        index._terms.EnsureCapacity(termCount);
        for (var i = 0; i < termCount; i++)
        {
            var term = r.ReadString();
            var pl = new PostingList { Count = r.ReadInt32(), LastDoc = r.ReadInt32() };
            pl.Size = r.ReadInt32();
            pl.Data = r.ReadBytes(pl.Size);
            // A short read means the file is cut off, and the load fails instead of keeping a
            // partial list.
            if (pl.Data.Length != pl.Size)
                throw new EndOfStreamException($"{path}: Index abgeschnitten");
            index._terms[term] = pl;
        }
        var surfaceCount = r.ReadInt32();
        for (var i = 0; i < surfaceCount; i++)
        {
            var term = r.ReadString();
            index._surface[term] = r.ReadString();
        }
        return index;
    }
}
