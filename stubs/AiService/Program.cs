// Stand-in (stubs/, not part of the product) for the two AI services the agent talks to: an
// OpenAI-compatible chat completions service (POST /v1/chat/completions, as OpenAiSearchAssistant
// calls it) and the product's server (GET /api/ai/expand). It accepts any model name and computes
// every answer from the request and the related-word list words.tsv beside it.
// Start: dotnet run --project stubs/AiService -- --urls http://127.0.0.1:PORT
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var pairs = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "words.tsv"))
    .Select(l => l.Split('\t')).Where(p => p.Length == 2).ToList();

var app = WebApplication.CreateBuilder(args).Build();

app.MapGet("/api/ai/expand", (string q) =>
    Results.Json(new { query = q, state = "done", message = (string?)null, keywords = Words(q).SelectMany(Related).Distinct().ToList() }));

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var messages = body!["messages"]!.AsArray();
    var system = (string)messages[0]!["content"]!;
    var user = (string)messages[1]!["content"]!;
    var query = user.Split('\n')[0].Replace("Suchanfrage: ", "");
    // The system prompt says which JSON it wants: keywords for an expansion, results for a ranking.
    object answer = system.Contains("\"keywords\"")
        ? new { keywords = Words(query).SelectMany(Related).Distinct().ToList() }
        : new { results = Rank(query, user) };
    var content = JsonSerializer.Serialize(answer);
    return Results.Json(new
    {
        id = "stub-" + Guid.NewGuid().ToString("N"),
        model = (string?)body["model"],
        choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = "stop" } }
    });
});

app.Run();

static List<string> Words(string text) =>
    Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();

// The other side of every pair that holds the word.
IEnumerable<string> Related(string word) =>
    pairs.Where(p => p.Any(w => w.Equals(word, StringComparison.OrdinalIgnoreCase)))
        .Select(p => p[0].Equals(word, StringComparison.OrdinalIgnoreCase) ? p[1] : p[0]);

// Each candidate's relevance is the share of query words found in its title and excerpt, directly
// or through a related word; candidates under 0.3 are left out, as the prompt asks.
List<object> Rank(string query, string user)
{
    var queryWords = Words(query).Distinct().ToList();
    var ranked = new List<object>();
    foreach (Match c in Regex.Matches(user, @"^\[(\d+)\] (.*)\n(?:Ordner: .*\n)?Auszug: (.*)$", RegexOptions.Multiline))
    {
        var text = " " + string.Join(' ', Words(c.Groups[2].Value + " " + c.Groups[3].Value)) + " ";
        var found = queryWords
            .Select(w => new[] { w }.Concat(Related(w)).FirstOrDefault(r => text.Contains(" " + string.Join(' ', Words(r)) + " ")))
            .OfType<string>().ToList();
        var relevance = Math.Round((double)found.Count / Math.Max(1, queryWords.Count), 2);
        if (relevance >= 0.3)
            ranked.Add(new { id = int.Parse(c.Groups[1].Value), relevance, reason = "Enthält " + string.Join(", ", found.Select(f => "„" + f + "“")) });
    }
    return ranked;
}
