/*
 * Wires a settings store, a file opener and an HTTP client into a LocalIndex and a LocalAiSearch.
 * Both read settings through a delegate, so they see the store's current value on every call.
 * Callers construct the service, call Start to begin indexing, then search, read status, save
 * settings or request rebuilds. Dispose releases the index, the AI search and, if it was created
 * here, the HTTP client.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using SelviTor.Core.Local;

namespace SelviTor.Local;

public sealed class LocalSearchService : IDisposable
{
    private readonly LocalSettingsStore _store;
    private readonly IFileOpener _opener;
    /// <summary>
    /// When set, CanChooseFolders is false, and saving pins Folders to Inbox whenever Inbox is set.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _pickFiles;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public LocalIndex Index { get; }
    public LocalAiSearch Ai { get; }

    public LocalSearchService(
        string dataDir,
        LocalSettingsStore store,
        IFileOpener opener,
        HttpClient? http = null,
        Func<CancellationToken, Task<IReadOnlyList<string>>>? pickFiles = null,
        string? inbox = null,
        Action<string>? log = null)
    {
        _store = store;
        _opener = opener;
        _pickFiles = pickFiles;
        Inbox = inbox;
        // Only a client created here is disposed later; a client passed in stays the caller's to
        // dispose.
        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        // The lambda reads _store.Current each time, so saved settings reach the index without
        // recreating it.
        Index = new LocalIndex(dataDir, () => _store.Current, log);
        Ai = new LocalAiSearch(Index, () => _store.Current, _http);
    }

    public string? Inbox { get; }

    public void Start() => Index.Start();

    // ---- search -------------------------------------------------------

    public Task<LocalAiResponse> AiSearchAsync(string query, CancellationToken ct = default) =>
        Ai.SearchAsync(query, ct);

    public LocalStatus GetStatus()
    {
        var s = _store.Current;
        return new LocalStatus(true, Index.Files, Index.Indexing, Index.LastScanUtc,
            LocalIndex.ResolveFolders(s.Folders).Select(LocalIndex.DisplayFolder).ToList(),
            Ai.Mode, Version, Index.LastError, false);
    }

    /// <summary>
    /// Gives three version parts, such as "1.4.2", or "0" when the assembly carries no version.
    /// </summary>
    public static string Version =>
        typeof(LocalSearchService).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>
    /// A clone, so a caller editing the returned object does not change the stored settings before
    /// saving.
    /// </summary>
    public LocalSettings GetSettings() => LocalSettingsStore.Clone(_store.Current);

    public Task SaveSettingsAsync(LocalSettings settings, CancellationToken ct = default)
    {
        // Captured before Save so the comparison below still sees the previous values.
        var old = _store.Current;
        // Connections are managed by their own endpoints; keep whatever is stored.
        settings.Connections = old.Connections;
        // Remote sessions cannot open a folder dialog, so the one folder in the UI form (which
        // they cannot edit) must not replace the configured list.
        if (Inbox is not null && !CanChooseFolders) settings.Folders = [Inbox];
        _store.Save(settings);
        // Only fields that change which files are indexed, or how, trigger a rescan; Connections
        // always equals the old value here.
        if (!old.Folders.SequenceEqual(settings.Folders)
            || !old.Exclude.SequenceEqual(settings.Exclude)
            || old.IndexContents != settings.IndexContents
            || old.MaxFileMegabytes != settings.MaxFileMegabytes)
        {
            Index.RequestRescan();
        }
        return Task.CompletedTask;
    }

    /// <summary>Only a file the index holds is handed to the opener; any other id gives false.</summary>
    public Task<bool> OpenAsync(string id, bool reveal) =>
        Index.TryGetIndexedPath(id) is { } path ? _opener.OpenAsync(path, reveal) : Task.FromResult(false);

    // ---- folder picking ------------------------------------------------

    public bool CanChooseFolders => _pickFiles is null;

    // ---- lifecycle ------------------------------------------------------

    public Task RebuildAsync(CancellationToken ct = default)
    {
        Index.RequestRescan(rebuild: true);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Index.Dispose();
        Ai.Dispose();
        // A shared client passed to the constructor is left open.
        if (_ownsHttp) _http.Dispose();
    }
}
