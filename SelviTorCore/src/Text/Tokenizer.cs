/*
 * Splits text into runs of letters and digits. Each run is lowercased, has common Latin accents
 * folded, and is written into a caller-supplied buffer. Tokenizer.Tokenize drives the enumerator
 * over a stack buffer and copies each token into a string.
 */
using System;
using System.Collections.Generic;

namespace SelviTor.Core.Text;

/// <summary>
/// It is a ref struct because it holds spans, so it cannot be stored on the heap or outlive the
/// buffer.
/// </summary>
public ref struct TokenEnumerator
{
    private readonly ReadOnlySpan<char> _text;
    private readonly Span<char> _buffer;
    private int _pos;
    private int _len;

    public TokenEnumerator(ReadOnlySpan<char> text, Span<char> buffer)
    {
        // Tokens stop growing at 40 characters, but 'ß' appends two, so a token can reach 41; 42
        // leaves room for that.
        if (buffer.Length < 42) throw new ArgumentException("Puffer zu klein", nameof(buffer));
        _text = text;
        _buffer = buffer;
        _pos = 0;
        _len = 0;
        TokenStart = 0;
        TokenEnd = 0;
    }

    /// <summary>
    /// Points into the shared buffer and is overwritten by the next MoveNext.
    /// </summary>
    public readonly ReadOnlySpan<char> Current => _buffer[.._len];

    /// <summary>
    /// Offsets into the input cover the whole run, including characters dropped past the
    /// 40-character cap.
    /// </summary>
    public int TokenStart { get; private set; }
    public int TokenEnd { get; private set; }

    public bool MoveNext()
    {
        var text = _text;
        int i = _pos;
        int n = text.Length;

        while (i < n && !char.IsLetterOrDigit(text[i])) i++;
        // Storing the end position makes every later call return false at once.
        if (i >= n) { _pos = i; return false; }

        TokenStart = i;
        _len = 0;
        while (i < n)
        {
            char c = text[i];
            if (!char.IsLetterOrDigit(c)) break;
            Append(c);
            i++;
        }
        TokenEnd = i;
        _pos = i;
        return true;
    }

    private void Append(char c)
    {
        const int maxToken = 40;
        if (_len >= maxToken) return;

        if (c < 128)
        {
            // ASCII uppercase differs from lowercase only in bit 0x20, so 'A' (0x41) becomes 'a'
            // (0x61).
            _buffer[_len++] = c is >= 'A' and <= 'Z' ? (char)(c | 0x20) : c;
            return;
        }

        // Lowercasing first lets the switch list only lowercase forms; characters not listed, such
        // as Cyrillic, are only lowercased.
        c = char.ToLowerInvariant(c);
        switch (c)
        {
            case 'ß':
                _buffer[_len++] = 's'; _buffer[_len++] = 's';
                return;
            case 'ä': case 'à': case 'á': case 'â': case 'ã': case 'å':
                _buffer[_len++] = 'a';
                return;
            case 'ç':
                _buffer[_len++] = 'c';
                return;
            case 'è': case 'é': case 'ê': case 'ë':
                _buffer[_len++] = 'e';
                return;
            case 'ì': case 'í': case 'î': case 'ï':
                _buffer[_len++] = 'i';
                return;
            case 'ñ':
                _buffer[_len++] = 'n';
                return;
            case 'ö': case 'ò': case 'ó': case 'ô': case 'õ': case 'ø':
                _buffer[_len++] = 'o';
                return;
            case 'ü': case 'ù': case 'ú': case 'û':
                _buffer[_len++] = 'u';
                return;
        }

        _buffer[_len++] = c;
    }
}

/// <summary>
/// Tokenizer mit allokationsfreiem Enumerator. Normalisiert Text zu ASCII-lowercase, faltet
/// Umlaute (ä→a, ö→o, ü→u, ß→ss) und liefert Tokens aus LetterOrDigit-Sequenzen.
/// Nicht gefalteter Text (z.B. Kyrillisch) wird nur kleingeschrieben.
/// </summary>
public static class Tokenizer
{
    /// <summary>Tokenisiert Text zu einer Liste von Strings.</summary>
    public static List<string> Tokenize(ReadOnlySpan<char> text)
    {
        var tokens = new List<string>();
        Span<char> buf = stackalloc char[40 + 2]; // MaxToken + Überlauf (ß=2)
        var it = new TokenEnumerator(text, buf);
        while (it.MoveNext())
        {
            // ToString copies the token before the buffer is reused.
            tokens.Add(it.Current.ToString());
        }
        return tokens;
    }
}
