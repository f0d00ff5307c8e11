namespace SelviTor.Local;

/// <summary>Übergibt eine Datei an die Oberfläche des Rechners.</summary>
public interface IFileOpener
{
    /// <summary>Öffnet die Datei, oder zeigt sie markiert in ihrem Ordner (<paramref name="reveal"/>).</summary>
    Task<bool> OpenAsync(string path, bool reveal);
}
