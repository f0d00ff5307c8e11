/*
 * Runs the real agent in-process over a temporary home folder and drives it over HTTP the way the
 * local page and a paired extension would. AgentFactory points HOME and the XDG folders at that
 * folder and seeds one document, and the library builds the host only when the test class creates
 * its client. Every test in the class shares one factory, so pairing and index state carry over
 * between tests. The helpers build on each other: Nonce reads the consent page, Pair posts the
 * nonce and takes the token from the redirect, and Api sends that token with an Origin header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;

namespace SelviTor.Tests;

/// <summary>The real agent with HOME on a temporary folder holding ~/Documents.</summary>
public sealed class AgentFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Origin the tests present as the extension. Nonce and Pair use it as the origin and the base
    /// of the return URL, and Api sends it as the default Origin header.
    /// </summary>
    public const string Addon = "chrome-extension://abcdefghijklmnop";
    /// <summary>
    /// Owns the temporary home folder. It is created with the factory and deleted in Dispose.
    /// </summary>
    readonly TempDir _home = new();

    public AgentFactory()
    {
        // These variables are process-wide and are set before the host is built, so the agent
        // takes its data, config and Documents paths from the temporary folder.
        Environment.SetEnvironmentVariable("HOME", _home.Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_home.Path, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_home.Path, ".config"));
        // Seeds the only file in the index. Later tests expect exactly one indexed file and search
        // for words from this sentence.
        _home.File("Documents/Projekt/rechnung.txt", "Die Rechnung für den Zeppelin ist bezahlt.");
    }

    public string Home => _home.Path;
    /// <summary>
    /// Reads the settings file from the XDG data folder set above, so tests can check what
    /// /settings wrote to disk.
    /// </summary>
    public string SettingsJson => File.ReadAllText(Path.Combine(Home, ".local", "share", "SelviTorLocal", "settings.json"));

    /// <summary>
    /// The base address supplies the Host header that the agent accepts; BrowserGuard shows that
    /// another host gets 400. Redirects are not followed so tests can read the Location headers of
    /// pairing and settings answers.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1:47117"), AllowAutoRedirect = false });

    protected override void Dispose(bool disposing)
    {
        // The host is disposed before the folder it works in is removed.
        base.Dispose(disposing);
        _home.Dispose();
    }
}

public class AgentTests(AgentFactory factory) : IClassFixture<AgentFactory>
{
    /// <summary>
    /// xUnit creates a new class instance and client for each test, but the factory and the running
    /// agent are shared through IClassFixture.
    /// </summary>
    readonly HttpClient _client = factory.Browser();

    /// <summary>
    /// Without a token the status answers as unpaired; TokenSearchStatusAndDisconnect shows that
    /// the folder list is then empty.
    /// </summary>
    async Task<JsonElement> Status(string? token = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/status");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return JsonDocument.Parse(await (await _client.SendAsync(request)).Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Polls until a first scan time exists and no scan is running. The call blocks on .Result
    /// because Wait.Until takes a synchronous condition.
    /// </summary>
    async Task Indexed() => await Wait.Until(() =>
    {
        var s = Status().Result;
        return s.GetProperty("lastScanUtc").ValueKind != JsonValueKind.Null && !s.GetProperty("indexing").GetBoolean();
    });

    /// <summary>
    /// Form posts carry the agent's own page origin by default, which the guard accepts; passing
    /// another origin tests the refusal.
    /// </summary>
    Task<HttpResponseMessage> Post(string path, Dictionary<string, string> form, string origin = "http://127.0.0.1:47117")
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Add("Origin", origin);
        return _client.SendAsync(request);
    }

    /// <summary>
    /// Sends an extension-style call with an optional bearer token, an Origin that defaults to the
    /// extension, and an optional raw JSON body.
    /// </summary>
    Task<HttpResponseMessage> Api(HttpMethod method, string path, string? token, string origin = AgentFactory.Addon, string? json = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("Origin", origin);
        if (json is not null) request.Content = new StringContent(json);
        return _client.SendAsync(request);
    }

    async Task<string> Nonce()
    {
        var page = await _client.GetStringAsync($"/connect?origin={AgentFactory.Addon}&return={AgentFactory.Addon}/options.html&name=Test");
        // The heading check ensures the consent form came back and not an error page, before the
        // hidden nonce field is scraped.
        Assert.Contains("Verbindung erlauben?", page);
        // If the field is missing, Groups[1].Value is an empty string.
        return Regex.Match(page, "name=\"nonce\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    async Task<string> Pair()
    {
        // Allowing redirects to the return URL with the token in the fragment, for example
        // …/options.html#zslocal=TOKEN.
        var answer = await Post("/connect", new() { ["nonce"] = await Nonce(), ["decision"] = "allow" });
        Assert.Equal(HttpStatusCode.Redirect, answer.StatusCode);
        var location = answer.Headers.Location!.ToString();
        Assert.StartsWith(AgentFactory.Addon + "/options.html#zslocal=", location);
        // The extension origin and path contain no '=', so the first '=' is the one after zslocal
        // and the slice is exactly the token.
        return location[(location.IndexOf('=') + 1)..];
    }

    [Fact]
    public async Task HealthAndHomePageSearch()
    {
        // Health needs neither pairing nor an index and returns a fixed marker string.
        Assert.Equal("selvitor-local", await _client.GetStringAsync("/health"));
        await Indexed();
        var home = await _client.GetStringAsync("/?q=zeppelin");
        // The query is lowercase, but the mark keeps the document's own casing. The folder is
        // shown relative to home as ~/Documents/Projekt.
        Assert.Contains("<mark>Zeppelin</mark>", home);
        Assert.Contains("~/Documents/Projekt", home);
        Assert.Contains("Dateien im Index", home);
        // An extra word that matches nothing produces the notice that not all words were found.
        Assert.Contains("nicht alle Wörter gefunden", await _client.GetStringAsync("/?q=zeppelin+xylophon"));
        // A word prefix alone still finds the file.
        Assert.Contains("rechnung.txt", await _client.GetStringAsync("/?q=zeppel"));
        Assert.Contains("Keine passenden Dateien.", await _client.GetStringAsync("/?q=qqqq"));
    }

    [Fact]
    public async Task PairingAllowDenyAndUsedNonce()
    {
        // A nonce works only once. A second post with the same nonce gets the expired page instead
        // of a redirect.
        var nonce = await Nonce();
        var allow = await Post("/connect", new() { ["nonce"] = nonce, ["decision"] = "allow" });
        Assert.Contains("#zslocal=", allow.Headers.Location!.ToString());
        var again = await Post("/connect", new() { ["nonce"] = nonce, ["decision"] = "allow" });
        Assert.Contains("Abgelaufen", await again.Content.ReadAsStringAsync());

        // Denying also redirects to the return page, but with the fixed value denied in place of a
        // token.
        var deny = await Post("/connect", new() { ["nonce"] = await Nonce(), ["decision"] = "deny" });
        Assert.Equal(AgentFactory.Addon + "/options.html#zslocal=denied", deny.Headers.Location!.ToString());

        // A plain website origin is refused with 400, and the error heading is HTML-escaped in the
        // page.
        var refused = await _client.GetAsync("/connect?origin=https://fremd.example&return=https://fremd.example/");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("<h2>Verbindung nicht m&#246;glich</h2>", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TokenSearchStatusAndDisconnect()
    {
        await Indexed();
        var token = await Pair();
        var search = await Api(HttpMethod.Get, "/api/search?q=zeppelin&n=500", token);
        // The search answer echoes the extension origin as the CORS allow origin, and the seeded
        // file comes first.
        Assert.Equal(AgentFactory.Addon, search.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var json = JsonDocument.Parse(await search.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("rechnung.txt", json.GetProperty("results")[0].GetProperty("title").GetString());

        // A missing token is rejected, and so is a valid token sent from a different origin, so a
        // token only works with the origin that paired it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, "/api/search?q=zeppelin", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, "/api/search?q=zeppelin", token, "https://fremd.example")).StatusCode);

        // A paired caller sees the file count. A caller without a token is reported unpaired and
        // gets an empty folder list.
        var paired = await Status(token);
        Assert.True(paired.GetProperty("paired").GetBoolean());
        Assert.Equal(1, paired.GetProperty("files").GetInt32());
        var unpaired = await Status();
        Assert.False(unpaired.GetProperty("paired").GetBoolean());
        Assert.Equal(0, unpaired.GetProperty("folders").GetArrayLength());

        // A body without an id is 400. A file URL that is not an indexed file is 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await Api(HttpMethod.Post, "/api/open", token, json: "{\"reveal\":true}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Api(HttpMethod.Post, "/api/open", token, json: "{\"id\":\"file:///etc/passwd\"}")).StatusCode);

        // Disconnecting answers 204, and the same token is then refused with 401.
        Assert.Equal(HttpStatusCode.NoContent, (await Api(HttpMethod.Post, "/api/disconnect", token)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, "/api/search?q=zeppelin", token)).StatusCode);
    }

    [Fact]
    public async Task DisconnectFromThePage()
    {
        // Pairs first so that the home page lists the extension origin as connected.
        var token = await Pair();
        Assert.Contains(AgentFactory.Addon, await _client.GetStringAsync("/"));
        // Disconnecting by origin from the local page redirects with saved=1 and invalidates the
        // token issued earlier.
        var answer = await Post("/disconnect", new() { ["origin"] = AgentFactory.Addon });
        Assert.Equal("/?saved=1", answer.Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Api(HttpMethod.Get, "/api/search?q=x", token)).StatusCode);
    }

    [Fact]
    public async Task SettingsSaveKeepsOrClearsKeyAndRescans()
    {
        await Indexed();
        // Remembers the last scan time so the wait below can tell that saving the settings started
        // a new scan.
        var scanned = (await Status()).GetProperty("lastScanUtc").GetDateTime();
        // Builds a full settings form. origins holds one URL with an uppercase host and a trailing
        // slash, plus one invalid line, separated by CRLF as a textarea sends them.
        Dictionary<string, string> Form(string key, string maxmb) => new()
        {
            ["folders"] = "~/Documents", ["exclude"] = "bin", ["contents"] = "1", ["maxmb"] = maxmb, ["aikey"] = key,
            ["origins"] = "https://Example.org/\r\nkein origin", ["autostart"] = "1"
        };

        var saved = await Post("/settings", Form("geheim", "10"));
        Assert.Equal("/?saved=1", saved.Headers.Location!.ToString());
        Assert.Contains("\"apiKey\": \"geheim\"", factory.SettingsJson);
        // The origin is stored lowercase without the trailing slash, and the invalid line is
        // dropped. Line endings are unified so the comparison does not depend on the newline style
        // written.
        Assert.Contains("\"allowedOrigins\": [\n    \"https://example.org\"\n  ]", factory.SettingsJson.ReplaceLineEndings("\n"));
        // autostart=1 creates a desktop entry under the XDG config folder set by the factory.
        Assert.True(File.Exists(Path.Combine(factory.Home, ".config", "autostart", "selvitor-local.desktop")));
        await Wait.Until(() => Status().Result.GetProperty("lastScanUtc").GetDateTime() > scanned);
        Assert.Contains("Gespeichert.", await _client.GetStringAsync("/?saved=1"));

        // An empty key leaves the stored key unchanged, and leaving out the autostart field
        // removes the desktop entry.
        await Post("/settings", Form("", "10").Where(p => p.Key != "autostart").ToDictionary());
        Assert.Contains("\"apiKey\": \"geheim\"", factory.SettingsJson);
        Assert.False(File.Exists(Path.Combine(factory.Home, ".config", "autostart", "selvitor-local.desktop")));
        // A single dash clears the stored key to an empty string.
        await Post("/settings", Form("-", "50"));
        Assert.Contains("\"apiKey\": \"\"", factory.SettingsJson);
    }

    [Fact]
    public async Task BrowserGuard()
    {
        // A form post from a foreign origin is 403. The same post from the agent's own origin goes
        // through and redirects.
        Assert.Equal(HttpStatusCode.Forbidden, (await Post("/rescan", [], "https://fremd.example")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await Post("/rescan", [])).StatusCode);

        using var rebinding = new HttpRequestMessage(HttpMethod.Get, "/health");
        // A Host header other than the loopback address is refused with 400 even on /health, which
        // blocks DNS rebinding.
        rebinding.Headers.Host = "fremd.example:47117";
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.SendAsync(rebinding)).StatusCode);

        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/search");
        preflight.Headers.Add("Origin", AgentFactory.Addon);
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        preflight.Headers.Add("Access-Control-Request-Headers", "authorization");
        var answer = await _client.SendAsync(preflight);
        // The preflight from the extension gets 204, with its origin echoed and GET as the only
        // allowed method.
        Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
        Assert.Equal(AgentFactory.Addon, answer.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET", answer.Headers.GetValues("Access-Control-Allow-Methods").Single());
        var foreign = await Api(HttpMethod.Get, "/api/status", null, "https://fremd.example");
        // A foreign origin gets no CORS allow header at all, so a browser keeps the answer from
        // that page.
        Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
    }
}
