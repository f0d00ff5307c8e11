namespace SelviTor.Core.Local;

/// <summary>Einstellungen der lokalen Suche, gespeichert als settings.json.</summary>
public sealed class LocalSettings
{
    /// <summary>Durchsuchte Ordner, einer je Eintrag; ~ steht für den Benutzerordner.</summary>
    public List<string> Folders { get; set; } = [];
    /// <summary>Ordner- und Dateinamen, die der Scan überspringt.</summary>
    public List<string> Exclude { get; set; } = DefaultExclude();
    public bool IndexContents { get; set; } = true;
    /// <summary>Größere Dateien werden nur über den Namen gefunden.</summary>
    public int MaxFileMegabytes { get; set; } = 50;
    /// <summary>Suchbegriffe von der KI des Servers holen.</summary>
    public bool ServerAi { get; set; }
    public string ServerUrl { get; set; } = "";
    public LocalAiSettings Ai { get; set; } = new();
    /// <summary>Websites, die um eine Verbindung bitten dürfen.</summary>
    public List<string> AllowedOrigins { get; set; } = [];
    public List<LocalConnection> Connections { get; set; } = [];
    public int Port { get; set; } = 47117;

    public static List<string> DefaultExclude() =>
        ["node_modules", "bin", "obj", "packages", "__pycache__", "$RECYCLE.BIN", "System Volume Information"];
}

/// <summary>Eigener OpenAI-kompatibler KI-Dienst.</summary>
public sealed class LocalAiSettings
{
    public bool Enabled { get; set; }
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public string ApiKey { get; set; } = "";
    /// <summary>Auszüge auch an einen Dienst schicken, der nicht auf diesem Rechner läuft.</summary>
    public bool SendExcerpts { get; set; }
}

/// <summary>Eine erlaubte Website oder ein AddOn; vom Token wird nur der Hash gespeichert.</summary>
public sealed class LocalConnection
{
    public string Origin { get; set; } = "";
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
}
