/*
 * Tests the local file search service end to end over real temporary folders: text extraction per
 * file type, scan rules, live change tracking, restart and rebuild, guarded opening, and
 * AI-assisted search. LocalFixture wires a settings store with the files folder as default, a
 * recording opener, an optional fake AI handler and a log callback. The fixture detects finished
 * scans by counting log lines with the scan prefix. Tests write files, call StartAsync, then query
 * titles through the service's index.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using SelviTor.Core.Local;
using SelviTor.Local;

namespace SelviTor.Tests;

/// <summary>
/// Records each open request with its reveal flag and reports success without launching anything.
/// </summary>
sealed class RecordingOpener : IFileOpener
{
    public List<(string Path, bool Reveal)> Calls { get; } = [];

    public Task<bool> OpenAsync(string path, bool reveal)
    {
        Calls.Add((path, reveal));
        return Task.FromResult(true);
    }
}

/// <summary>A service over a temporary folder of real files, as the agent creates it.</summary>
sealed class LocalFixture : IDisposable
{
    public TempDir Files { get; } = new();
    public TempDir Data { get; } = new();
    public RecordingOpener Opener { get; } = new();
    public List<string> Log { get; } = [];
    public LocalSettingsStore Store { get; }
    public LocalSearchService Service { get; private set; }
    /// <summary>
    /// Set only when an AI handler is given; otherwise the service is created with a null client.
    /// </summary>
    readonly HttpClient? _http;

    public LocalFixture(Action<LocalSettings>? settings = null, HttpMessageHandler? ai = null)
    {
        // Registers the code-page provider so Encoding.GetEncoding(1252) works for the
        // legacy-encoded test files.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The callback builds settings with the temporary files folder and then applies the test's
        // own changes.
        Store = new LocalSettingsStore(Path.Combine(Data.Path, "settings.json"), () =>
        {
            var s = new LocalSettings { Folders = [Files.Path] };
            settings?.Invoke(s);
            return s;
        });
        _http = ai is null ? null : new HttpClient(ai);
        Service = Create();
    }

    /// <summary>
    /// The Log lock is shared with ScanCount and LastScan, so log writes and test reads do not
    /// overlap.
    /// </summary>
    LocalSearchService Create() =>
        new(Data.Path, Store, Opener, _http, log: line => { lock (Log) Log.Add(line); });

    public async Task StartAsync()
    {
        // Takes the scan count before starting, so the wait ends only after a new scan line
        // appears and indexing is idle.
        var scans = ScanCount;
        Service.Start();
        await Wait.Until(() => ScanCount > scans && !Service.Index.Indexing);
    }

    public async Task RestartAsync()
    {
        // The old service is disposed before a new one is created on the same data folder.
        Service.Dispose();
        Service = Create();
        await StartAsync();
    }

    /// <summary>
    /// Scans are counted by log lines with this prefix. LastScan returns the newest one, which
    /// holds counts such as "2 neu gelesen".
    /// </summary>
    public int ScanCount { get { lock (Log) return Log.Count(l => l.StartsWith("Lokale Suche:")); } }
    public string LastScan { get { lock (Log) return Log.Last(l => l.StartsWith("Lokale Suche:")); } }

    /// <summary>
    /// Sorted, comma-joined titles of up to 50 results, for example "neu.txt", or "" when nothing
    /// matches.
    /// </summary>
    public string Titles(string q) => string.Join(",", Service.Index.Search(q, 50).Results.Select(r => r.Title).Order());

    public void Dispose()
    {
        Service.Dispose();
        Files.Dispose();
        Data.Dispose();
    }
}

public class LocalIndexTests
{
    /// <summary>
    /// Puts the text in a show-text operation, compresses it with zlib, and wraps it in a
    /// one-object PDF whose /Length is the compressed size.
    /// </summary>
    static byte[] Pdf(string text)
    {
        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
            z.Write(Encoding.ASCII.GetBytes($"BT /F1 12 Tf 72 712 Td ({text}) Tj ET"));
        var head = $"%PDF-1.4\n4 0 obj\n<< /Length {packed.Length} /Filter /FlateDecode >>\nstream\n";
        return [.. Encoding.ASCII.GetBytes(head), .. packed.ToArray(), .. "\nendstream\nendobj\n%%EOF\n"u8.ToArray()];
    }

    /// <summary>
    /// Creates an archive with a single entry: word/document.xml for docx, content.xml for odt.
    /// </summary>
    static void Zip(string path, string entry, string xml)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry(entry).Open());
        w.Write(xml);
    }

    [Fact]
    public async Task EveryFamilyIsFoundByAWordInside()
    {
        using var f = new LocalFixture();
        var dir = f.Files.Path;
        File.WriteAllBytes(Path.Combine(dir, "bericht.pdf"), Pdf("Quartalsbericht mit den Umsatzzahlen vom Kolibri"));
        // Two runs in one paragraph join without a space, so zebrafink matches. Separate
        // paragraphs stay apart, so zebrafinkgruss finds nothing.
        Zip(Path.Combine(dir, "brief.docx"), "word/document.xml",
            "<w:document xmlns:w=\"urn:w\"><w:body><w:p><w:r><w:t>Lieber Zebra</w:t></w:r><w:r><w:t>fink</w:t></w:r></w:p><w:p><w:r><w:t>Gruß</w:t></w:r></w:p></w:body></w:document>");
        Zip(Path.Combine(dir, "notiz.odt"), "content.xml",
            "<office:document-content xmlns:office=\"urn:o\" xmlns:text=\"urn:t\"><office:body><text:p>Das Okapi</text:p><text:p>schläft</text:p></office:body></office:document-content>");
        // Title text is indexed, but script content is not, so pinguin finds nothing.
        f.Files.File("seite.html", "<html><head><title>Startseite</title><script>var Pinguin;</script></head><body><p>Ein Flamingo</p></body></html>");
        f.Files.File("liste.txt", "Einkauf: Äpfel für den Tapir");
        f.Files.File("src/Programm.cs", "class Axolotl { }");
        // These files are Windows-1252 bytes, not UTF-8. Their umlauts must still fold, for
        // example Tschüß to tschuss.
        File.WriteAllBytes(Path.Combine(dir, "alt.txt"), Encoding.GetEncoding(1252).GetBytes("Grüße vom Gürteltier"));
        File.WriteAllBytes(Path.Combine(dir, "ende.txt"), Encoding.GetEncoding(1252).GetBytes("Tschüß"));
        await f.StartAsync();

        Assert.Equal("bericht.pdf", f.Titles("kolibri"));
        Assert.Equal("brief.docx", f.Titles("zebrafink"));
        Assert.Equal("", f.Titles("zebrafinkgruss"));
        Assert.Equal("notiz.odt", f.Titles("okapi schlaft"));
        Assert.Equal("seite.html", f.Titles("flamingo startseite"));
        Assert.Equal("", f.Titles("pinguin"));
        Assert.Equal("liste.txt", f.Titles("apfel tapir"));
        Assert.Equal("Programm.cs", f.Titles("axolotl"));
        Assert.Equal("alt.txt", f.Titles("gurteltier"));
        Assert.Equal("ende.txt", f.Titles("tschuss"));
        // The PDF hit reports type PDF, and its snippet marks the word in its original casing.
        var hit = f.Service.Index.Search("kolibri").Results.Single();
        Assert.Equal("PDF", hit.Type);
        Assert.Contains(hit.Snippet, p => p.Hit && p.Text == "Kolibri");
    }

    [Fact]
    public async Task ScanRulesLeaveOutExcludedDotAndJunkAndReadNamesOnlyWhenAsked()
    {
        // With IndexContents off, names are indexed but content is not: Wombat.txt is found by its
        // name and not by its text Quokka. Only Wombat.txt may appear, though the node_modules,
        // .git and ~$ files also contain Wombat.
        using var f = new LocalFixture(s => s.IndexContents = false);
        f.Files.File("node_modules/paket.txt", "Wombat");
        f.Files.File(".git/config.txt", "Wombat");
        f.Files.File("~$brief.txt", "Wombat");
        f.Files.File("Wombat.txt", "Quokka");
        await f.StartAsync();
        Assert.Equal("Wombat.txt", f.Titles("wombat"));
        Assert.Equal("", f.Titles("quokka"));

        var settings = f.Service.GetSettings();
        settings.IndexContents = true;
        // Turning contents on and saving makes quokka findable without calling StartAsync again.
        await f.Service.SaveSettingsAsync(settings);
        await Wait.Until(() => f.Titles("quokka") == "Wombat.txt");
    }

    [Fact]
    public async Task LiveChangesShowWithoutRescan()
    {
        using var f = new LocalFixture();
        await f.StartAsync();
        // Creating, editing, renaming and deleting are each picked up without a rescan, as the
        // final scan count of 1 shows.
        var path = f.Files.File("Projekt/neu.txt", "Axolotl");
        await Wait.Until(() => f.Titles("axolotl") == "neu.txt");
        File.WriteAllText(path, "Wombat");
        await Wait.Until(() => f.Titles("wombat") == "neu.txt" && f.Titles("axolotl") == "");
        File.Move(path, Path.Combine(f.Files.Path, "Projekt", "umbenannt.txt"));
        await Wait.Until(() => f.Titles("wombat") == "umbenannt.txt");
        // Deleting the whole folder removes the files under it from the index.
        Directory.Delete(Path.Combine(f.Files.Path, "Projekt"), true);
        await Wait.Until(() => f.Titles("wombat") == "");
        Assert.Equal(1, f.ScanCount);
    }

    [Fact]
    public async Task RestartReloadsAndRebuildRereads()
    {
        using var f = new LocalFixture();
        f.Files.File("a.txt", "Erdferkel");
        f.Files.File("b.txt", "Erdmännchen");
        await f.StartAsync();
        // The first scan reads both files. After the restart none is reread and search still
        // works, while RebuildAsync reads both again.
        Assert.Contains("2 neu gelesen", f.LastScan);

        await f.RestartAsync();
        Assert.Contains("0 neu gelesen", f.LastScan);
        Assert.Equal("a.txt", f.Titles("erdferkel"));

        var scans = f.ScanCount;
        // The test waits for a new scan line after RebuildAsync before checking the counts.
        await f.Service.RebuildAsync();
        await Wait.Until(() => f.ScanCount > scans);
        Assert.Contains("2 neu gelesen", f.LastScan);
    }

    [Fact]
    public async Task OnlyIndexedFilesAreOpened()
    {
        using var f = new LocalFixture();
        var path = f.Files.File("a.txt", "Erdferkel");
        await f.StartAsync();
        // Ids come from search results, and only such an id opens a file.
        var id = f.Service.Index.Search("erdferkel").Results.Single().Id;

        Assert.True(await f.Service.OpenAsync(id, reveal: true));
        // A file URL outside the index and an arbitrary string both return false, and the opener
        // is called only once, for the indexed file.
        Assert.False(await f.Service.OpenAsync(new Uri("/etc/passwd").AbsoluteUri, false));
        Assert.False(await f.Service.OpenAsync("nichts", false));
        Assert.Equal([(path, true)], f.Opener.Calls);
    }
}

public class LocalAiTests
{
    /// <summary>
    /// Format string for a completion reply. Doubled braces are literal, and {0} takes a content
    /// string that is already JSON-serialized.
    /// </summary>
    const string Completion = "{{\"choices\":[{{\"message\":{{\"content\":{0}}}}}]}}";

    static LocalFixture WithInvoice(Action<LocalSettings> settings, HttpMessageHandler ai)
    {
        var f = new LocalFixture(settings, ai);
        // Only rechnung.txt contains Rechnung, so keyword expansion can find it while the plain
        // query invoice matches neither file.
        f.Files.File("rechnung.txt", "Rechnung Nummer 17 für die Gartenarbeit");
        f.Files.File("brief.txt", "Ein Brief ohne Bezug");
        return f;
    }

    [Fact]
    public async Task ServerKeywordsFindMoreFiles()
    {
        // The handler lambda captures status, so changing it sets the status of later replies.
        var status = HttpStatusCode.OK;
        string? asked = null;
        var handler = new FakeHandler((r, _) =>
        {
            asked = r.RequestUri!.PathAndQuery;
            return (status, "{\"query\":\"invoice\",\"state\":\"done\",\"message\":null,\"keywords\":[\"Rechnung\",\"bill\"]}");
        });
        using var f = WithInvoice(s => { s.ServerAi = true; s.ServerUrl = "http://ai.test"; }, handler);
        await f.StartAsync();

        var res = await f.Service.AiSearchAsync("invoice");
        // Server mode sends the query to the expand endpoint with kind=files. A hit found through
        // a keyword names that keyword as its reason.
        Assert.Equal("/api/ai/expand?kind=files&q=invoice", asked);
        Assert.Equal(("done", "server"), (res.State, res.Mode));
        Assert.Equal("Gefunden über „Rechnung“", res.Results.Single().Reason);

        status = HttpStatusCode.TooManyRequests;
        // 429 maps to the busy state and 404 to off.
        Assert.Equal("busy", (await f.Service.AiSearchAsync("faktura")).State);
        status = HttpStatusCode.NotFound;
        Assert.Equal("off", (await f.Service.AiSearchAsync("beleg")).State);
    }

    [Fact]
    public async Task OwnServiceExpandsAndRanksWithReasons()
    {
        // Request bodies that mention keywords get an expansion; any other request gets a ranking
        // of candidate 1 with a reason.
        var handler = new FakeHandler((_, body) => (HttpStatusCode.OK, string.Format(Completion, System.Text.Json.JsonSerializer.Serialize(
            body.Contains("keywords") ? "{\"keywords\":[\"Rechnung\"]}" : "{\"results\":[{\"id\":1,\"relevance\":0.9,\"reason\":\"Eine Rechnung\"}]}"))));
        using var f = WithInvoice(s => { s.Ai.Enabled = true; s.Ai.BaseUrl = "http://ai.test/v1"; s.Ai.Model = "m"; s.Ai.SendExcerpts = true; }, handler);
        await f.StartAsync();

        var res = await f.Service.AiSearchAsync("invoice");
        Assert.Equal("own", res.Mode);
        var hit = res.Results.Single();
        Assert.Equal(("rechnung.txt", 0.9, "Eine Rechnung"), (hit.Result.Title, hit.Relevance, hit.Reason));
        // With SendExcerpts on, the last request, the ranking, includes the file text as an
        // excerpt.
        Assert.Contains("Auszug: Rechnung Nummer 17", handler.Bodies[^1]);
    }
}
