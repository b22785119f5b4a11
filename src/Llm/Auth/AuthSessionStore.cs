using System.Collections.Concurrent;

namespace ZaldaDor.Bridge.Llm.Auth;

/// <summary>
/// Lifecycle states for an auth session.
/// </summary>
internal enum AuthSessionState
{
    /// <summary>Waiting for the user's entry details.</summary>
    WaitingForUser,
    /// <summary>User details received, waiting for the access code.</summary>
    WaitingForAccessCode,
    /// <summary>Successfully authenticated.</summary>
    Authenticated,
    /// <summary>One or more failures.</summary>
    Failed,
    /// <summary>Consumed or otherwise completed.</summary>
    Done
}

/// <summary>
/// One pending auth session, keyed by its session code.
/// </summary>
internal sealed class AuthSession
{
    public required string SessionCode { get; init; }
    public required byte[] KyberPublic { get; init; }
    public required byte[] KyberPrivate { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    public AuthSessionState State { get; set; } = AuthSessionState.WaitingForUser;
    public string? UserEmailHash { get; set; }
    public string? UserEmail { get; set; }
    public string? AccessCode { get; set; }
    public byte[]? ClientKyberPublic { get; set; }

    /// <summary>
    /// Strictly greater than ttl, so a session exactly 600 s old is still valid.
    /// </summary>
    public bool IsExpired(TimeSpan ttl) => DateTimeOffset.UtcNow - CreatedAt > ttl;
}

/// <summary>
/// Thread-safe in-memory store of pending auth sessions. Expired entries are
/// pruned when looked up via <c>Get</c>.
/// </summary>
internal sealed class AuthSessionStore
{
    public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(600);

    /// <summary>
    /// Session codes ignore case: "AB12" and "ab12" are the same session.
    /// </summary>
    private readonly ConcurrentDictionary<string, AuthSession> _sessions =
        new(StringComparer.OrdinalIgnoreCase);

    public bool TryAdd(AuthSession session)
    {
        // Returns false if the code already exists (ignoring case), and the existing session is
        // kept.
        return _sessions.TryAdd(session.SessionCode, session);
    }

    public AuthSession? Get(string sessionCode)
    {
        if (!_sessions.TryGetValue(sessionCode, out var s)) return null;
        // Expiry is checked only here. Count and Keys still include expired sessions that nobody
        // has looked up.
        if (s.IsExpired(DefaultTtl))
        {
            _sessions.TryRemove(sessionCode, out _);
            return null;
        }
        return s;
    }

    public void Remove(string sessionCode) => _sessions.TryRemove(sessionCode, out _);

    public int Count => _sessions.Count;
    public IEnumerable<string> Keys => _sessions.Keys;
}
