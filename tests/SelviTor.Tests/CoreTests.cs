/*
 * Unit tests for core pieces used without the host: the in-memory search index and query parser,
 * the HTML extractor, the snippet builder and the AI assistant client. Index tests build a small
 * sample and compare sorted URL tails, so they check result sets apart from ranking. Assistant
 * tests run against FakeHandler, which returns scripted replies and keeps each request body for
 * assertions.
 */
using System.Net;
using SelviTor.Core.Ai;
using SelviTor.Core.Api;
using SelviTor.Core.Html;
using SelviTor.Core.Index;

namespace SelviTor.Tests;

public class SearchIndexTests
{
    /// <summary>
    /// Three documents with ticks 1 to 3. In a, zaun occurs only inside Gartenzaun, so strict word
    /// queries for zaun miss a.
    /// </summary>
    static SearchIndex Sample()
    {
        var index = new SearchIndex();
        index.AddOrUpdate("file:///a", "Angebot Garten", "Das Angebot für den Gartenzaun aus Holz", "lokal", null, 1);
        index.AddOrUpdate("file:///b", "Rechnung", "Rechnung für den Zaun aus Metall und Holz", "lokal", null, 2);
        index.AddOrUpdate("file:///c", "Notizen", "Holz hacken im Garten, Zaun streichen", "lokal", null, 3);
        return index;
    }

    static string Find(SearchIndex index, string q, bool relaxed = false) =>
        string.Join(",", index.Search(QueryParser.Parse(q), new SearchOptions { AllowRelaxed = relaxed }).Hits.Select(h => h.Doc.Url[8..]).Order());

    [Fact]
    public void OperatorsNarrowTheStrictPass()
    {
        var index = Sample();
        Assert.Equal("b,c", Find(index, "zaun holz"));
        // A quoted phrase matches only adjacent words, so only b. Holz -metall drops b. intitle
        // searches titles only, so holz, which is in every body, finds nothing.
        Assert.Equal("b", Find(index, "\"zaun aus\""));
        Assert.Equal("a,c", Find(index, "holz -metall"));
        Assert.Equal("b", Find(index, "intitle:rechnung"));
        Assert.Equal("", Find(index, "intitle:holz"));
    }

    [Fact]
    public void PagingSortAndRangeApply()
    {
        var index = new SearchIndex();
        foreach (var (url, num) in new[] { ("a", 3.0), ("b", 1.0), ("c", 2.0), ("d", 4.0) })
            index.AddOrUpdate("file:///" + url, "Holz", "Holz", "lokal", null, 1, num);
        // Holz documents with nums 3, 1, 2 and 4. MinNum 2 leaves a(3), c(2) and d(4), so Total is
        // 3. Sorted descending this is d, a, c, and offset 1 with count 2 gives a, c.
        var page = index.Search(QueryParser.Parse("holz"), new SearchOptions { Offset = 1, Count = 2, Sort = SortMode.NumDescending, MinNum = 2 });
        Assert.Equal(["a", "c"], page.Hits.Select(h => h.Doc.Url[8..]));
        Assert.Equal(3, page.Total);
    }

    [Fact]
    public void RelaxedRetryTakesTheMajorityOfTerms()
    {
        var index = Sample();
        // No document has xylophon, so the strict pass is empty. The relaxed pass still returns
        // all three, with a last because its zaun is only part of Gartenzaun.
        Assert.Equal("", Find(index, "zaun holz xylophon"));
        var hits = index.Search(QueryParser.Parse("zaun holz xylophon"), new SearchOptions { AllowRelaxed = true });
        Assert.True(hits.Relaxed);
        Assert.Equal("file:///a", hits.Hits[^1].Doc.Url);
        Assert.Equal(3, hits.Total);
    }

    [Fact]
    public void CompactAndSaveLoadKeepResults()
    {
        var index = Sample();
        // Re-adding a with new text and ticks 4 replaces its entry, and c is removed. a now has
        // Zaun and aus as separate adjacent words, so it joins the phrase results.
        index.AddOrUpdate("file:///a", "Angebot Garten", "Neues Angebot für den Zaun aus Holz", "lokal", null, 4);
        index.Remove("file:///c");
        string[] queries = ["zaun holz", "\"zaun aus\"", "intitle:garten", "metall"];
        Assert.Equal(["a,b", "a,b", "a", "b"], queries.Select(q => Find(index, q)));

        // Compaction must not change any result. Completion for gar now gives only garten, because
        // Gartenzaun left with a's old text and c is gone.
        index.Compact();
        Assert.Equal(["a,b", "a,b", "a", "b"], queries.Select(q => Find(index, q)));
        Assert.Equal(["garten"], index.CompleteTerm("gar", 5));

        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "i.zsi");
        // A save and load round trip keeps both documents, phrase positions and each document's
        // ticks.
        index.Save(path);
        var loaded = SearchIndex.Load(path);
        Assert.Equal(2, loaded.Count);
        Assert.Equal("a,b", Find(loaded, "\"zaun aus\""));
        Assert.True(loaded.TryGetTicks("file:///a", out var ticks) && ticks == 4);
    }

    [Fact]
    public void CompletionPrefersFrequentTerms()
    {
        var index = Sample();
        // garten appears twice (a's title, c's body) and gartenzaun once, so garten comes first.
        // An empty prefix returns nothing.
        Assert.Equal(["garten", "gartenzaun"], index.CompleteTerm("gar", 5));
        Assert.Empty(index.CompleteTerm("", 5));
    }
}

public class HtmlExtractorTests
{
    [Fact]
    public void LanguageAndRobotsMetaAreRead()
    {
        // The region part of lang is dropped (de-DE becomes de). The robots meta sets NoIndex but
        // not NoFollow.
        var page = HtmlExtractor.Extract("<html lang=\"de-DE\"><meta name=\"robots\" content=\"noindex\"><p>Text</p></html>", new Uri("https://x.test/"));
        Assert.Equal("de", page.Lang);
        Assert.True(page.NoIndex);
        Assert.False(page.NoFollow);
    }
}

public class SnippetTests
{
    [Fact]
    public void WindowAroundFirstHitWithMarkedWords()
    {
        // The sentence sits between 30 filler words on each side. The hit set holds folded forms,
        // so fur matches für. A 60-character window plus two ellipses allows at most 62
        // characters.
        var text = string.Join(' ', Enumerable.Repeat("Vorrede", 30)) + " Die Rechnung für den Zeppelin wurde bezahlt " + string.Join(' ', Enumerable.Repeat("Nachsatz", 30));
        var parts = SnippetBuilder.Build(text, new HashSet<string>(StringComparer.Ordinal) { "zeppelin", "fur" }, 60);
        var joined = string.Concat(parts.Select(p => p.Text));
        Assert.StartsWith("…", joined);
        Assert.EndsWith("…", joined);
        Assert.True(joined.Length <= 62);
        Assert.Equal(["für", "Zeppelin"], parts.Where(p => p.Hit).Select(p => p.Text));
        // The cut must not leave a truncated filler word.
        Assert.DoesNotContain("Vorred ", joined);
    }

    [Fact]
    public void WithoutHitTheTextStartIsShown()
    {
        // With no hit, a text shorter than the limit comes back whole as one unmarked part.
        var parts = SnippetBuilder.Build("Kurzer Text ohne Treffer", new HashSet<string>(StringComparer.Ordinal) { "x" }, 100);
        Assert.Equal([new SnippetPart("Kurzer Text ohne Treffer", false)], parts);
    }
}

public class AssistantTests
{
    /// <summary>
    /// Wraps content in the choices/message/content shape the assistant reads replies from.
    /// </summary>
    static string Reply(string content) =>
        System.Text.Json.JsonSerializer.Serialize(new { choices = new[] { new { message = new { content } } } });

    [Fact]
    public async Task JsonModeFallsBackWhenTheServiceRejectsIt()
    {
        // Requests that carry response_format get 400. Other requests get keywords inside a think
        // block and a json code fence, which the assistant must get past.
        var handler = new FakeHandler((request, body) =>
            body.Contains("response_format")
                ? (HttpStatusCode.BadRequest, "{\"error\":\"response_format unsupported\"}")
                : (HttpStatusCode.OK, Reply("<think>{}</think>```json\n{\"keywords\": [\"Rechnung\", \"invoice\", \"rechnung\"]}\n```")));
        var assistant = new OpenAiSearchAssistant(new HttpClient(handler), new AiOptions { BaseUrl = "http://ai.test/v1/", Model = "m", ApiKey = "k" });

        // The case-insensitive duplicate rechnung is dropped. Three bodies in total: the first
        // call tries JSON mode and then retries without it, and the second call goes straight
        // without it, so the fallback is remembered.
        Assert.Equal(["Rechnung", "invoice"], await assistant.ExpandQueryAsync("Faktura", AiSearchKind.Files));
        await assistant.ExpandQueryAsync("Faktura", AiSearchKind.Files);
        Assert.Equal(3, handler.Bodies.Count);
        Assert.Contains("\"model\":\"m\"", handler.Bodies[1]);
        Assert.DoesNotContain("response_format", handler.Bodies[2]);
    }

    [Fact]
    public async Task RankReadsResultsAndRejectsUnusableReplies()
    {
        // relevance 1.4 comes back as 1. The entry with id 1 and no relevance or reason is not in
        // the ranking.
        var reply = Reply("{\"results\": [{\"id\": \"2\", \"relevance\": 1.4, \"reason\": \"passt\"}, {\"id\": 1}]}");
        var handler = new FakeHandler((_, _) => (HttpStatusCode.OK, reply));
        var assistant = new OpenAiSearchAssistant(new HttpClient(handler), new AiOptions { BaseUrl = "http://ai.test/v1" });
        var ranking = await assistant.RankAsync("q", [new AiCandidate(1, "a", "", "x"), new AiCandidate(2, "b", "Ordner", "y")], AiSearchKind.Files);
        Assert.Equal([new AiRanking(2, 1, "passt")], ranking);
        Assert.Contains("json_object", handler.Bodies[0]);

        // The handler lambda captures reply, so reassigning it changes the next answer. A reply
        // without choices raises AiServiceException.
        reply = "{\"choices\": []}";
        await Assert.ThrowsAsync<AiServiceException>(() => assistant.ExpandQueryAsync("q", AiSearchKind.Files));
    }

    [Fact]
    public void DescriptiveTermsExcludeNumbersAndFunctionWords()
    {
        // Rechnung makes the first query plain. und is a function word and 2024 a number, so the
        // second query has no descriptive word.
        Assert.True(AiSearchService.IsPlain(QueryParser.Parse("rechnung 2024")));
        Assert.False(AiSearchService.IsPlain(QueryParser.Parse("und 2024")));
    }
}
