/*
 * Adds an AI stage to the click search for when the local index finds too little. A plain query
 * whose classic search is relaxed or has fewer than three hits gets expanded into keywords, either
 * by an own OpenAI-style assistant or by the selviTor server's expand endpoint. Each keyword then
 * runs as its own index search, and Collect merges those hits with the classic ones by normalized
 * score. With an own assistant and permission to send excerpts, the top 20 are reranked; otherwise
 * the top 10 merged hits are labelled with the keyword that found them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SelviTor.Core.Ai;
using SelviTor.Core.Index;
using SelviTor.Core.Local;
using SelviTor.Core.Text;

namespace SelviTor.Local;

/// <summary>
/// Klicksuche mit KI-Stufe: Die <see cref="LocalIndex"/> findet
/// klassisch (exakte Treffer sofort); wenn nichts kommt, erweitert die KI die
/// Suchbegriffe (eigener Konto-Key im LAN oder selviTor-Server), zusätzliche
/// Suchen mit Normalisierung, optional Ranking.
/// </summary>
public sealed class LocalAiSearch : IDisposable
{
    private readonly LocalIndex _index;
    private readonly Func<LocalSettings> _settings;
    private readonly HttpClient _http;
    private readonly ISearchAssistant? _assistantOverride;
    /// <summary>
    /// Stores the running task rather than its result, so identical searches started at the same
    /// time share one AI call; the expiry is set when the call starts, not when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Task<LocalAiResponse> Task, DateTime Expires)> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The last assistant that was built, together with the settings key it was built from, so it
    /// is reused until base URL, model or API key change.
    /// </summary>
    private (string Key, OpenAiSearchAssistant Api)? _own;
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(10);

    public LocalAiSearch(LocalIndex index, Func<LocalSettings> settings, HttpClient http, ISearchAssistant? assistant = null)
    {
        _index = index;
        _settings = settings;
        _http = http;
        _assistantOverride = assistant;
    }

    /// <summary>Aktiver KI-Modus: "own", "server" oder "off".</summary>
    public string Mode
    {
        get
        {
            var st = _settings();
            // An injected assistant forces "own" whatever the settings say, and "own" takes
            // precedence over "server" when both are configured.
            if (_assistantOverride is not null || (st.Ai.Enabled && IsHttpUrl(st.Ai.BaseUrl) && st.Ai.Model.Length > 0))
                return "own";
            if (st.ServerAi && IsHttpUrl(st.ServerUrl))
                return "server";
            return "off";
        }
    }

    /// <summary>Ohne Erlaubnis gehen keine Ergebnisauszüge raus.</summary>
    public static bool MaySendExcerpts(LocalAiSettings ai) => ai.SendExcerpts || IsLoopback(ai.BaseUrl);

    /// <summary>
    /// Lets endpoints on this machine receive result excerpts without the SendExcerpts permission.
    /// </summary>
    public static bool IsLoopback(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    private static bool IsHttpUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>KI-Stufe zur Klicksuche.</summary>
    public async Task<LocalAiResponse> SearchAsync(string q, CancellationToken ct = default)
    {
        var query = QueryParser.Parse(q);
        var mode = Mode;
        if (mode == "off")
            return LocalAiResponse.Of(query.Raw, "off", "off");
        if (!AiSearchService.IsPlain(query))
            return LocalAiResponse.Of(query.Raw, "notNeeded", mode); // Phrasen/Operatoren: exakt bleiben

        var classic = _index.SearchHits(query, 20, true);
        if (!classic.Relaxed && classic.Total >= 3)
            return LocalAiResponse.Of(query.Raw, "notNeeded", mode);

        // The key joins the mode, the lowercased query with runs of spaces collapsed, and
        // _index.Files, so "Foo  Bar" in server mode becomes "server|foo bar|" plus that value,
        // and a change in the index gives a new key.
        var key = mode + "|" + string.Join(' ', query.Raw.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)) + "|" + _index.Files;
        var now = DateTime.UtcNow;
        if (_cache.TryGetValue(key, out var hit) && hit.Expires > now)
            return await hit.Task.WaitAsync(ct).ConfigureAwait(false);
        // A coarse bound: past 500 entries every entry is dropped, including unexpired ones.
        if (_cache.Count > 500)
            _cache.Clear();
        // RunAsync does not get ct, so a caller that cancels only stops its own wait while the
        // shared task keeps running for the others.
        var task = RunAsync(query, classic, mode);
        _cache[key] = (task, now + CacheTime);
        var res = await task.WaitAsync(ct).ConfigureAwait(false);
        // Failed and busy answers leave the cache so the next search retries; "off", "empty" and
        // "done" stay cached for the full ten minutes.
        if (res.State is "failed" or "busy")
            _cache.TryRemove(key, out _);
        return res;
    }

    private async Task<LocalAiResponse> RunAsync(ParsedQuery query, SearchHits classic, string mode)
    {
        var sw = Stopwatch.StartNew();
        var st = _settings();
        var own = mode == "own" ? Own(st.Ai) : null;
        try
        {
            IReadOnlyList<string> keywords;
            IReadOnlyList<AiRanking>? ranking = null;
            // One 90-second budget covers expansion and ranking together; running out surfaces as
            // OperationCanceledException and is reported as a timeout.
            using var tcts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            if (own is not null)
            {
                // Only the own assistant gets the query cut to 200 characters; the server receives
                // the full text.
                keywords = await own.ExpandQueryAsync(query.Raw.Length > 200 ? query.Raw[..200] : query.Raw, AiSearchKind.Files, tcts.Token).ConfigureAwait(false);
            }
            else
            {
                var exp = await ExpandOnServerAsync(st.ServerUrl, query.Raw, tcts.Token).ConfigureAwait(false);
                // Any server state other than "done", including "off" from a 404, is passed
                // straight through.
                if (exp.State != "done")
                    return LocalAiResponse.Of(query.Raw, exp.State == "off" ? "off" : exp.State, mode, exp.Message);
                keywords = exp.Keywords;
            }
            // Keeps keywords of 1 to 60 characters, drops case-insensitive duplicates and caps
            // them at 15.
            keywords = keywords.Where(k => k.Length > 0 && k.Length <= 60).Distinct(StringComparer.OrdinalIgnoreCase).Take(15).ToList();
            var (pool, foundBy) = Collect(classic, keywords);

            // Tokens from every keyword are added so the AI-found terms are highlighted as well.
            var highlight = query.HighlightTerms();
            foreach (var k in keywords)
                highlight.UnionWith(Tokenizer.Tokenize(k));
            var top = pool.Take(20).ToList();
            if (own is not null && MaySendExcerpts(st.Ai) && top.Count > 0)
            {
                var candidates = top.Select((d, i) =>
                {
                    var r = LocalIndex.ToResult(d, highlight);
                    // Candidate ids are 1-based positions in top, and excerpts are cut to 400
                    // characters plus an ellipsis.
                    return new AiCandidate(i + 1, r.Title, r.Location, d.Text.Length <= 400 ? d.Text : d.Text[..400] + "…");
                }).ToList();
                // Drops ids outside top and relevance below 0.5, keeps the best entry per id, and
                // returns at most 10 in descending order.
                ranking = (await own.RankAsync(query.Raw, candidates, AiSearchKind.Files, tcts.Token).ConfigureAwait(false))
                    .Where(r => r.Id is >= 1 && r.Id <= top.Count && r.Relevance >= 0.5)
                    .GroupBy(r => r.Id).Select(g => g.MaxBy(r => r.Relevance)!)
                    .OrderByDescending(r => r.Relevance).Take(10).ToList();
            }

            // A ranking, even an empty one, replaces the merged order; if the model rejects every
            // candidate, the response becomes "empty".
            var hits = ranking is not null
                ? ranking.Select(r => new LocalAiHit(LocalIndex.ToResult(top[r.Id - 1], highlight), Math.Round(r.Relevance, 2), r.Reason)).ToList()
                : top.Take(10).Select(d =>
                {
                    foundBy.TryGetValue(d.Url, out var k);
                    // Hits found only by the classic search get no reason, and unranked hits
                    // always carry relevance 0.
                    return new LocalAiHit(LocalIndex.ToResult(d, highlight), 0, k is null ? null : "Gefunden über „" + k + "“");
                }).ToList();
            return new LocalAiResponse(query.Raw, hits.Count > 0 ? "done" : "empty", null, mode, keywords.ToList(), sw.Elapsed.TotalMilliseconds, hits);
        }
        catch (AiServiceException e)
        {
            return LocalAiResponse.Of(query.Raw, "failed", mode, e.Message);
        }
        catch (OperationCanceledException)
        {
            return LocalAiResponse.Of(query.Raw, "failed", mode, "Zeitüberschreitung bei der KI.");
        }
        catch (HttpRequestException e)
        {
            return LocalAiResponse.Of(query.Raw, e.StatusCode == HttpStatusCode.TooManyRequests ? "busy" : "failed",
                mode, e.StatusCode == HttpStatusCode.TooManyRequests ? "Zu viele KI-Anfragen in kurzer Zeit – bitte einen Moment warten." : "Der selviTor-Server ist nicht erreichbar.");
        }
        catch (JsonException)
        {
            return LocalAiResponse.Of(query.Raw, "failed", mode, "Unerwartete Antwort des selviTor-Servers.");
        }
    }

    private async Task<AiKeywordsResponse> ExpandOnServerAsync(string serverUrl, string query, CancellationToken ct)
    {
        var url = serverUrl.TrimEnd('/') + "/api/ai/expand?kind=files&q=" + Uri.EscapeDataString(query);
        using var r = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // A 404 is read as a server without the AI stage and yields "off" instead of an error.
        if (r.StatusCode == HttpStatusCode.NotFound) // alter Server ohne KI-Stufe
            return new AiKeywordsResponse(query, "off", null, new List<string>());
        r.EnsureSuccessStatusCode();
        // A body that deserializes to null becomes a "failed" response with its own message.
        return await r.Content.ReadFromJsonAsync(LocalJsonContext.Default.AiKeywordsResponse, ct).ConfigureAwait(false)
            ?? new AiKeywordsResponse(query, "failed", "Leere Antwort des selviTor-Servers.", new List<string>());
    }

    private ISearchAssistant Own(LocalAiSettings ai)
    {
        if (_assistantOverride is not null)
            return _assistantOverride;
        // The API key is part of the key, so changing it builds a new assistant; a blank key is
        // replaced by "lokal" when the assistant is built.
        var key = ai.BaseUrl + "|" + ai.Model + "|" + ai.ApiKey;
        if (_own is { } o && o.Key == key)
            return o.Api;
        var api = new OpenAiSearchAssistant(_http, new AiOptions { BaseUrl = ai.BaseUrl, Model = ai.Model, ApiKey = string.IsNullOrWhiteSpace(ai.ApiKey) ? "lokal" : ai.ApiKey, MaxTokens = 1536 });
        _own = (key, api);
        return api;
    }

    /// <summary>Führt die klassischen Treffer (doppelt gewichtet) und die Treffer der KI-Keywords nach Punktzahl zusammen.</summary>
    private (List<DocMeta> Docs, Dictionary<string, string> FoundBy) Collect(SearchHits classic, IReadOnlyList<string> keywords)
    {
        var pool = new Dictionary<string, (DocMeta Doc, double Score)>(StringComparer.Ordinal);
        var foundBy = new Dictionary<string, string>(StringComparer.Ordinal);
        void Add(SearchHits hits, double weight, string? keyword)
        {
            if (hits.Hits.Count == 0)
                return;
            // Each list is scaled by its first hit's score, floored at 1e-6 to avoid dividing by
            // zero. Classic scores 8 and 4 add 2.0 and 1.0, a keyword hit scoring 3 of 3 adds 1.0,
            // and a document in both lists gets the sum.
            var max = Math.Max(hits.Hits[0].Score, 1e-6f);
            foreach (var h in hits.Hits)
            {
                var add = weight * h.Score / max;
                pool[h.Doc.Url] = pool.TryGetValue(h.Doc.Url, out var e) ? (e.Doc, e.Score + add) : (h.Doc, add);
                // TryAdd keeps the first keyword that reached a document, in keyword order.
                if (keyword is not null)
                    foundBy.TryAdd(h.Doc.Url, keyword);
            }
        }
        Add(classic, 2.0, null);
        foreach (var k in keywords)
        {
            var q = QueryParser.Parse(AiSearchService.KeywordQuery(k));
            // Keywords that parse to an empty query add nothing.
            if (!q.IsEmpty)
                Add(_index.SearchHits(q, 30, false), 1.0, k);
        }
        return (pool.Values.OrderByDescending(e => e.Score).Select(e => e.Doc).ToList(), foundBy);
    }

    public void Dispose()
    {
        // Only the cache is released; the HttpClient came from the caller and is left open.
        _cache.Clear();
    }
}
