/*
 * Runs a local web agent that listens only on localhost and serves a settings and search page plus
 * a JSON API for paired websites. Startup creates the data folder, log, settings store and search
 * service, then places them in one LocalEndpoints instance that every route handler shares. Each
 * request passes GuardBrowser first, which checks the Host header and answers CORS for known
 * origins. The HTML form routes then require IsTrustedRequest, and the /api routes require a
 * bearer token bound to the caller's origin. Pairing takes two steps: GET /connect issues a nonce,
 * and POST /connect consumes it and redirects back with a token in the URL fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Primitives;
using SelviTor.Local;
using SelviTor.Local.Agent;
using SelviTor.Core.Api;
using SelviTor.Core.Local;

// PdfText braucht Codepage 1252.
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
// DoNotVerify returns the path even if the folder does not exist yet, and the next line creates
// it.
string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "SelviTorLocal");
Directory.CreateDirectory(dataDir);
AgentLog log = new(Path.Combine(dataDir, "agent.log"));
string settingsPath = Path.Combine(dataDir, "settings.json");
// Taken before the store is constructed, so it records whether a settings file existed at launch.
bool firstRun = !File.Exists(settingsPath);
// CreateDefaultSettings is passed as the factory for default settings, which fill Folders from
// LocalIndex.DefaultFolders.
LocalSettingsStore store = new(settingsPath, CreateDefaultSettings);
// Read once at startup: Kestrel and LocalAccess both receive this value, so a changed Port setting
// only applies after a restart.
int port = store.Current.Port;
using LocalSearchService local = new(dataDir, store, new DesktopFileOpener(), log: log.Write);
// LocalAccess gets the same store and port, so its host checks match the port actually listened
// on.
LocalEndpoints endpoints = new() { store = store, port = port, access = new LocalAccess(store, port), local = local, log = log, firstRun = firstRun };
log.Write($"selviTor Local {LocalSearchService.Version} auf http://127.0.0.1:{port}/ – Daten in {dataDir}");
// Started before the web host is built, so the service is already running when the first request
// arrives.
local.Start();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(endpoints.ConfigureKestrel);
// ConfigureJsonOptions inserts the source-generated LocalJsonContext at position 0, so it is
// consulted before any other resolver.
builder.Services.ConfigureHttpJsonOptions(ConfigureJsonOptions);
var app = builder.Build();
// Registered before the routes, so every request passes through GuardBrowser, including preflights
// and unmapped paths.
app.Use(endpoints.GuardBrowser);
// Handlers that take only the HttpContext go through Delegate, else MapPost would treat them as a
// RequestDelegate and drop the IResult they return.
app.MapGet("/", endpoints.ShowHome);
// POST /open, /settings, /rescan, /disconnect and /connect check IsTrustedRequest. The /api routes
// except /api/status require a validated connection.
app.MapPost("/open", (Delegate)endpoints.OpenFromForm);
app.MapPost("/settings", (Delegate)endpoints.SaveSettings);
app.MapPost("/rescan", (Delegate)endpoints.RebuildIndex);
app.MapPost("/disconnect", (Delegate)endpoints.DisconnectFromForm);
app.MapGet("/connect", endpoints.ShowConnectPage);
app.MapPost("/connect", (Delegate)endpoints.SubmitConnectDecision);
// Needs no token and returns only a fixed text, so a client can tell that this agent is answering
// on the port.
app.MapGet("/health", HealthCheck);
app.MapGet("/api/status", endpoints.GetStatus);
app.MapGet("/api/search", endpoints.SearchIndex);
app.MapGet("/api/ai", endpoints.AiSearch);
app.MapPost("/api/open", (Delegate)endpoints.OpenFromJson);
app.MapPost("/api/disconnect", endpoints.Disconnect);
app.Run();

public partial class Program
{
    /// <summary>
    /// The literal Origin value "null", which browsers send for opaque origins, counts the same as
    /// no Origin header.
    /// </summary>
    internal static string? GetOrigin(HttpContext ctx) => ctx.Request.Headers.Origin.FirstOrDefault() is {} o && o != "null" ? o : null;

    /// <summary>
    /// Example: "a\r\n b\n\na" becomes ["a", "b"]. Trim removes the carriage returns, blank lines
    /// are dropped, and Distinct compares case-sensitively.
    /// </summary>
    internal static List<string> SplitLines(StringValues v) => v.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();

    private static LocalSettings CreateDefaultSettings() => new LocalSettings { Folders = LocalIndex.DefaultFolders() };

    private static string GetSnippetText(SnippetPart p) => p.Text;

    private static void ConfigureJsonOptions(JsonOptions o) => o.SerializerOptions.TypeInfoResolverChain.Insert(0, LocalJsonContext.Default);

    private static IResult HealthCheck() => Results.Text("selvitor-local");

    /// <summary>Der lokale Dienst: ausschliesslich auf dieser Maschine, geschuetzt (Bearer-Token + Herkunftspruefung).</summary>
    private sealed class LocalEndpoints
    {
        /// <summary>
        /// Public fields filled by the object initializer at startup. Handlers use them without
        /// null checks, so all must be set before app.Run.
        /// </summary>
        public LocalSettingsStore store;
        public int port;
        public LocalAccess access;
        public LocalSearchService local;
        public AgentLog log;
        public bool firstRun;

        internal LocalSettings CurrentSettings()
        {
            return store.Current;
        }

        internal LocalSettings StoredSettings()
        {
            return store.Current;
        }

        internal void ConfigureKestrel(KestrelServerOptions o)
        {
            o.AddServerHeader = false; // der lokale Dienst verrät nicht, was er ist
            o.ListenLocalhost(port); // nur diese Maschine
            // 64 * 1024 = 65,536 bytes; Kestrel rejects larger request bodies before any handler
            // reads them.
            o.Limits.MaxRequestBodySize = 64 * 1024; // Anfragen sind klein
        }

        /// <summary>
        /// Refuses a Host header other than this machine with the agent's port (DNS rebinding). A
        /// known origin gets its exact value back as the CORS answer; its preflight ends here.
        /// </summary>
        internal async Task GuardBrowser(HttpContext ctx, RequestDelegate next)
        {
            // A missing Host header is checked as "", so it goes through the same IsAllowedHost
            // test.
            if (!access.IsAllowedHost(ctx.Request.Host.Value ?? ""))
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            // An unknown origin gets no CORS headers, so the browser withholds the response. Its
            // non-OPTIONS request still reaches the handler, which enforces its own check.
            if (GetOrigin(ctx) is { } origin && access.IsKnownOrigin(origin))
            {
                ctx.Response.Headers.AccessControlAllowOrigin = origin;
                ctx.Response.Headers.Vary = "Origin";
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    // Echoes the method the preflight asked for instead of a fixed list.
                    ctx.Response.Headers.AccessControlAllowMethods = ctx.Request.Headers.AccessControlRequestMethod;
                    ctx.Response.Headers.AccessControlAllowHeaders = "Authorization, Content-Type";
                    ctx.Response.StatusCode = StatusCodes.Status204NoContent;
                    return;
                }
            }
            await next(ctx);
        }

        /// <summary>
        /// Returns null unless the Authorization bearer token is valid for the request's origin.
        /// </summary>
        internal LocalConnection? ValidateConnection(HttpContext ctx) => access.Validate(LocalAccess.BearerToken(ctx.Request.Headers.Authorization), GetOrigin(ctx));

        /// <summary>
        /// When an Origin is present, only an http origin whose authority (host:port) passes
        /// IsAllowedHost is trusted; https or unparsable origins pass null instead. Without an
        /// Origin, the request must carry Sec-Fetch-Site: same-origin.
        /// </summary>
        internal bool IsTrustedRequest(HttpContext ctx) => GetOrigin(ctx) is { } o ? access.IsAllowedHost(Uri.TryCreate(o, UriKind.Absolute, out Uri? u) && u.Scheme == "http" ? u.Authority : null) : ctx.Request.Headers["Sec-Fetch-Site"] == "same-origin";

        internal IResult GetStatus(HttpContext ctx)
        {
            // The with expression copies the status, so Paired is set without changing what
            // local.GetStatus returned.
            LocalStatus status = local.GetStatus() with { Paired = ValidateConnection(ctx) is not null };
            // Ohne Herkunftstoken erhaelt eine Website keine Ordnerdaten.
            if (!status.Paired)
            {
                // Unpaired callers still learn whether the agent runs, but they get no folders,
                // file count or error text.
                status = status with { Folders = [], Files = 0, Error = null };
            }
            return Results.Json(status, LocalJsonContext.Default.LocalStatus);
        }

        /// <summary>
        /// The result count is clamped: n=0 gives 1, n=100 gives 50, and a missing n gives 10.
        /// </summary>
        internal IResult SearchIndex(HttpContext ctx, string q, int? n) => ValidateConnection(ctx) is null ? Results.Unauthorized() : Results.Json(local.Index.Search(q, Math.Clamp(n ?? 10, 1, 50)), LocalJsonContext.Default.LocalSearchResponse);

        /// <summary>
        /// A missing q is searched as "". The request's cancellation token is passed on, so an
        /// aborted request can stop the AI call.
        /// </summary>
        internal async Task<IResult> AiSearch(HttpContext ctx, string? q, CancellationToken ct) => ValidateConnection(ctx) is null ? Results.Unauthorized() : Results.Json(await local.AiSearchAsync(q ?? "", ct), LocalJsonContext.Default.LocalAiResponse);

        internal async Task<IResult> OpenFromJson(HttpContext ctx)
        {
            if (ValidateConnection(ctx) is null)
            {
                return Results.Unauthorized();
            }
            using JsonDocument body = await JsonDocument.ParseAsync(ctx.Request.Body);
            // id is used only when it is a JSON string; a number or null leaves it null and yields
            // 400.
            string? id = body.RootElement.TryGetProperty("id", out JsonElement i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            // reveal is true only for the literal JSON true; "true" as a string or 1 counts as
            // false.
            bool reveal = body.RootElement.TryGetProperty("reveal", out JsonElement r) && r.ValueKind == JsonValueKind.True;
            // 400 means no id was sent, and 404 means OpenAsync returned false.
            return id is null ? Results.BadRequest() : await local.OpenAsync(id, reveal) ? Results.NoContent() : Results.NotFound();
        }

        internal IResult Disconnect(HttpContext ctx)
        {
            LocalConnection? connection = ValidateConnection(ctx);
            if (connection is null)
            {
                return Results.Unauthorized();
            }
            // Disconnects the origin bound to the presented token, so a token can only end its own
            // connection.
            access.Disconnect(connection.Origin);
            return Results.NoContent();
        }

        // Kleine Bestätigungsseite statt blinder Berechtigung: aus einer ordentlichen URL muss die Freigabe durch den Nutzer erfolgen.
        internal IResult ShowConnectPage(HttpContext ctx, string origin, string @return, string? name)
        {
            string? cleanOrigin = LocalAccess.NormalizeOrigin(origin);
            // Refuses an unparsable origin, an origin that may not ask to connect, and a return
            // URL that IsSafeReturn rejects for that origin.
            if (cleanOrigin is null || !access.MayAskToConnect(cleanOrigin) || !LocalAccess.IsSafeReturn(cleanOrigin, @return))
            {
                return AgentPages.Html(ctx, AgentPages.Message("Verbindung nicht möglich", cleanOrigin is null ? "Die anfragende Seite ist ungültig." : $"{cleanOrigin} darf sich nicht mit selviTor Local verbinden. Erlaubte Websites lassen sich in den Einstellungen ergänzen.", "/"), StatusCodes.Status400BadRequest);
            }
            string displayName = AgentPages.Label(cleanOrigin, name);
            // The nonce stores origin, return URL and label, so the POST takes them from here and
            // not from the submitted form.
            string nonce = access.NewNonce(cleanOrigin, @return, displayName);
            return AgentPages.Html(ctx, AgentPages.Connect(cleanOrigin, displayName, nonce), formAction: cleanOrigin);
        }

        internal async Task<IResult> SubmitConnectDecision(HttpContext ctx)
        {
            if (!IsTrustedRequest(ctx))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var form = await ctx.Request.ReadFormAsync();
            // Any nonce for which TakeNonce yields no tuple, whether unknown or expired, gets the
            // expiry page.
            if (access.TakeNonce(form["nonce"]) is not (var pendingOrigin, var pendingReturn, var pendingName))
            {
                return AgentPages.Html(ctx, AgentPages.Message("Abgelaufen", "Die Anfrage ist abgelaufen – bitte noch einmal auf der Website verbinden.", "/"), StatusCodes.Status400BadRequest);
            }
            if (form["decision"] != "allow")
            {
                // Any decision other than "allow" counts as a denial. The result goes in the
                // fragment, which the browser does not send to the returning site's server.
                return Results.Redirect(pendingReturn + "#zslocal=denied");
            }
            string token = access.Connect(pendingOrigin, pendingName);
            log.Write("Verbunden: " + pendingOrigin);
            // The token reaches the website's page only through the fragment of the return URL.
            return Results.Redirect(pendingReturn + "#zslocal=" + token);
        }

        internal async Task<IResult> ShowHome(HttpContext ctx, string? q)
        {
            LocalSearchResponse? results = null;
            LocalAiResponse? ai = null;
            if (!string.IsNullOrWhiteSpace(q))
            {
                // The home page fetches up to 30 results, more than the API default of 10.
                results = local.Index.Search(q, 30);
                // bei wenigen oder gelockerten Treffern zusaetzlich die KI-Suche
                if (results.Total < 3 || results.Relaxed)
                {
                    // ctx.RequestAborted cancels the AI search if the browser leaves the page.
                    ai = await local.AiSearchAsync(q, ctx.RequestAborted);
                }
            }
            // A "saved" key in the query, set by the redirects below, is passed to Home as a flag.
            return AgentPages.Html(ctx, AgentPages.Home(local.GetStatus(), store.Current, q, results, ai, Autostart.IsInstalled, ctx.Request.Query.ContainsKey("saved")));
        }

        internal async Task<IResult> OpenFromForm(HttpContext ctx)
        {
            if (!IsTrustedRequest(ctx))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var form = await ctx.Request.ReadFormAsync();
            await local.OpenAsync(form["id"].ToString(), form["reveal"] == "1");
            return Results.NoContent();
        }

        internal async Task<IResult> SaveSettings(HttpContext ctx)
        {
            if (!IsTrustedRequest(ctx))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var form = await ctx.Request.ReadFormAsync();
            // Starts from the current settings, so fields not on the form keep their values.
            LocalSettings settings = local.GetSettings();
            settings.Folders = SplitLines(form["folders"]);
            settings.Exclude = SplitLines(form["exclude"]);
            settings.IndexContents = form["contents"] == "1";
            // A non-numeric maxmb leaves the old limit; numbers are clamped, so 0 gives 1 and 5000
            // gives 1024.
            if (int.TryParse(form["maxmb"], out int max))
            {
                settings.MaxFileMegabytes = Math.Clamp(max, 1, 1024);
            }
            settings.ServerAi = form["serverai"] == "1";
            // Only absolute http or https URLs replace ServerUrl; the trailing slash is removed.
            if (Uri.TryCreate(form["server"], UriKind.Absolute, out Uri? server) && server.Scheme is "https" or "http")
            {
                settings.ServerUrl = server.ToString().TrimEnd('/');
            }
            settings.Ai.Enabled = form["ownai"] == "1";
            if (Uri.TryCreate(form["aiurl"], UriKind.Absolute, out Uri? aiUrl) && aiUrl.Scheme is "https" or "http")
            {
                settings.Ai.BaseUrl = aiUrl.ToString().TrimEnd('/');
            }
            // Unlike the URLs, the model is always overwritten, even with an empty string.
            settings.Ai.Model = form["aimodel"].ToString().Trim();
            string key = form["aikey"].ToString();
            // An empty field keeps the stored key, "-" clears it, and any other value replaces it
            // after trimming.
            if (key is not "")
            {
                settings.Ai.ApiKey = key == "-" ? "" : key.Trim();
            }
            settings.Ai.SendExcerpts = form["excerpts"] == "1";
            // Entries are normalized first; those that NormalizeOrigin rejects are dropped, and
            // duplicates are removed after normalization.
            settings.AllowedOrigins = SplitLines(form["origins"]).Select(LocalAccess.NormalizeOrigin).OfType<string>().Distinct().ToList();
            await local.SaveSettingsAsync(settings);
            // Autostart changes only when the checkbox differs from the installed state.
            if (form["autostart"] == "1" && !Autostart.IsInstalled)
            {
                Autostart.Install();
            }
            else if (form["autostart"] != "1" && Autostart.IsInstalled)
            {
                Autostart.Uninstall();
            }
            // The saved=1 flag reaches ShowHome through the query string.
            return Results.Redirect("/?saved=1");
        }

        internal async Task<IResult> RebuildIndex(HttpContext ctx)
        {
            if (!IsTrustedRequest(ctx))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            // Awaited, so the redirect happens only after the rebuild call completes.
            await local.RebuildAsync();
            return Results.Redirect("/?saved=1");
        }

        internal async Task<IResult> DisconnectFromForm(HttpContext ctx)
        {
            if (!IsTrustedRequest(ctx))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            var form = await ctx.Request.ReadFormAsync();
            // Any origin named in the form can be disconnected here without a token, because
            // IsTrustedRequest already limits this route to the agent's own page.
            access.Disconnect(form["origin"].ToString());
            return Results.Redirect("/?saved=1");
        }
    }
}
