/*
 * Holds the current settings in memory behind a lock and mirrors them to a JSON file using the
 * source-generated serializer context. The constructor loads the file, replacing null sections and
 * resetting out-of-range ports. If the file is missing or unreadable, it builds settings from the
 * defaults delegate or a new instance and saves them at once.
 */
using System.Security.Cryptography;
using System.Text.Json;
using SelviTor.Core.Local;

namespace SelviTor.Local;

/// <summary>
/// Hält die lokalen Einstellungen als JSON-Datei. Eine unlesbare Datei wird als .bak gesichert
/// und durch die Vorgaben ersetzt.
/// </summary>
public sealed class LocalSettingsStore
{
    public string FilePath { get; }
    /// <summary>
    /// Guards _current together with the file write, so readers see either the old or the new
    /// settings.
    /// </summary>
    readonly Lock _lock = new();

    /// <summary>Aktueller Stand der Einstellungen.</summary>
    public LocalSettings Current { get { lock (_lock) { return _current; } } }

    public LocalSettingsStore(string filePath, Func<LocalSettings>? defaults = null)
    {
        FilePath = filePath;
        // Load returns null for a missing file and for a broken one. A broken file is first copied
        // to .bak before the defaults overwrite it.
        _current = Load() ?? Create(defaults);
    }

    LocalSettings Create(Func<LocalSettings>? defaults)
    {
        var settings = defaults?.Invoke() ?? new LocalSettings();
        Save(settings);
        return settings;
    }

    LocalSettings? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var s = JsonSerializer.Deserialize(File.ReadAllText(FilePath), LocalSettingsJsonContext.Default.LocalSettings);
            if (s is null)
                return null;
            // Null lists and sections read from the file are replaced, so callers need no null
            // checks.
            s.Folders ??= [];
            s.Exclude ??= LocalSettings.DefaultExclude();
            s.Ai ??= new LocalAiSettings();
            s.AllowedOrigins ??= [];
            s.Connections ??= [];
            // Ungültiger Port: zurück auf die Vorgabe.
            if (s.Port is < 1024 or > 65535)
                s.Port = 47117;
            return s;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Overwrites any earlier .bak. Copy errors are ignored.
            try { File.Copy(FilePath, FilePath + ".bak", true); } catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    LocalSettings _current;

    /// <summary>Setzt den neuen Stand und schreibt ihn auf die Platte.</summary>
    public void Save(LocalSettings settings)
    {
        lock (_lock)
        {
            _current = settings;
            try
            {
                // Writes to a .tmp file and moves it into place, so an interrupted write leaves
                // the previous file intact.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(settings, LocalSettingsJsonContext.Default.LocalSettings));
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Deep copy through a JSON round trip. Only members the serializer context handles are carried
    /// over.
    /// </summary>
    public static LocalSettings Clone(LocalSettings s) =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(s, LocalSettingsJsonContext.Default.LocalSettings), LocalSettingsJsonContext.Default.LocalSettings)!;
}
