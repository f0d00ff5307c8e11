/*
 * Keeps a searchable index of the files under the configured folders, saves it in the data
 * directory and answers searches against it. Start launches a single background worker. The worker
 * loads the saved index, runs a full scan, sets up file system watchers and then drains a channel
 * of changed paths, applying each one. It also rescans every 30 minutes or on request. Watchers,
 * Notify and RequestRescan only write to that channel, so their changes reach the index on the
 * worker thread, while Search may read the index at any time. Changes mark the index dirty, and it
 * is written through a temporary file after a delay, after each scan and on Dispose.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Channels;
using SelviTor.Core.Ai;
using SelviTor.Core.Api;
using SelviTor.Core.Index;
using SelviTor.Core.Local;
using SelviTor.Core.Text;

namespace SelviTor.Local;

/// <summary>
/// Durchsucht die eingestellten Ordner. Der Index ist die Index-Engine aus SelviTor.Core —
/// dieselbe Ergebnisform, dieselben Operatoren wie im Web-Backend.
///
/// Aktualisierung durch Baumscan und Überwachung der Ordner. Netzwerklaufwerke melden
/// nichts — dort holt der Rebuild die Änderungen ein.
/// </summary>
public sealed partial class LocalIndex : IDisposable
{
    /// <summary>Abstand zwischen zwei Voll-Rebuilds des Baums.</summary>
    static readonly TimeSpan RescanInterval = TimeSpan.FromMinutes(30);
    /// <summary>Verzögerung, nach der geänderte Indexdaten gesichert werden.</summary>
    static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(20);

    readonly string _dataDir;
    readonly Func<LocalSettings> _settings;
    readonly Action<string>? _log;
    /// <summary>
    /// Single-reader queue of changed paths, read only by the worker loop. An empty string is only
    /// a wake-up signal from RequestRescan and is skipped when drained.
    /// </summary>
    readonly Channel<string> _changes = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Cancelled by Dispose to end the worker loop and any scan it is running.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// Stops two Start calls from creating two workers, and stops two Save calls from writing the
    /// same temporary file at once.
    /// </summary>
    readonly Lock _gate = new();

    /// <summary>
    /// Replaced only by Load. All other code changes this instance in place.
    /// </summary>
    SearchIndex _index = new();
    Task? _worker;
    /// <summary>
    /// Written by one thread and read by others (status properties, the worker loop), hence
    /// volatile.
    /// </summary>
    volatile bool _indexing;
    volatile bool _rescanRequested;
    volatile bool _rebuildRequested;
    /// <summary>
    /// Set whenever index content changes and cleared only by a successful Save. The worker uses it
    /// to decide whether a delayed save is pending.
    /// </summary>
    bool _dirty;
    /// <summary>
    /// Starts at construction time, so the first delayed save cannot fall due earlier than
    /// SaveDelay after that.
    /// </summary>
    DateTime _lastSave = DateTime.UtcNow;

    public LocalIndex(string dataDir, Func<LocalSettings> settings, Action<string>? log = null)
    {
        _dataDir = dataDir;
        _settings = settings;
        _log = log;
    }

    public int Files => _index.Count;
    public bool Indexing => _indexing;
    public DateTime? LastScanUtc { get; private set; }
    public string? LastError { get; private set; }

    /// <summary>
    /// local.zsi holds the serialized index. local.state holds the settings fingerprint of the last
    /// completed full scan.
    /// </summary>
    string IndexPath => Path.Combine(_dataDir, "local.zsi");
    string StatePath => Path.Combine(_dataDir, "local.state");

    /// <summary>Startet Laden, Baumscan und Überwachung. Die Suche steht sofort bereit.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Together with the lock, this check means that repeated Start calls create exactly
            // one worker. It also means a stopped worker is never restarted here.
            if (_worker is not null)
                return;
            _indexing = true; // sofort, nicht erst im Hintergrund: der erste Blick aufs Dashboard
            // The worker gets the stop token so that Dispose can end it.
            _worker = Task.Run(() => RunAsync(_stop.Token));
        }
    }

    void Load()
    {
        // Created first so that a later Save has a directory to write into.
        Directory.CreateDirectory(_dataDir);
        try
        {
            if (File.Exists(IndexPath))
                _index = SearchIndex.Load(IndexPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException)
        {
            // Beschädigter Index: verwerfen und neu aufbauen statt sich zu weigern.
            _log?.Invoke($"Lokaler Index unlesbar – wird neu aufgebaut: {ex.Message}");
            _index = new SearchIndex();
        }
    }

    /// <summary>Einstellungen wurden geändert: neu einlesen lassen, auf Wunsch als vollständiger Neuaufbau.</summary>
    public void RequestRescan(bool rebuild = false)
    {
        // Only this method sets the rebuild flag, and only the worker clears it, so a later plain
        // request cannot drop a rebuild that is still pending.
        if (rebuild)
            _rebuildRequested = true;
        // The flags are set before the wake-up signal is queued, so the worker sees them when it
        // wakes.
        _rescanRequested = true;
        _changes.Writer.TryWrite(""); // weckt die Warteschleife
    }

    /// <summary>Eine einzelne Änderung — vom Dateisystem oder vom Cloud-Dienst.</summary>
    public void Notify(string path) => _changes.Writer.TryWrite(path);

    /// <summary>Synchroner Scan für Test und Kommandozeile.</summary>
    public int ScanNow(CancellationToken ct = default)
    {
        // Runs on the caller's thread without loading the saved index, writing the fingerprint or
        // starting watchers. It rereads only files whose write time changed, then saves.
        Directory.CreateDirectory(_dataDir);
        return Scan(false, ct);
    }

    public LocalSearchResponse Search(string q, int count = 10)
    {
        // Measures the whole call, including a possible second pass with corrected terms.
        var sw = Stopwatch.StartNew();
        var query = QueryParser.Parse(q);
        // An empty query returns at once, still reporting the indexing state and file count.
        if (query.IsEmpty)
            return LocalSearchResponse.Empty(query.Raw) with { Indexing = _indexing, Files = Files };
        // Clamped to 1..50: 0 becomes 1, 200 becomes 50.
        count = Math.Clamp(count, 1, 50);

        // The reference is read once, so both search passes and the completion lookups use the
        // same instance even if Load replaces it.
        var index = _index;
        var hits = index.Search(query, new SearchOptions { Count = count, AllowRelaxed = true });
        var relaxed = hits.Relaxed;
        var highlight = query.HighlightTerms();
        // The typo fallback runs only when nothing was found and AiSearchService.IsPlain accepts
        // the query.
        if (hits.Total == 0 && AiSearchService.IsPlain(query))
        {
            // Vertipper: die Begriffe über die Vervollständigung des Index ersetzen („desing" → design).
            var alternatives = new List<string>();
            // Terms shorter than three characters are skipped. Each remaining term asks the index
            // for four completions.
            foreach (var t in query.Terms.Where(t => t.Length >= 3))
                alternatives.AddRange(index.CompleteTerm(t, 4));
            if (alternatives.Count > 0)
            {
                // All completions of all terms become one deduplicated query. Its hits replace the
                // empty result, and the response is flagged relaxed even if this pass also finds
                // nothing.
                var corrected = QueryParser.Parse(string.Join(' ', alternatives.Distinct()));
                hits = index.Search(corrected, new SearchOptions { Count = count, AllowRelaxed = true });
                relaxed = true;
                // The corrected words are added to the highlight set so that snippets mark them
                // too.
                highlight.UnionWith(corrected.HighlightTerms());
            }
        }
        var results = hits.Hits.Select(h => ToResult(h.Doc, highlight)).ToList();

        // Total and hits come from whichever pass ran last.
        return new LocalSearchResponse(query.Raw, hits.Total, sw.Elapsed.TotalMilliseconds, relaxed, _indexing, Files, results);
    }

    /// <summary>
    /// Clamps the count to 1..100 and leaves relaxation to the caller, with no typo correction.
    /// </summary>
    public SearchHits SearchHits(ParsedQuery query, int count, bool relaxed) =>
        _index.Search(query, new SearchOptions { Count = Math.Clamp(count, 1, 100), AllowRelaxed = relaxed });

    // --- Ergebnis -----------------------------------------------------------

    public static LocalResult ToResult(DocMeta d, HashSet<string> highlight)
    {
        // Falls back to the raw id when it is not a file URI.
        var path = PathOf(d.Url) ?? d.Url;
        var name = Path.GetFileName(path);
        var folder = DisplayFolder(Path.GetDirectoryName(path) ?? "");
        var type = TextExtractor.TypeName(path);
        // A snippet is built only when text was stored. Files indexed without content get an empty
        // snippet.
        var snippet = d.Text.Length > 0
            ? SnippetBuilder.Build(d.Text, highlight, 220)
            : [];
        // Ticks is read as a UTC write time and Num as the byte size.
        DateTime? modified = new DateTime(d.Ticks, DateTimeKind.Utc);
        long? size = (long)d.Num;
        return new LocalResult(d.Url, "file", name, folder, type, snippet, modified, size, null);
    }

    /// <summary>Pfad einer Datei-Adresse, oder null wenn sie nicht im lokalen Index steht.</summary>
    public string? TryGetIndexedPath(string id)
    {
        // Only ids present in the index are turned into a path. Any other file URI gives null.
        return _index.TryGetTicks(id, out _) ? PathOf(id) : null;
    }

    /// <summary>
    /// Strings that are not absolute URIs, and URIs that are not file URIs, give null.
    /// </summary>
    public static string? PathOf(string id) =>
        Uri.TryCreate(id, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : null;
    /// <summary>
    /// The absolute file URI is the document id used by Scan, Apply and TryGetIndexedPath. The Uri
    /// constructor can throw UriFormatException, which callers catch.
    /// </summary>
    public static string IdOf(string fullPath) => new Uri(fullPath).AbsoluteUri;

    /// <summary>
    /// Replaces the profile prefix with ~ only at a path boundary. With a profile of /home/u,
    /// /home/u/Docs becomes ~/Docs, while /home/user stays as it is. The length check skips an
    /// empty profile path.
    /// </summary>
    public static string DisplayFolder(string folder)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 1 && folder.StartsWith(home, StringComparison.OrdinalIgnoreCase)
               && (folder.Length == home.Length || folder[home.Length] is '/' or '\\')
            ? "~" + folder[home.Length..]
            : folder;
    }

    // --- Ordner aus Einstellungen -------------------------------------------

    public static List<string> ResolveFolders(IEnumerable<string> folders)
    {
        // Turns raw setting entries into existing, absolute, non-nested root folders, keeping them
        // in input order apart from those replaced by a parent.
        var result = new List<string>();
        foreach (var f in folders)
        {
            if (string.IsNullOrWhiteSpace(f))
                continue;
            // Environment variables are expanded first. Then a leading ~ alone, or ~ followed by a
            // separator, is replaced by the profile folder.
            var p = Environment.ExpandEnvironmentVariables(f.Trim());
            if (p == "~" || p.StartsWith("~/", StringComparison.Ordinal) || p.StartsWith("~\\", StringComparison.Ordinal))
                p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p[1..];
            try
            {
                // Entries that cannot form a full path are skipped silently.
                p = Path.GetFullPath(p);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            p = Path.TrimEndingDirectorySeparator(p);
            // Missing folders are dropped, so scanning and watchers only see roots that exist.
            if (!Directory.Exists(p))
                continue;
            if (result.Any(r => IsUnder(p, r)))
                continue;                          // Unterordner eines schon genannten Ordners
            result.RemoveAll(r => IsUnder(r, p));  // ein übergeordneter Ordner schlägt ihn jetzt
            // Example: for the input C:\A\B, C:\A, C:\A the first entry is added, the second
            // removes it and takes its place, and the third is skipped because IsUnder counts
            // equal paths. The result is C:\A.
            result.Add(p);
        }
        return result;
    }

    /// <summary>
    /// Case-insensitive prefix test that must end at a separator. C:\Data\X is under C:\Data,
    /// C:\Database is not, and equal paths count as under.
    /// </summary>
    static bool IsUnder(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && path.Length > root.Length
            && path[root.Length] is '/' or '\\');

    /// <summary>Anfangsvorschlag, wenn keine Einstellungen vorliegen: Dokumente und Schreibtisch,
    /// notfalls über die bekannten Ordnernamen im Profil gesucht. Der Profilordner selbst wird nicht vorgeschlagen.
    /// </summary>
    public static List<string> DefaultFolders()
    {
        // Uses only folders that exist, as full paths without a trailing separator.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var list = new List<string>();
        void Add(string p)
        {
            if (string.IsNullOrEmpty(p) || !Directory.Exists(p))
                return;
            p = Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
            if (string.Equals(p, Path.TrimEndingDirectorySeparator(home), StringComparison.Ordinal))
                return; // Profilordner selbst: zu breit
            // Skips duplicates, for instance when Documents and Desktop resolve to the same
            // folder.
            if (!list.Contains(p))
                list.Add(p);
        }
        Add(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // The well-known folder names are tried only when the special folders gave nothing.
        if (list.Count == 0)
        {
            Add(Path.Combine(home, "Dokumente"));
            Add(Path.Combine(home, "Documents"));
            Add(Path.Combine(home, "Schreibtisch"));
            Add(Path.Combine(home, "Desktop"));
        }
        return list;
    }

    // --- Scan ---------------------------------------------------------------

    bool ContentSettingChanged(string state)
    {
        // Tail is the text after the last '|', which in the fingerprint is the
        // IndexContents,MaxFileMegabytes part.
        string Tail(string s) => s.Contains('|') ? s[(s.LastIndexOf('|') + 1)..] : "";
        var old = File.Exists(StatePath) ? SafeRead(StatePath) ?? "" : "";
        // No saved state (first run, or an unreadable file) counts as unchanged. Example: a tail
        // of True,20 before and False,20 now gives true, so every file is reread.
        return old.Length > 0 && Tail(old) != Tail(state);
    }

    /// <summary>
    /// Only the final part after the last '|' decides whether contents are reread. Folder and
    /// exclusion changes are handled by the path-based add and remove in Scan.
    /// </summary>
    static string Fingerprint(LocalSettings s) =>
        string.Join(';', s.Folders) + "|" + string.Join(';', s.Exclude) + "|" + s.IndexContents + "," + s.MaxFileMegabytes;

    /// <summary>Exclusions as scan and watcher match them: trimmed, blank entries dropped, case ignored.</summary>
    static HashSet<string> ExcludeSet(LocalSettings s) =>
        new(s.Exclude.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.Trim()), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Write errors are ignored. The next comparison then uses the older saved state.
    /// </summary>
    void WriteState(string state)
    {
        try { File.WriteAllText(StatePath, state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Gives null on read errors. ContentSettingChanged treats that as no saved state.
    /// </summary>
    static string? SafeRead(string path)
    {
        try { return File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Enumerates all roots, reindexes new or changed files in parallel (or all files when
    /// forceContent is set), then removes every entry not seen. It returns the number of files
    /// reindexed.
    /// </summary>
    int Scan(bool forceContent, CancellationToken ct)
    {
        var settings = _settings();
        var roots = ResolveFolders(settings.Folders);
        var exclude = ExcludeSet(settings);

        // Holds the ids of every enumerated file, unchanged ones included, so that the cleanup
        // below keeps them.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changed = 0;
        var sw = Stopwatch.StartNew();
        // Set here as well as in Start, so that ScanNow also reports indexing while it runs.
        _indexing = true;
        try
        {
            // Aufzählung erst, Lesen danach: Liste von Namen ist klein, Dateiinhalte sind es nicht.
            // Unzugreifbare Ordner und Verknüpfungen werden übergangen.
            var files = new List<FileInfo>();
            foreach (var root in roots)
                Enumerate(new DirectoryInfo(root), exclude, files, ct);

            var opt = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
                CancellationToken = ct,
            };
            Parallel.ForEach(files, opt, file =>
            {
                string id;
                try { id = IdOf(file.FullName); }
                catch (UriFormatException) { return; }
                // HashSet is not thread-safe, so the parallel workers lock it.
                lock (seen)
                    seen.Add(id);
                // Changed files are counted with Interlocked because this body runs on several
                // threads.
                if (IndexFile(file, settings, forceContent))
                    Interlocked.Increment(ref changed);
            });

            // Was noch im Index steht und in keinem Ordner mehr liegt: ausgelagert, umbenannt,
            // im Einstellungsbereich ausgeschlossen.
            var removed = 0;
            // Every indexed id not seen in this scan is removed. When no root exists, seen is
            // empty and all entries go. Files beyond the 300,000-file cap are also never seen.
            foreach (var url in _index.GetUrls())
                if (!seen.Contains(url) && _index.Remove(url))
                    removed++;

            if (changed > 0 || removed > 0)
                _dirty = true;
            // Compaction runs only after more than 1000 removals.
            if (removed > 1000)
                _index.Compact();

            LastScanUtc = DateTime.UtcNow;
            // The error is cleared whenever at least one root exists.
            LastError = roots.Count == 0 ? "Keiner der eingestellten Ordner ist vorhanden." : null;
            _log?.Invoke($"Lokale Suche: {files.Count} Dateien in {roots.Count} Ordnern, {changed} neu gelesen, {removed} entfernt ({sw.Elapsed.TotalSeconds:0.0} s).");
            // Saves after every scan, whether or not anything changed.
            Save();
        }
        finally
        {
            // Reset in finally, so that cancellation or an error does not leave the index reported
            // as busy.
            _indexing = false;
        }
        return changed;
    }

    /// <summary>
    /// Iterative depth-first walk using an explicit stack, reading one directory level at a time
    /// and stopping at 300,000 files.
    /// </summary>
    static void Enumerate(DirectoryInfo root, HashSet<string> exclude, List<FileInfo> files, CancellationToken ct)
    {
        // The enumerator skips hidden, system and temporary entries and reparse points, so linked
        // folders are not followed.
        var eo = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary | FileAttributes.ReparsePoint };
        var stack = new Stack<DirectoryInfo>();
        stack.Push(root);
        // The file cap is checked here and after each item, so a single large directory cannot run
        // past it.
        while (stack.Count > 0 && files.Count < 300_000)
        {
            // Cancellation is checked once per directory.
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();
            IEnumerable<FileSystemInfo> items;
            try
            {
                // Enumeration is lazy, so access errors can also arise while iterating, which the
                // second try handles.
                items = dir.EnumerateFileSystemInfos("*", eo);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                continue;
            }
            try
            {
                foreach (var item in items)
                {
                    // Names starting with '.' and exact excluded names (ignoring case) are skipped
                    // for both files and folders, so an excluded folder is never descended into.
                    if (item.Name.StartsWith('.') || exclude.Contains(item.Name))
                        continue;
                    if (item is DirectoryInfo sub)
                        stack.Push(sub);
                    else if (item is FileInfo f && !IsJunk(f.Name))
                        files.Add(f);
                    if (files.Count >= 300_000)
                        break;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
    }

    /// <summary>
    /// Lock files, temporary files, partial downloads and shell metadata files are left out, both
    /// in the scan and in Apply.
    /// </summary>
    static bool IsJunk(string name) =>
        name.StartsWith("~$", StringComparison.Ordinal)        // Office-Sperren
        || name.StartsWith(".~lock", StringComparison.Ordinal) // LibreOffice
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".swp", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
        || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true only when it wrote an entry. Access or URI errors while reading metadata give
    /// false.
    /// </summary>
    bool IndexFile(FileInfo file, LocalSettings settings, bool forceContent)
    {
        string id, title;
        long ticks, size, previous;
        try
        {
            id = IdOf(file.FullName);
            // The write time is what the unchanged check compares against the stored ticks.
            ticks = file.LastWriteTimeUtc.Ticks;
            size = file.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UriFormatException)
        {
            return false;
        }

        // Unverändert seit dem letzten Lesen: nichts zu tun, auch nicht lesen.
        if (!forceContent && _index.TryGetTicks(id, out previous) && previous == ticks)
            return false;

        // Text stays null when content indexing is off, the file is over the limit or no extractor
        // handles its type. The entry is then stored with empty text and can still be found by its
        // title.
        string? text = null;
        // A setting of 0 or less counts as 1 MB. 20 gives 20,971,520 bytes. The cast to long comes
        // before the multiplication so the product does not overflow an int.
        var limit = (long)Math.Max(1, settings.MaxFileMegabytes) * 1024 * 1024;
        if (settings.IndexContents && size <= limit && TextExtractor.CanExtract(file.FullName))
            text = TextExtractor.Extract(file.FullName, 200000);

        // Ordnername und Dateiname gehören zum Inhalt — wer den Projektordner meint, findet auch
        // die Datei darin, deren eigentlicher Text keines der Wörter hat.
        var folderWords = string.Join(' ', (Path.GetDirectoryName(file.FullName) ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).TakeLast(4));
        // Example: /home/u/Projects/Alpha/Plan/budget.xlsx gives the title "budget xlsx u Projects
        // Alpha Plan", because only the last four folder names are kept.
        title = Path.GetFileNameWithoutExtension(file.Name) + " " + file.Extension.TrimStart('.') + " " + folderWords;
        _index.AddOrUpdate(id, title, text ?? "", "lokal", null, ticks, size, null, 1500);
        // Can be set from several parallel scan threads. All of them only ever write true.
        _dirty = true;
        return true;
    }

    // --- Überwachung --------------------------------------------------------

    /// <summary>
    /// Der Hintergrund-Arbeiter: laden, abgleichen, Ordner überwachen, dann Änderungen einzeln
    /// anwenden, bis Dispose ihn anhält.
    /// </summary>
    async Task RunAsync(CancellationToken ct)
    {
        // Any exception other than stop cancellation ends the worker for good.
        try
        {
            Load();
            // The first full scan runs immediately after loading, so the saved index is brought up
            // to date before changes are applied.
            Rescan(false, ct);
            var nextScan = DateTime.UtcNow + RescanInterval;
            while (!ct.IsCancellationRequested)
            {
                // Schläft bis zur nächsten Meldung, höchstens bis zum fälligen Voll-Scan oder Speichern.
                var due = _dirty ? Min(nextScan, _lastSave + SaveDelay) : nextScan;
                using (var wake = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source ends the wait at the due time. A remaining time below zero
                    // becomes zero, so an overdue scan or save wakes the loop at once.
                    wake.CancelAfter(Max(due - DateTime.UtcNow, TimeSpan.Zero));
                    try { await _changes.Reader.WaitToReadAsync(wake.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                }
                // Drains every queued path before deciding on a rescan. Empty wake-up signals are
                // skipped.
                while (_changes.Reader.TryRead(out var path))
                {
                    if (path.Length > 0)
                        Apply(path, ct);
                }
                if (_rescanRequested || DateTime.UtcNow >= nextScan)
                {
                    // The flags are cleared before the scan, so a request that arrives during the
                    // scan triggers another one in a later round.
                    _rescanRequested = false;
                    var rebuild = _rebuildRequested;
                    _rebuildRequested = false;
                    Rescan(rebuild, ct);
                    nextScan = DateTime.UtcNow + RescanInterval;
                }
                // The delay groups a burst of changes into one save, written at least SaveDelay
                // after the previous one.
                if (_dirty && DateTime.UtcNow - _lastSave >= SaveDelay)
                    Save();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The worker ends here. Start will not create a new worker, because one already
            // exists.
            LastError = ex.Message;
            _log?.Invoke("Lokale Suche angehalten: " + ex);
        }

        static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
        static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
    }

    /// <summary>
    /// Voll-Scan; Inhalte werden neu gelesen, wenn verlangt oder wenn sich die Inhalts-Einstellungen
    /// geändert haben. Danach überwachen neue Watcher die aktuellen Ordner.
    /// </summary>
    void Rescan(bool rebuild, CancellationToken ct)
    {
        // The fingerprint is taken before the scan and written only after it returns. If the scan
        // throws, the old state remains and the next rescan compares against it again.
        var state = Fingerprint(_settings());
        Scan(rebuild || ContentSettingChanged(state), ct);
        WriteState(state);
        // Watchers are recreated after each full scan, so they follow the current folder list.
        Watch();
    }

    void Watch()
    {
        // Old watchers are disposed first, because the configured folders may have changed.
        foreach (var w in _watchers)
            w.Dispose();
        _watchers.Clear();
        foreach (var root in ResolveFolders(_settings().Folders))
        {
            try
            {
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                // Handlers run on the watcher's threads and only queue the path for the worker.
                w.Created += (_, e) => Notify(e.FullPath);
                w.Changed += (_, e) => Notify(e.FullPath);
                w.Deleted += (_, e) => Notify(e.FullPath);
                // A rename queues both paths: the old one is then removed and the new one indexed.
                w.Renamed += (_, e) => { Notify(e.OldFullPath); Notify(e.FullPath); };
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // The folder is still covered by the periodic full rescan.
                _log?.Invoke($"Ordner wird nicht überwacht ({root}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Applies one changed path: it reindexes a file, walks a folder, or removes the ids for a path
    /// that no longer exists. Paths outside the current roots are ignored.
    /// </summary>
    void Apply(string path, CancellationToken ct)
    {
        var settings = _settings();
        var roots = ResolveFolders(settings.Folders);
        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return;
        }
        // Ignores paths that are no longer under any root, for example after a folder was removed
        // from the settings.
        if (!roots.Any(r => IsUnder(full, r)))
            return;
        // Verbergen, Ausschließen: was nicht durchsucht wird, bleibt es auch, wenn es sich ändert.
        var exclude = ExcludeSet(settings);

        // Pfade unter Punkt-Ordnern oder ausgeschlossenen Namen bleiben draußen, wie beim Scan.
        var relative = full[roots.First(r => IsUnder(full, r)).Length..];
        // Example: with the root C:\A, the path C:\A\.git\x has ".git" as a segment and is
        // skipped.
        if (relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Any(p => p.StartsWith('.') || exclude.Contains(p)))
            return;

        if (File.Exists(full))
        {
            var info = new FileInfo(full);
            // Hidden, system and temporary files are skipped, as are junk names. An unchanged
            // write time makes IndexFile do nothing.
            if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) is 0 && !IsJunk(info.Name))
                IndexFile(info, settings, false);
            return;
        }

        // A new or renamed folder is walked with the same rules as the scan, and each file in it
        // is indexed.
        if (Directory.Exists(full))
        {
            var files = new List<FileInfo>();
            Enumerate(new DirectoryInfo(full), exclude, files, ct);
            foreach (var f in files)
                IndexFile(f, settings, false);
            return;
        }

        // Datei oder ganzer Ordner weg.
        string id;
        try { id = IdOf(full); }
        catch (UriFormatException) { return; }
        if (_index.Remove(id))
            _dirty = true;
        var prefix = id.TrimEnd('/') + "/";
        // This checks every indexed id once per removed path.
        foreach (var url in _index.GetUrls())
            if (url.StartsWith(prefix, StringComparison.Ordinal) && _index.Remove(url))
                _dirty = true;
    }

    public void Save()
    {
        // The lock keeps two saves from writing the same .tmp file at once.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                var tmp = IndexPath + ".tmp";
                // The index is written to a temporary file and then moved over the old one, so an
                // interrupted write leaves the previous file intact.
                _index.Save(tmp);
                File.Move(tmp, IndexPath, overwrite: true);
                // Cleared only on success. After a failure the index stays dirty and the worker
                // tries again.
                _dirty = false;
                _lastSave = DateTime.UtcNow;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.Invoke("Lokaler Index nicht gespeichert: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        // Cancels first, so the worker loop and any running scan stop. The wait is then limited to
        // five seconds.
        _stop.Cancel();
        try { _worker?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        foreach (var w in _watchers)
            w.Dispose();
        // Writes any changes still pending after the worker has stopped.
        if (_dirty)
            Save();
        _stop.Dispose();
    }
}
