/*
 * Turns a file into searchable text, chosen by its extension. PDF goes to PdfText. Office and
 * OpenDocument files are read as zip packages through the XML parts that Packages selects. HTML
 * goes through HtmlExtractor, and every other file is read as raw text with encoding detection.
 * CanExtract answers true for the extensions in these sets plus .pdf and HTML, and TypeName gives
 * each hit its short label. Extract caps the result at maxChars and returns null for the I/O, zip,
 * XML and URI failures it catches.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Unicode;
using System.Xml;
using SelviTor.Core.Html;

namespace SelviTor.Local;

/// <summary>
/// Liest den durchsuchbaren Text einer Datei: Text und Quelltext, HTML, PDF, Office (docx/xlsx/pptx)
/// und LibreOffice (odt/ods/odp). Was sich nicht lesen lässt, ergibt null – ein Scan bricht nie ab.
/// </summary>
internal static class TextExtractor
{
    static readonly HashSet<string> PlainText = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".tsv", ".log", ".json", ".xml", ".yml", ".yaml", ".ini", ".cfg",
        ".conf", ".tex", ".rst", ".srt", ".vcf", ".ics", ".eml"
    };

    static readonly HashSet<string> Code = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".vb", ".fs", ".java", ".kt", ".js", ".mjs", ".ts", ".jsx", ".tsx", ".py", ".rb", ".php", ".go",
        ".rs", ".c", ".h", ".cpp", ".hpp", ".swift", ".sh", ".ps1", ".bat", ".sql", ".css", ".scss", ".lua",
        ".r", ".pl", ".toml", ".csproj", ".sln", ".gradle"
    };

    /// <summary>Die XML-Teile je Format, deren Text zählt.</summary>
    static readonly Dictionary<string, Func<string, bool>> Packages = new(StringComparer.OrdinalIgnoreCase)
    {
        [".docx"] = n => n == "word/document.xml",
        [".xlsx"] = n => n == "xl/sharedStrings.xml",
        [".pptx"] = n => n.StartsWith("ppt/slides/slide", StringComparison.Ordinal) && n.EndsWith(".xml", StringComparison.Ordinal),
        [".odt"] = n => n == "content.xml",
        [".ods"] = n => n == "content.xml",
        [".odp"] = n => n == "content.xml",
    };

    /// <summary>Elemente, nach denen ein Wortabstand steht (Absatz, Tabulator, Zeilenumbruch, Zelle).</summary>
    static readonly HashSet<string> Breaks = new(StringComparer.Ordinal)
    {
        "p", "h", "tab", "br", "s", "line-break", "si", "table-cell"
    };

    public static bool CanExtract(string path)
    {
        var ext = Path.GetExtension(path);
        return PlainText.Contains(ext) || Code.Contains(ext) || Packages.ContainsKey(ext) || IsHtml(ext)
            || ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    public static string? Extract(string path, int maxChars)
    {
        var ext = Path.GetExtension(path);
        try
        {
            string? text;
            // PDF returns straight away, so the length cap below does not apply to it; PdfText
            // gets maxChars itself.
            if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return PdfText.Extract(path, maxChars);
            if (Packages.TryGetValue(ext, out var part))
                text = ReadPackage(path, part, maxChars);
            else if (IsHtml(ext))
            {
                // Four times maxChars of raw HTML is read, so up to maxChars of text can remain
                // once the markup is removed. A path that new Uri rejects throws
                // UriFormatException, which the catch below turns into null.
                var page = HtmlExtractor.Extract(ReadText(path, maxChars * 4), new Uri(path), maxChars);
                // The title comes first, on its own line, so that its words are searchable too.
                text = page.Title + "\n" + page.Text;
            }
            else
                text = ReadText(path, maxChars);
            // For example, with maxChars 100 a 250-character text is cut to its first 100
            // characters.
            return text.Length <= maxChars ? text : text[..maxChars];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or XmlException or UriFormatException or NotSupportedException)
        {
            // Only the listed exception types become null; any other exception reaches the caller.
            return null;
        }
    }

    /// <summary>Kurze Bezeichnung der Dateiart neben jedem Treffer.</summary>
    public static string TypeName(string path)
    {
        // Lowercasing first lets the switch match ".PDF" as well as ".pdf"; an unlisted ".Tar"
        // gives "TAR", and no extension gives "Datei".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "PDF",
            ".docx" => "Word",
            ".xlsx" => "Excel",
            ".pptx" => "PowerPoint",
            ".odt" => "Writer",
            ".ods" => "Calc",
            ".odp" => "Impress",
            _ when IsHtml(ext) => "HTML",
            _ when Code.Contains(ext) => "Code",
            _ when PlainText.Contains(ext) => "Text",
            "" => "Datei",
            _ => ext[1..].ToUpperInvariant()
        };
    }

    static bool IsHtml(string ext) =>
        ext.Equals(".html", StringComparison.OrdinalIgnoreCase) || ext.Equals(".htm", StringComparison.OrdinalIgnoreCase);

    /// <summary>UTF-8/UTF-16 nach Byte-Order-Mark, gültiges UTF-8, sonst Windows-1252.</summary>
    static string ReadText(string path, int maxChars)
    {
        byte[] data;
        bool cut;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // UTF-8 needs at most three bytes per character, so maxChars * 3 bytes covers maxChars
            // characters; with maxChars 1000 a 10 MB file reads only 3000 bytes.
            data = new byte[(int)Math.Min(f.Length, (long)maxChars * 3)];
            // If the file shrinks while it is read, fewer bytes come back, and the resize drops
            // the unused tail.
            Array.Resize(ref data, f.ReadAtLeast(data, data.Length, throwOnEndOfStream: false));
            // cut is true when the file holds more bytes than were read.
            cut = data.Length < f.Length;
        }
        // Byte order marks are checked before UTF-8 validity, and each is skipped in the decoded
        // text.
        var bytes = data.AsSpan();
        if (bytes.StartsWith("\xEF\xBB\xBF"u8))
            return Encoding.UTF8.GetString(bytes[3..]);
        if (bytes.StartsWith([(byte)0xFF, (byte)0xFE]))
            return Encoding.Unicode.GetString(bytes[2..]);
        if (bytes.StartsWith([(byte)0xFE, (byte)0xFF]))
            return Encoding.BigEndianUnicode.GetString(bytes[2..]);
        // Ein beim Kürzen abgeschnittenes Zeichen macht gültiges UTF-8 nicht ungültig.
        return Utf8.IsValid(cut ? bytes[..Math.Max(0, bytes.Length - 3)] : bytes) ? Encoding.UTF8.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
    }

    static string ReadPackage(string path, Func<string, bool> part, int maxChars)
    {
        // A file that is not a zip archive throws InvalidDataException here, which Extract turns
        // into null.
        using var zip = ZipFile.OpenRead(path);
        var sb = new StringBuilder();
        // Matching entries are read in ordinal order of their names.
        foreach (var entry in zip.Entries.Where(e => part(e.FullName)).OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            // A part that declares a DTD throws XmlException, so the whole file yields null.
            using var reader = XmlReader.Create(entry.Open(), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            // Once maxChars is reached, reading stops, and the loops for later entries end at
            // once. A single long text node can overshoot the limit; Extract trims it afterwards.
            while (sb.Length < maxChars && reader.Read())
            {
                if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace)
                    sb.Append(reader.Value);
                else if ((reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement) && Breaks.Contains(reader.LocalName))
                    sb.Append(' ');
            }
        }
        return sb.ToString();
    }
}
