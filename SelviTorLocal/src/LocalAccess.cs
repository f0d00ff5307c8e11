/*
 * Decides which browser requests may use a loopback service and with what credentials. Host
 * headers must name a loopback address on the configured port, and origins are reduced to a
 * lowercase scheme-plus-authority form or a validated extension origin. To connect, a caller first
 * gets a single-use nonce that records its origin, return URL and name. After approval, Connect
 * returns a fresh random token once and stores only its hash. Validate hashes a presented token,
 * compares it in fixed time against the stored hashes, optionally checks the origin, and records
 * use.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using SelviTor.Core.Local;

namespace SelviTor.Local;

/// <summary>
/// Browser access to the local service: connections are approved once per origin,
/// and their tokens are stored as SHA-256 hashes.
/// Host validation blocks DNS rebinding; exact origins replace CORS.
/// </summary>
public sealed class LocalAccess
{
    /// <summary>
    /// Nonces older than this are rejected by TakeNonce and purged lazily by NewNonce.
    /// </summary>
    private static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(10);

    private readonly LocalSettingsStore _store;
    private readonly int _port;
    private readonly ConcurrentDictionary<string, (string Origin, string ReturnUrl, string Name, DateTime ExpiresUtc)> _nonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Connect, Disconnect and Touch each read, clone, edit and save the settings; the lock stops
    /// one save from overwriting another's change.
    /// </summary>
    private readonly Lock _lock = new();

    public LocalAccess(LocalSettingsStore store, int port)
    {
        _store = store;
        _port = port;
    }

    public bool IsAllowedHost(string host)
    {
        if (string.IsNullOrEmpty(host)) { return false; }
        // With port 8080, "localhost:8080" passes, while "localhost" or "localhost:9090" fails.
        var p = ":" + _port;
        return host.Equals("127.0.0.1" + p, StringComparison.OrdinalIgnoreCase)
               || host.Equals("localhost" + p, StringComparison.OrdinalIgnoreCase)
               || host.Equals("[::1]" + p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Canonical form of an exact http(s) origin: scheme + host + optional port.</summary>
    public static string? NormalizeOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || origin.Length > 200) { return null; }
        origin = origin.Trim().TrimEnd('/');
        if (IsExtensionOrigin(origin)) { return origin.ToLowerInvariant(); }
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var u)) { return null; }
        if (u.AbsolutePath != "/" && u.AbsolutePath != "") { return null; }
        if (u.Query.Length > 0 || u.Fragment.Length > 0 || u.UserInfo.Length > 0) { return null; }
        // Plain http is accepted only for loopback hosts; every other scheme yields null.
        if ((u.Scheme == Uri.UriSchemeHttps)
            || (u.Scheme == Uri.UriSchemeHttp && (u.IsLoopback || u.Host == "localhost")))
        {
            return u.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        }
        return null;
    }

    /// <summary>True for an unpacked/installed browser extension origin (Chrome, Firefox, Safari).</summary>
    public static bool IsExtensionOrigin(string origin)
    {
        foreach (var prefix in new[] { "chrome-extension://", "moz-extension://", "safari-web-extension://" })
        {
            if (origin.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                var id = origin.AsSpan(prefix.Length);
                // When a prefix matches, the ID must be 8 to 80 ASCII letters, digits or hyphens;
                // otherwise the result is false and no other prefix is tried.
                if (id.Length < 8 || id.Length > 80) { return false; }
                foreach (var c in id)
                {
                    if (!char.IsAsciiLetterOrDigit(c) && c != '-') { return false; }
                }
                return true;
            }
        }
        return false;
    }

    // Extensions and allowlisted origins may ask to connect; without a token they still cannot read anything.
    public bool MayAskToConnect(string origin)
        => IsExtensionOrigin(origin)
            || _store.Current.AllowedOrigins.Any(a => string.Equals(NormalizeOrigin(a), origin, StringComparison.OrdinalIgnoreCase));

    public bool IsKnownOrigin(string? origin)
    {
        var o = NormalizeOrigin(origin);
        // An origin counts as known if it already has a stored connection or may ask to connect.
        return o is not null && (_store.Current.Connections.Any(c => c.Origin == o) || MayAskToConnect(o));
    }

    /// <summary>Only send returns to the caller itself; an extension may return within its own ID.</summary>
    public static bool IsSafeReturn(string origin, string? returnUrl)
    {
        if (string.IsNullOrEmpty(returnUrl) || returnUrl.Length > 500 || returnUrl.Contains('#')) { return false; }
        // An extension may only return to a path under its own origin followed by "/", with no
        // "..".
        if (IsExtensionOrigin(origin)) { return returnUrl.StartsWith(origin + "/", StringComparison.OrdinalIgnoreCase) && !returnUrl.Contains("..", StringComparison.Ordinal); }
        // A web return URL must have exactly the caller's scheme and authority, compared
        // case-insensitively.
        return Uri.TryCreate(returnUrl, UriKind.Absolute, out var u) && u.GetLeftPart(UriPartial.Authority).Equals(origin, StringComparison.OrdinalIgnoreCase);
    }

    public string NewNonce(string origin, string returnUrl, string name)
    {
        var now = DateTime.UtcNow;
        // Expired entries are swept on each new request; a ConcurrentDictionary allows removal
        // while it is being enumerated.
        foreach (var (k, v) in _nonces) { if (v.ExpiresUtc < now) { _nonces.TryRemove(k, out _); } }
        // 18 random bytes give a 24-character URL-safe string.
        var nonce = RandomToken(18);
        _nonces[nonce] = (origin, returnUrl, name, now + NonceLifetime);
        return nonce;
    }

    /// <summary>Nonces are single-use: a stolen link cannot be replayed.</summary>
    public (string Origin, string ReturnUrl, string Name)? TakeNonce(string? nonce)
        => !string.IsNullOrEmpty(nonce) && _nonces.TryRemove(nonce, out var v) && v.ExpiresUtc >= DateTime.UtcNow
            ? (v.Origin, v.ReturnUrl, v.Name) : null;

    public string Connect(string origin, string name)
    {
        // 32 random bytes give a 43-character token; only its hash is stored, so the raw token
        // exists only in this return value.
        var token = RandomToken(32);
        lock (_lock)
        {
            var s = LocalSettingsStore.Clone(_store.Current);
            // Each origin keeps a single connection, so reconnecting replaces and invalidates the
            // older token.
            s.Connections.RemoveAll(c => c.Origin == origin);
            s.Connections.Add(new LocalConnection { Origin = origin, Name = name, TokenHash = Hash(token), CreatedUtc = DateTime.UtcNow });
            _store.Save(s);
        }
        return token;
    }

    public bool Disconnect(string origin)
    {
        lock (_lock)
        {
            var s = LocalSettingsStore.Clone(_store.Current);
            // Returns false without saving when the origin had no connection.
            if (s.Connections.RemoveAll(c => c.Origin == origin) == 0) { return false; }
            _store.Save(s);
            return true;
        }
    }

    public LocalConnection? Validate(string? token, string? origin)
    {
        // The 100-character cap bounds the hashing work and still admits the 43-character tokens
        // issued here.
        if (string.IsNullOrEmpty(token) || token.Length > 100) { return null; }
        var actual = Convert.FromBase64String(Hash(token));
        var normalizedOrigin = origin is null ? null : NormalizeOrigin(origin);
        // A null origin skips the origin check, but a supplied origin that fails normalization is
        // rejected outright.
        if (origin is not null && normalizedOrigin is null) { return null; }
        foreach (var c in _store.Current.Connections)
        {
            byte[] expected;
            // A stored hash that is not valid base64 is skipped instead of aborting validation.
            try { expected = Convert.FromBase64String(c.TokenHash); }
            catch (FormatException) { continue; }
            if (expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                // A token that matches but is presented from another origin returns null
                // immediately.
                if (normalizedOrigin is not null && c.Origin != normalizedOrigin) { return null; }
                Touch(c.Origin);
                return c;
            }
        }
        return null;
    }

    private void Touch(string origin)
    {
        lock (_lock)
        {
            var current = _store.Current.Connections.FirstOrDefault(c => c.Origin == origin);
            // Writes at most once an hour per connection, and always on first use when LastUsedUtc
            // is null.
            if (current is null || (current.LastUsedUtc is { } last && last > DateTime.UtcNow.AddHours(-1))) { return; }
            var s = LocalSettingsStore.Clone(_store.Current);
            foreach (var c in s.Connections.Where(c => c.Origin == origin)) { c.LastUsedUtc = DateTime.UtcNow; }
            _store.Save(s);
        }
    }

    /// <summary>SHA-256 with no salt: adequate for 256-bit random bearer tokens.</summary>
    public static string Hash(string token) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Base64url without padding, so the token is safe in URLs and headers.
    /// </summary>
    private static string RandomToken(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// "Bearer abc" yields "abc"; the length test requires at least one character after the
    /// seven-character prefix.
    /// </summary>
    public static string? BearerToken(string? authorization)
        => authorization is { Length: > 7 } a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? a[7..].Trim() : null;
}
