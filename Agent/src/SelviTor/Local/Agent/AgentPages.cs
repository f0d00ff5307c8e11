/*
 * Builds the agent's HTML responses as strings and wraps them in one shared page shell. Html sets
 * a Content-Security-Policy header and returns Page(body) as UTF-8 text, while Message, Connect
 * and Home produce the body fragments that callers hand to it. Text taken from settings, status,
 * search results or request input goes through WebUtility.HtmlEncode before it lands in markup,
 * and numbers and dates are written in German style. Label and Clean turn a requesting origin into
 * the display name shown on the consent page. The only state held is the read-only culture field.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using SelviTor.Core.Local;

namespace SelviTor.Local.Agent;

/// <summary>
/// HTML for the browser UI the agent serves on 127.0.0.1: searching local files, the
/// connection list with "Trennen" (disconnect) buttons, and the settings form.
/// </summary>
public static class AgentPages
{
    /// <summary>
    /// The German culture uses "." for thousands and "," for decimals, so UiNumber(1234567) gives
    /// "1.234.567" and a 1.5 GiB file gives "1,5 GB".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    public static IResult Html(HttpContext ctx, string body, int status = 200, string? formAction = null)
    {
        // When formAction is given, it is appended as one more allowed form-action source next to
        // 'self'. With null, forms may post only to the agent's own origin.
        var form = formAction is null ? "" : $" {formAction}";
        // The policy has no script-src, so default-src 'none' permits no scripts at all. Inline
        // styles are allowed because Page carries its CSS inline, images may come only from self
        // or data URIs, and frame-ancestors 'none' stops other sites from framing the UI.
        ctx.Response.Headers.ContentSecurityPolicy =
            "default-src 'none'; style-src 'unsafe-inline'; img-src 'self' data:; form-action 'self'" + form +
            "; frame-ancestors 'none'; base-uri 'none'";
        // The status parameter lets callers send error pages with a non-200 code while keeping the
        // same page shell and headers.
        return Results.Text(Page(body), "text/html; charset=utf-8", Encoding.UTF8, status);
    }

    /// <summary>
    /// The $$ raw string keeps the single braces of the CSS literal, so only {{body}} is
    /// interpolated. The body is inserted as-is, so any user text in it has to be encoded by the
    /// builder that produced it.
    /// </summary>
    private static string Page(string body) => $$"""
        <!doctype html>
        <html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
        <meta name="referrer" content="same-origin"><title>selviTor Local</title>
        <style>
          :root { color-scheme: dark; --bg:#07090D; --surface:#0E131B; --line:#1E2733; --text:#E8ECF3; --muted:#98A2B3; --blue:#3FA9D9; --blue2:#387ABE; --green:#6BA942; --lime:#B1C740; }
          * { box-sizing: border-box }
          body { margin:0; background:var(--bg); color:var(--text); font:16px/1.55 "Barlow", system-ui, -apple-system, "Segoe UI", sans-serif }
          .wrap { max-width: 880px; margin: 0 auto; padding: 28px 22px 60px }
          .brand { font: 700 30px "Barlow Condensed", "Barlow", system-ui, sans-serif; letter-spacing:-.01em; text-decoration:none; color:var(--text) }
          .brand span { background: linear-gradient(90deg, var(--blue2), var(--blue), var(--green), var(--lime)); -webkit-background-clip:text; background-clip:text; color:transparent }
          .brand small { font: 500 13px "JetBrains Mono", ui-monospace, monospace; color: var(--muted); margin-left: 10px; letter-spacing: .08em; text-transform: uppercase }
          h2 { font: 600 22px "Barlow Condensed", "Barlow", system-ui, sans-serif; margin: 34px 0 10px }
          p, li { color: var(--muted) } a { color: var(--blue) }
          .card { background: var(--surface); border:1px solid var(--line); border-radius: 12px; padding: 18px 20px; margin: 14px 0 }
          .grid { display:grid; grid-template-columns: repeat(auto-fit, minmax(160px, 1fr)); gap: 12px }
          .num { font: 600 26px "Barlow Condensed", system-ui, sans-serif; color: var(--text) } .lbl { font: 12px ui-monospace, monospace; text-transform: uppercase; letter-spacing:.08em; color: var(--muted) }
          label { display:block; margin: 14px 0 6px; color: var(--text) } label.check { display:flex; gap:10px; align-items:flex-start; font-weight:400 }
          input[type=text], input[type=url], input[type=password], input[type=number], input[type=search], textarea {
            width:100%; background: var(--bg); color: var(--text); border:1px solid var(--line); border-radius: 8px; padding: 10px 12px; font: 15px ui-monospace, "JetBrains Mono", monospace }
          textarea { min-height: 92px } input:focus, textarea:focus { outline: 2px solid var(--blue2); border-color: transparent }
          .hint { font-size: 14px; color: var(--muted); margin: 4px 0 0 }
          button, .btn { display:inline-block; background: var(--surface); color: var(--text); border:1px solid var(--line); border-radius: 8px; padding: 9px 16px; font: 600 15px "Barlow", system-ui, sans-serif; cursor:pointer; text-decoration: none }
          button.primary { background: linear-gradient(90deg, var(--blue2), var(--blue)); border-color: transparent; color: #fff }
          button.small { padding: 5px 10px; font-size: 13px }
          .row { display:flex; gap: 10px; flex-wrap: wrap; align-items: center }
          .hit { border-top: 1px solid var(--line); padding: 12px 0 } .hit:first-child { border-top: 0 }
          .hit h3 { margin: 0; font-size: 17px; display:flex; gap: 10px; align-items: baseline; flex-wrap: wrap } .hit cite { font: 13px ui-monospace, monospace; color: var(--green); font-style: normal }
          .hit p { margin: 4px 0 0; font-size: 15px } mark { background: none; color: var(--text); font-weight: 700 }
          .type { font: 11px ui-monospace, monospace; text-transform: uppercase; letter-spacing: .08em; border:1px solid var(--line); border-radius: 4px; padding: 1px 6px; color: var(--muted) }
          .why { color: var(--green) !important } .ai { border-left: 3px solid; border-image: linear-gradient(var(--blue), var(--green)) 1; padding-left: 16px }
          .badge { font: 700 11px ui-monospace, monospace; background: linear-gradient(90deg, var(--blue2), var(--green)); color: #fff; border-radius: 4px; padding: 2px 6px }
          .ok { color: var(--green) } .warn { color: #E0A040 }
          table { width:100%; border-collapse: collapse } td { padding: 8px 6px; border-top: 1px solid var(--line); vertical-align: top } td.mono { font: 13px ui-monospace, monospace }
          form.inline { display:inline }
        </style></head>
        <body><div class="wrap">
        <a class="brand" href="/">z<span>Search</span><small>Local</small></a>
        {{body}}
        </div></body></html>
        """;

    /// <summary>
    /// All three arguments are encoded, and back becomes the href of the return button. For
    /// example, back "/" links to the start page.
    /// </summary>
    public static string Message(string title, string text, string back) =>
        $"<h2>{WebUtility.HtmlEncode(title)}</h2><p>{WebUtility.HtmlEncode(text)}</p>" +
        $"<p><a class=\"btn\" href=\"{WebUtility.HtmlEncode(back)}\">Zurück</a></p>";

    /// <summary>
    /// Who is asking: keep the origin scheme visible ("the extension" vs. "a website") but add
    /// an extension name when the addon announced one. Each page works in isolation (no
    /// shared state), so this is a function of its inputs.
    /// </summary>
    public static string Label(string origin, string name)
    {
        // Only these three URL prefixes count as a browser add-on, compared ordinally and so
        // case-sensitively. Any other origin gets an empty scheme and takes the branch below.
        var scheme = origin.StartsWith("moz-extension://", StringComparison.Ordinal) ? "Firefox"
            : origin.StartsWith("safari-web-extension://", StringComparison.Ordinal) ? "Safari"
            : origin.StartsWith("chrome-extension://", StringComparison.Ordinal) ? "Chrome/Edge"
            : "";
        if (scheme.Length > 0)
            return "Browser-AddOn (" + (string.IsNullOrWhiteSpace(name) || Clean(name).Length == 0 ? scheme : Clean(name)) + ")";
        return Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Authority : origin;
    }

    private static string Clean(string s)
    {
        // Keeps only letters, digits, spaces, hyphens and dots, so characters such as < or quotes
        // vanish from the name. Trimming happens before filtering, so a name like "abc !" still
        // ends in a space.
        var sb = new StringBuilder();
        foreach (var ch in s.Trim())
        {
            if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '.')
                sb.Append(ch);
        }
        // Cuts the filtered name to its first 40 characters.
        return sb.Length > 40 ? sb.ToString(0, 40) : sb.ToString();
    }

    /// <summary>
    /// The nonce goes back unchanged in a hidden field, together with the decision value (allow or
    /// deny) of whichever button was pressed. Both the friendly label and the raw origin are shown,
    /// so the user sees exactly which origin asks.
    /// </summary>
    public static string Connect(string origin, string label, string nonce) => $$"""
        <h2>Verbindung erlauben?</h2>
        <div class="card">
          <p><strong style="color:var(--text)">{{WebUtility.HtmlEncode(label)}}</strong> <span class="type">{{WebUtility.HtmlEncode(origin)}}</span></p>
          <p>möchte in Ihren lokalen Dateien suchen. Die Treffer (Dateinamen, Ordner und kurze Auszüge) erscheinen dann auf dieser
          Website bzw. im AddOn – <strong style="color:var(--text)">nur in Ihrem Browser</strong>. selviTor Local schickt sie nicht an den selviTor-Server.</p>
          <p>Sie können die Verbindung jederzeit auf der Startseite von selviTor Local wieder trennen.</p>
          <form method="post" action="/connect" class="row">
            <input type="hidden" name="nonce" value="{{WebUtility.HtmlEncode(nonce)}}">
            <button class="primary" name="decision" value="allow" type="submit">Erlauben</button>
            <button name="decision" value="deny" type="submit">Ablehnen</button>
          </form>
        </div>
        <p class="hint">Haben Sie das nicht selbst angestoßen? Dann „Ablehnen“.</p>
        """;

    /// <summary>
    /// Builds the start page in a fixed order: search box and results, status cards, connection
    /// list, then the settings form. A null q renders an empty search box. A null results skips the
    /// whole result section, and ai is only looked at when results is present.
    /// </summary>
    public static string Home(LocalStatus status, LocalSettings s, string? q, LocalSearchResponse? results,
        LocalAiResponse? ai, bool autostart, bool saved)
    {
        // Returns the attribute text placed right after value="1", so a true flag renders the
        // checkbox already ticked.
        static string Checked(bool v) => v ? " checked" : "";
        var b = new StringBuilder();
        b.Append(saved ? "<p class=\"ok\">Gespeichert.</p>" : "");

        // -- Search ------------------------------------------------------------------------
        b.Append($"""
            <form method="get" action="/" style="margin-top:22px"><input type="search" name="q" value="{WebUtility.HtmlEncode(q ?? "")}" placeholder="In lokalen Dateien suchen …" autofocus></form>
            """);
        if (results is not null)
        {
            // For example, Total 1234 and TookMs 12.6 give "1.234 Treffer · 13 ms". When Relaxed
            // is true, a note is added that not all words were found.
            b.Append($"<p class=\"hint\">{UiNumber(results.Total)} Treffer · {results.TookMs.ToString("0", German)} ms{(results.Relaxed ? " · nicht alle Wörter gefunden" : "")}</p>");
            b.Append("<div class=\"card\">");
            // An empty result list still draws the card, holding a "no matching files" line.
            if (results.Results.Count == 0) b.Append("<p>Keine passenden Dateien.</p>");
            foreach (var r in results.Results) AppendHit(b, r, reason: null);
            b.Append("</div>");
            if (ai is not null && ai.State == "done")
            {
                // AI hits appear only when the state is "done". Hits whose Id is already in the
                // normal list are dropped through this ordinal set, so each file is listed once.
                // If every AI hit is a duplicate, the card still appears with its header but no
                // hits. At most ten expansion keywords are listed.
                var shown = results.Results.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
                var extra = ai.Results.Where(h => !shown.Contains(h.Result.Id)).ToList();
                b.Append("<div class=\"card ai\">" +
                         $"<p><span class=\"badge\">KI</span> <strong style=\"color:var(--text)\">Mehr Treffer mit KI</strong>" +
                         (ai.Keywords.Count > 0 ? $" · auch gesucht nach {WebUtility.HtmlEncode(string.Join(", ", ai.Keywords.Take(10)))}" : "") + "</p>");
                foreach (var h in extra) AppendHit(b, h.Result, h.Reason);
                b.Append("</div>");
            }
            else if (ai is { State: "failed" or "busy" })
                b.Append($"<p class=\"warn\">KI: {WebUtility.HtmlEncode(ai.Message ?? "fehlgeschlagen")}</p>");
        }

        // -- Status ------------------------------------------------------------------------
        b.Append($$"""
            <h2>Status</h2>
            <div class="grid">
              <div class="card"><div class="num">{{UiNumber(status.Files)}}</div><div class="lbl">Dateien im Index</div></div>
              <div class="card"><div class="num {{(status.Indexing ? "warn" : "ok")}}">{{(status.Indexing ? "läuft" : "aktuell")}}</div><div class="lbl">Indexierung</div></div>
              <div class="card"><div class="num">{{status.AiMode switch { "own" => "eigene", "server" => "selviTor", _ => "aus" }}}</div><div class="lbl">KI-Hilfe</div></div>
            </div>
            """);
        // The status error line and the last-scan line follow the three cards. The AI card maps
        // "own" and "server" to labels and shows anything else as off.
        if (status.Error is not null) b.Append($"<p class=\"warn\">{WebUtility.HtmlEncode(status.Error)}</p>");
        // The scan time is shown in local time. The version appears only together with it, so
        // nothing is shown before the first scan.
        if (status.LastScanUtc is { } ls) b.Append($"<p class=\"hint\">Zuletzt abgeglichen: {ls.ToLocalTime().ToString("dd.MM.yyyy HH:mm", German)} · Version {WebUtility.HtmlEncode(status.Version)}</p>");

        // -- Connections -------------------------------------------------------------------
        b.Append("""
            <h2>Verbindungen</h2>
            <p>Websites und Browser-AddOns, die lokale Treffer anzeigen dürfen. Neue Verbindungen entstehen auf der selviTor-Website unter
            <em>Einstellungen → Lokale Suche</em> oder in den Optionen des Browser-AddOns – bestätigt wird immer hier.</p>
            <div class="card">
            """);
        if (s.Connections.Count == 0)
            b.Append("<p>Noch keine.</p>");
        else
        {
            b.Append("<table>");
            // Newest activity comes first: LastUsedUtc when set, otherwise CreatedUtc. A
            // never-used connection created today therefore ranks above one last used yesterday.
            // Each row's Trennen button posts that row's origin to /disconnect.
            foreach (var c in s.Connections.OrderByDescending(c => c.LastUsedUtc ?? c.CreatedUtc))
                b.Append($"""
                    <tr><td><strong>{WebUtility.HtmlEncode(c.Name)}</strong><br><span class="hint">seit {c.CreatedUtc.ToLocalTime():dd.MM.yyyy}{(c.LastUsedUtc is { } used ? " · zuletzt " + used.ToLocalTime().ToString("dd.MM.yyyy HH:mm", German) : "")}</span></td>
                    <td class="mono">{WebUtility.HtmlEncode(c.Origin)}</td>
                    <td><form class="inline" method="post" action="/disconnect"><input type="hidden" name="origin" value="{WebUtility.HtmlEncode(c.Origin)}"><button class="small" type="submit">Trennen</button></form></td></tr>
                    """);
            b.Append("</table>");
        }
        // Closes the connections card in both branches. The settings form that follows posts
        // everything to /settings in one request. List settings are newline-joined textareas, one
        // entry per line, and a ticked checkbox sends the value 1. The API key field is always
        // empty, so the stored key never reaches the page; its placeholder only says whether a key
        // is set.
        b.Append("</div>");

        // -- Settings ------------------------------------------------------------------------
        b.Append($$"""
            <h2>Einstellungen</h2>
            <form method="post" action="/settings" class="card">
              <label for="folders">Ordner (einer je Zeile, ~ = Benutzerordner)</label>
              <textarea id="folders" name="folders" spellcheck="false">{{WebUtility.HtmlEncode(string.Join('\n', s.Folders))}}</textarea>
              <p class="hint">Gefunden: {{WebUtility.HtmlEncode(status.Folders.Count == 0 ? "keiner" : string.Join(", ", status.Folders))}}</p>
              <label for="exclude">Überspringen (Ordner- oder Dateinamen, einer je Zeile)</label>
              <textarea id="exclude" name="exclude" spellcheck="false">{{WebUtility.HtmlEncode(string.Join('\n', s.Exclude))}}</textarea>
              <label class="check"><input type="checkbox" name="contents" value="1"{{Checked(s.IndexContents)}}> <span>Inhalte lesen (Text, Office, LibreOffice, PDF, HTML, Code …) – sonst nur Datei- und Ordnernamen</span></label>
              <label for="maxmb">Größere Dateien nur über den Namen finden (MB)</label>
              <input id="maxmb" type="number" name="maxmb" min="1" max="1024" value="{{s.MaxFileMegabytes}}">

              <h2 style="font-size:19px">KI-Hilfe</h2>
              <p class="hint">Findet die lokale Suche wenig, sucht die KI mit verwandten Begriffen weiter – wie die KI-Suche auf selviTor.</p>
              <label class="check"><input type="checkbox" name="serverai" value="1"{{Checked(s.ServerAi)}}> <span>Suchbegriffe von der KI des selviTor-Servers holen. Übertragen wird nur die Suchanfrage, nie ein Dateiname oder -inhalt.</span></label>
              <label for="server">selviTor-Server</label>
              <input id="server" type="url" name="server" value="{{WebUtility.HtmlEncode(s.ServerUrl)}}" spellcheck="false">
              <label class="check"><input type="checkbox" name="ownai" value="1"{{Checked(s.Ai.Enabled)}}> <span>Eigenen KI-Dienst nutzen (OpenAI-kompatibel, z. B. Ollama oder LM Studio auf diesem Rechner). Er erweitert die Anfrage und bewertet die Treffer mit Begründung; hat Vorrang vor der KI des Servers.</span></label>
              <label for="aiurl">Adresse des KI-Dienstes</label>
              <input id="aiurl" type="url" name="aiurl" value="{{WebUtility.HtmlEncode(s.Ai.BaseUrl)}}" spellcheck="false">
              <label for="aimodel">Modell</label>
              <input id="aimodel" type="text" name="aimodel" value="{{WebUtility.HtmlEncode(s.Ai.Model)}}" spellcheck="false">
              <label for="aikey">API-Schlüssel (leer lassen = unverändert, „-“ = löschen)</label>
              <input id="aikey" type="password" name="aikey" value="" autocomplete="off" placeholder="{{(s.Ai.ApiKey.Length > 0 ? "gesetzt" : "keiner")}}">
              <label class="check"><input type="checkbox" name="excerpts" value="1"{{Checked(s.Ai.SendExcerpts)}}> <span>Kurze Auszüge (400 Zeichen) auch an einen KI-Dienst schicken, der <strong>nicht</strong> auf diesem Rechner läuft. Bei 127.0.0.1/localhost ist das immer so.</span></label>

              <h2 style="font-size:19px">Websites</h2>
              <label for="origins">Diese Websites dürfen um eine Verbindung bitten (eine je Zeile)</label>
              <textarea id="origins" name="origins" spellcheck="false">{{WebUtility.HtmlEncode(string.Join('\n', s.AllowedOrigins))}}</textarea>
              <label class="check"><input type="checkbox" name="autostart" value="1"{{Checked(autostart)}}> <span>Beim Anmelden automatisch starten</span></label>
              <div class="row" style="margin-top:18px"><button class="primary" type="submit">Speichern</button></div>
            </form>
            <form method="post" action="/rescan"><button type="submit">Index neu aufbauen</button></form>
            <p class="hint" style="margin-top:22px">selviTor Local lauscht nur auf 127.0.0.1 (Port {{s.Port}}). Index und Einstellungen bleiben auf diesem Rechner.</p>
            """);
        return b.ToString();
    }

    /// <summary>
    /// Renders one result: title, type tag, location, an optional AI reason, the snippet, two
    /// action buttons and a date and size line.
    /// </summary>
    private static void AppendHit(StringBuilder sb, LocalResult r, string? reason)
    {
        sb.Append($"""
            <div class="hit"><h3><span>{WebUtility.HtmlEncode(r.Title)}</span><span class="type">{WebUtility.HtmlEncode(r.Type)}</span></h3>
            <cite>{WebUtility.HtmlEncode(r.Location)}</cite>
            """);
        // The reason is null for normal hits. AI hits pass their Reason, which is shown in green
        // above the snippet.
        if (reason is not null) sb.Append($"<p class=\"why\">{WebUtility.HtmlEncode(reason)}</p>");
        if (r.Snippet.Count > 0)
        {
            sb.Append("<p>");
            foreach (var part in r.Snippet)
                sb.Append(part.Hit ? "<mark>" + WebUtility.HtmlEncode(part.Text) + "</mark>" : WebUtility.HtmlEncode(part.Text));
            sb.Append("</p>");
        }
        // Both forms post the result Id to /open, and the second also sends reveal=1. The date is
        // omitted when ModifiedUtc is null, and the size with its separator is omitted when Size
        // is null.
        sb.Append($"""
            <div class="row" style="margin-top:6px">
              <form class="inline" method="post" action="/open"><input type="hidden" name="id" value="{WebUtility.HtmlEncode(r.Id)}"><button class="small" type="submit">Öffnen</button></form>
              <form class="inline" method="post" action="/open"><input type="hidden" name="id" value="{WebUtility.HtmlEncode(r.Id)}"><input type="hidden" name="reveal" value="1"><button class="small" type="submit">Im Ordner zeigen</button></form>
              <span class="hint">{(r.ModifiedUtc is { } m ? m.ToLocalTime().ToString("dd.MM.yyyy", German) : "")}{(r.Size is { } sz ? " · " + Size(sz) : "")}</span>
            </div></div>
            """);
    }

    /// <summary>
    /// "N0" adds group separators and no decimals.
    /// </summary>
    private static string UiNumber(long n) => n.ToString("N0", German);

    public static string Size(long bytes)
    {
        // Units are 1024-based. Values below 1024 print exact bytes, and values below 1 MiB print
        // whole KB, so 3000 bytes gives 2.93, which prints as "3 KB".
        if (bytes < 1024 * 1024) return bytes < 1024 ? bytes + " B" : (bytes / 1024.0).ToString("0", German) + " KB";
        // "0.#" keeps at most one decimal and drops a trailing zero: 5,500,000 bytes is 5.245 MiB
        // and prints "5,2 MB", while exactly 3 MiB prints "3 MB". The product 1024*1024*1024 still
        // fits in an int.
        if (bytes < 1024 * 1024 * 1024) return (bytes / 1024.0 / 1024).ToString("0.#", German) + " MB";
        // Everything from 1 GiB up prints in GB, for example 1.5 GiB as "1,5 GB".
        return (bytes / 1024.0 / 1024 / 1024).ToString("0.#", German) + " GB";
    }
}
