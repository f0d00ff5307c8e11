using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace SelviTor.Local;

/// <summary>
/// Reads searchable text out of a PDF without a PDF library.
///
/// <para>Deliberately partial: it decodes only what plain text extraction needs (Flate-compressed content
/// streams and literal show-text operators) and treats hex strings as byte text, so CID-font PDFs that
/// map glyphs to non-Unicode codes are not decoded. Scanned pages carry no text layer at all, which is
/// the case auto mode escalates to OCR. Encrypted PDFs are not read.</para>
/// </summary>
internal static class PdfText
{
    /// <summary>
    /// On .NET, code page 1252 exists only after CodePagesEncodingProvider has been registered.
    /// This initializer depends on that having happened first.
    /// </summary>
    private static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

    /// <summary>
    /// Returns null for non-PDF data, for any file containing "/Encrypt", or when the result fails
    /// LooksLikeText. Only the first 40 MiB are read, and later streams are never seen.
    /// </summary>
    public static string? Extract(string path, int maxChars)
    {
        byte[] data;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            data = new byte[(int)Math.Min(f.Length, 40 * 1024 * 1024)];
            // The file may shrink between reading Length and reading the data, so the buffer is
            // trimmed to what arrived.
            var got = f.ReadAtLeast(data, data.Length, throwOnEndOfStream: false);
            if (got < data.Length) Array.Resize(ref data, got);
        }
        if (!data.AsSpan().StartsWith("%PDF"u8)) return null;
        if (data.AsSpan().IndexOf("/Encrypt"u8) >= 0) return null;

        var sb = new StringBuilder();
        int from = 0;
        // Whole strings are appended, so the builder can pass maxChars. The slice at the end trims
        // it.
        while (sb.Length < maxChars)
        {
            // "endstream" never contains the needle "stream", so searching for "stream" cannot match
            // a closing keyword and no stream is read twice.
            int kw = IndexOf(data, "stream"u8, from);
            if (kw < 0) break;
            int start = kw + "stream".Length;
            // The bytes ending in "end" are always the close of a previous stream, wherever the opener
            // came from: a nested "stream" advances past its own opener, not past the closing "end".
            if (kw >= 3 && data.AsSpan(kw - 3, 3).SequenceEqual("end"u8))
            {
                from = start;
                continue;
            }
            // The keyword must be followed by CRLF, LF or a lone CR. Anything else is the word
            // "stream" appearing elsewhere.
            if (start < data.Length && data[start] == '\r')
            {
                start++;
                if (start < data.Length && data[start] == '\n') start++;
            }
            else if (start < data.Length && data[start] == '\n')
            {
                start++;
            }
            else
            {
                from = start;   // Not a stream after all; keep looking past this match.
                continue;
            }
            // The end is found by searching for the closing keyword, not from /Length.
            int end = IndexOf(data, "endstream"u8, start);
            if (end < 0) break;
            // This is advanced before filtering, so a skipped stream is not scanned again.
            from = end + "endstream".Length;

            var dict = Dictionary(data, kw);
            // Images and fonts are not text, and content streams do not carry cross-reference or
            // metadata keys, so those are the streams that show-text can only come from a page.
            // Compact font programs (FontFile3) name their subtype instead of a /Length1.
            if (dict.IndexOf("/Image"u8) >= 0 || dict.IndexOf("/Length1"u8) >= 0
             || dict.IndexOf("/Type1C"u8) >= 0 || dict.IndexOf("/CIDFontType0C"u8) >= 0 || dict.IndexOf("/OpenType"u8) >= 0
             || dict.IndexOf("/FontFile"u8) >= 0 || dict.IndexOf("/XRef"u8) >= 0
             || dict.IndexOf("/Metadata"u8) >= 0) continue;
            // /Fl is the abbreviation the specification's table of abbreviations allows inside inline
            // images; a literal search for "/Filter" does not match it.
            bool flate = dict.IndexOf("/FlateDecode"u8) >= 0 || dict.IndexOf("/Fl "u8) >= 0;
            bool unfiltered = !flate && dict.IndexOf("/Filter"u8) < 0;
            if (!flate && !unfiltered) continue;            // LZW, DCT, CCITT: not useful for text.

            var content = data.AsSpan(start, end - start);
            var inflated = flate ? Inflate(content) : content.ToArray();
            // Finding "BT" is a cheap pre-check for a text object. The operator scan decides what
            // is actually shown.
            if (inflated is null || inflated.AsSpan().IndexOf("BT"u8) < 0) continue;

            ReadTextOperators(inflated, sb, maxChars);
            sb.Append('\n');
        }
        var text = Normalize(sb.ToString());
        if (!LooksLikeText(text)) return null;
        return text.Length <= maxChars ? text : text[..maxChars];
    }

    private static int IndexOf(byte[] data, ReadOnlySpan<byte> needle, int from)
    {
        if (from >= data.Length) return -1;
        var i = data.AsSpan(from).IndexOf(needle);
        return i < 0 ? -1 : from + i;
    }

    /// <summary>The stream dictionary is the unambiguous "&lt;&lt; … &gt;&gt;" text right before "stream".</summary>
    private static ReadOnlySpan<byte> Dictionary(byte[] data, int streamKeyword)
    {
        // The lookback is capped at 4096 bytes. Cutting at the last " obj" keeps keys of an
        // earlier object out. With no " obj" in range, the whole window is used.
        var from = Math.Max(0, streamKeyword - 4096);
        var span = data.AsSpan(from, streamKeyword - from);
        var obj = span.LastIndexOf(" obj"u8);
        return obj >= 0 ? span[obj..] : span;
    }

    private static byte[]? Inflate(ReadOnlySpan<byte> raw)
    {
        try
        {
            using var src = new MemoryStream(raw.ToArray());
            // ZLibStream expects the zlib header. Data without it raises InvalidDataException, and
            // the stream is skipped.
            using var zlib = new ZLibStream(src, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buf = new byte[81920];
            int n;
            while ((n = zlib.Read(buf, 0, buf.Length)) > 0)
            {
                output.Write(buf, 0, n);
                // The size check runs after the write, so output can pass 8 MiB by up to one
                // 81,920-byte buffer. The truncated data is still returned.
                if (output.Length > 8 * 1024 * 1024) break;   // Runaway streams must not exhaust memory.
            }
            return output.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Collects string operands and emits them at text-showing operators.</summary>
    internal static void ReadTextOperators(byte[] c, StringBuilder sb, int maxChars)
    {
        // Operands: strings (with "" / ' concatenating onto the previous one) and TJ array elements.
        var operands = new List<byte[]>();
        bool inArray = false;
        var arrayParts = new List<byte[]>();

        int i = 0;
        while (i < c.Length && sb.Length < maxChars)
        {
            byte b = c[i];
            if (b == '(')
            {
                var s = ReadLiteral(c, ref i);
                (inArray ? arrayParts : operands).Add(s);
            }
            else if (b == '<' && i + 1 < c.Length && c[i + 1] != '<')
            {
                // "<<" opens a dictionary, not a hex string, which is why a following '<' is
                // excluded.
                var s = ReadHex(c, ref i);
                (inArray ? arrayParts : operands).Add(s);
            }
            else if (b == '[')
            {
                inArray = true;
                // Each array starts empty. After ']' the parts stay until TJ consumes them.
                arrayParts.Clear();
                i++;
            }
            else if (b == ']')
            {
                inArray = false;
                i++;
            }
            else if (inArray && (b == '-' || (b >= '0' && b <= '9')))
            {
                // Kerning in TJ arrays: a large negative number means the glyphs were far apart, i.e.
                // the original had word spacing. Good enough to keep words from running together.
                int j = i;
                while (j < c.Length && (c[j] == '-' || c[j] == '.' || (c[j] >= '0' && c[j] <= '9'))) j++;
                var num = Encoding.ASCII.GetString(c, i, j - i);
                // Only gaps wider than 180 become spaces: -250 adds one, -120 does not.
                if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out var k) && k < -180)
                    arrayParts.Add(" "u8.ToArray());
                i = j;
            }
            else if (char.IsAsciiLetter((char)b) || b == '\'' || b == '"' || b == '*')
            {
                int j = i;
                while (j < c.Length && (char.IsAsciiLetter((char)c[j]) || c[j] == '*' || c[j] == '\'' || c[j] == '"')) j++;
                var op = c.AsSpan(i, j - i);
                if (op.SequenceEqual("TJ"u8))
                {
                    foreach (var part in arrayParts) AppendString(sb, part);
                    arrayParts.Clear();
                    operands.Clear();
                }
                else if (op.SequenceEqual("Tj"u8) || op.SequenceEqual("'"u8) || op.SequenceEqual("\""u8))
                {
                    if (op[0] != 'T' && sb.Length > 0) sb.Append('\n');   // ' and " begin a new line first.
                    // Only the last string is shown. The numbers taken by " are not collected, so
                    // its string is last.
                    if (operands.Count > 0) AppendString(sb, operands[^1]);
                    operands.Clear();
                }
                else if (op.SequenceEqual("Td"u8) || op.SequenceEqual("TD"u8) || op.SequenceEqual("Tm"u8))
                {
                    // Moves add at most one separator, so consecutive moves do not stack spaces.
                    if (sb.Length > 0 && sb[^1] != ' ' && sb[^1] != '\n') sb.Append(' ');
                    operands.Clear();
                }
                else if (op.SequenceEqual("T*"u8) || op.SequenceEqual("ET"u8))
                {
                    if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
                    operands.Clear();
                }
                else
                {
                    // Any other operator discards pending operands, so a string belonging to it is
                    // never shown by a later operator.
                    operands.Clear();
                }
                i = j;
            }
            else
            {
                i++;
            }
        }
    }

    private static byte[] ReadLiteral(byte[] c, ref int i)
    {
        var sb = new List<byte>();
        int depth = 0;
        i++;
        while (i < c.Length)
        {
            byte b = c[i++];
            if (b == '\\' && i < c.Length)
            {
                byte e = c[i++];
                switch ((char)e)
                {
                    case 'n': sb.Add((byte)'\n'); break;
                    case 'r': sb.Add((byte)'\r'); break;
                    case 't': sb.Add((byte)'\t'); break;
                    case 'b': case 'f': break;
                    case '\r': if (i < c.Length && c[i] == '\n') i++; break; // Line continuation.
                    case '\n': break;
                    default:
                        if (e >= '0' && e <= '7')
                        {
                            int v = e - '0';
                            // Up to three octal digits are read, for example \101 = 65 = 'A'. The
                            // byte cast keeps only the low 8 bits of larger values.
                            for (int k = 1; k < 3 && i < c.Length && c[i] >= '0' && c[i] <= '7'; k++)
                                v = v * 8 + (c[i++] - '0');
                            sb.Add((byte)v);
                        }
                        else sb.Add(e);
                        break;
                }
                continue;
            }
            // Balanced unescaped parentheses belong to the string: (a(b)c) yields a(b)c. Only a
            // ')' at depth 0 ends it.
            if (b == '(') depth++;
            else if (b == ')')
            {
                if (depth == 0) break;
                depth--;
            }
            sb.Add(b);
        }
        return sb.ToArray();
    }

    private static byte[] ReadHex(byte[] c, ref int i)
    {
        var sb = new List<byte>();
        i++;
        int high = -1;
        while (i < c.Length && c[i] != '>')
        {
            int h = HexValue(c[i++]);
            // Whitespace and other non-hex bytes inside the brackets are skipped.
            if (h < 0) continue;
            if (high < 0) high = h;
            else { sb.Add((byte)(high * 16 + h)); high = -1; }
        }
        if (high >= 0) sb.Add((byte)(high * 16));   // An odd digit is padded with 0 (specification).
        i++;
        return sb.ToArray();
    }

    private static int HexValue(byte b) => (char)b switch
    {
        >= '0' and <= '9' => b - '0',
        >= 'A' and <= 'F' => b - 'A' + 10,
        >= 'a' and <= 'f' => b - 'a' + 10,
        _ => -1,
    };

    private static void AppendString(StringBuilder sb, byte[] s)
    {
        // A two-byte byte-order mark means UTF-16BE (Identity-H CID fonts with ToUnicode CMaps);
        // everything else is PDFDocEncoding, whose printable range matches Windows-1252.
        if (s.Length >= 2 && s[0] == 0xFE && s[1] == 0xFF)
            sb.Append(Encoding.BigEndianUnicode.GetString(s, 2, s.Length - 2));
        else
            sb.Append(Cp1252.GetString(s));
    }

    private static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var raw in text)
        {
            // Control characters other than '\n', including '\r' and tabs, become spaces.
            var ch = char.IsControl(raw) && raw != '\n' ? ' ' : raw;
            // Runs of spaces collapse, and a space right after a newline is dropped. A space right
            // before a newline is replaced by it, so "a  \n b" becomes "a\nb".
            if (ch is ' ' && sb.Length > 0 && (sb[^1] == ' ' || sb[^1] == '\n')) continue;
            if (ch is '\n' && sb.Length > 0 && sb[^1] == ' ') { sb[^1] = '\n'; continue; }
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Separates real text from the undecodable filler CID-font PDFs produce when glyphs map to
    /// ids that are not Unicode (logos, symbol fonts). Those pass the operator scan but no letters
    /// or reasonable punctuation come out.
    /// </summary>
    internal static bool LooksLikeText(string text)
    {
        if (text.Length < 20) return false;
        int letters = 0, stray = 0, vowels = 0;
        foreach (var ch in text)
        {
            if (char.IsLetter(ch))
            {
                letters++;
                if ("aeiouäöüyAEIOUÄÖÜY".Contains(ch)) vowels++;
            }
            else if (!char.IsWhiteSpace(ch) && !char.IsDigit(ch) && !char.IsPunctuation(ch)
                     && !(char.IsSymbol(ch) && ch is '$' or '%' or '+' or '=' or '<' or '>' or '|' or '°' or '€'))
            {
                stray++;
            }
        }
        // All three ratios must hold. For 100 characters that means at least 40 letters and at
        // most 5 stray. With 50 letters, at least 10 must be vowels.
        return letters >= text.Length * 0.4 && stray <= text.Length * 0.05 && vowels >= letters * 0.2;
    }
}
