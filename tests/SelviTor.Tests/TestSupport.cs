/*
 * Shared helpers for the tests: a scripted HTTP handler that keeps request bodies, a temporary
 * folder that deletes itself, and a polling wait. Parallel test runs are turned off for the whole
 * assembly, since the agent tests set process-wide environment variables.
 */
using System.Net;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviTor.Tests;

/// <summary>Answers every request through the given function and keeps the request bodies.</summary>
sealed class FakeHandler(Func<HttpRequestMessage, string, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    public List<string> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before answering so the function can branch on it; a request without
        // content is recorded as an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (Bodies) Bodies.Add(body);
        var (status, text) = answer(request, body);
        return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
    }
}

/// <summary>A temporary folder that is removed again.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("selvitor-").FullName;

    public string File(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        // An IOException while deleting is ignored.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

static class Wait
{
    public static async Task Until(Func<bool> condition, int seconds = 20)
    {
        // Polls every 100 ms for up to seconds×10 tries (20 s by default), then checks once more
        // so a late success still passes.
        for (var i = 0; i < seconds * 10 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition(), "condition not reached in time");
    }
}
