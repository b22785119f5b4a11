using System.Collections.Concurrent;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Holds the sessions an identity runs with its tools. Each message passes every interceptor in
/// order (a deny throws with its reason, a modify replaces the message), then goes to the tool's
/// <see cref="IAgentConnector"/>; the user and assistant turns are recorded either way.
/// </summary>
public sealed class SessionManager
{
    private readonly Dictionary<string, IAgentConnector> _connectors;
    private readonly IReadOnlyList<IInterceptor> _interceptors;
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    public SessionManager(IEnumerable<IAgentConnector> connectors, IEnumerable<IInterceptor> interceptors)
    {
        _connectors = connectors.ToDictionary(c => c.Name);
        _interceptors = interceptors.ToList();
    }

    /// <summary>
    /// Opens a session of the named tool for its owner, the sender identity. Throws for an unknown tool.
    /// </summary>
    public string CreateSession(string tool, string owner, string workSessionId, string userToken)
    {
        if (!_connectors.TryGetValue(tool, out var connector))
            throw new ArgumentException($"unknown tool '{tool}'", nameof(tool));
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = new Session(connector, owner, workSessionId, userToken);
        return id;
    }

    public async Task<string> SendAsync(string sessionId, string message, CancellationToken ct = default)
    {
        var s = Get(sessionId);
        await s.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var ctx = new InterceptContext(sessionId, message, s.Owner, !string.IsNullOrEmpty(s.Owner), s.Connector.Name, s.Connector.Ownership);
            foreach (var layer in _interceptors)
            {
                var r = await layer.BeforeAsync(ctx, ct).ConfigureAwait(false);
                if (r.Decision == InterceptDecision.Deny)
                    throw new UnauthorizedAccessException(r.Reason ?? $"denied by {layer.Name}");
                if (r.Decision == InterceptDecision.Modify && r.Message is not null)
                    ctx = ctx with { Message = r.Message };
            }

            // An engine that owns its state resumes by its native id; otherwise the Bridge replays the transcript.
            var engineOwned = s.Connector.Ownership == SessionOwnership.Engine;
            var req = new InvokeRequest(
                engineOwned ? s.NativeSessionId ?? sessionId : sessionId,
                ctx.Message,
                engineOwned ? [] : s.Turns.ToList(),
                s.Turns.Count == 0,
                s.WorkSessionId,
                UserToken: s.UserToken);
            var result = await s.Connector.InvokeAsync(req, ct).ConfigureAwait(false);
            s.NativeSessionId = result.NativeSessionId ?? s.NativeSessionId;
            lock (s.Turns)
            {
                s.Turns.Add(new Turn("user", ctx.Message, DateTimeOffset.UtcNow));
                s.Turns.Add(new Turn("assistant", result.Ok ? result.Text : result.Error ?? "(error)", DateTimeOffset.UtcNow, Failed: !result.Ok));
            }
            if (!result.Ok) throw new InvalidOperationException(result.Error ?? $"{s.Connector.Name} failed");
            return result.Text;
        }
        finally { s.Gate.Release(); }
    }

    /// <summary>The identity that opened the session. Throws for an unknown session.</summary>
    public string OwnerOf(string sessionId) => Get(sessionId).Owner;

    /// <summary>The session's turns so far, oldest first. Throws for an unknown session.</summary>
    public IReadOnlyList<Turn> Reconnect(string sessionId)
    {
        var s = Get(sessionId);
        lock (s.Turns) return s.Turns.ToList();
    }

    private Session Get(string sessionId)
        => _sessions.TryGetValue(sessionId ?? "", out var s) ? s : throw new KeyNotFoundException($"unknown session '{sessionId}'");

    private sealed class Session(IAgentConnector connector, string owner, string workSessionId, string userToken)
    {
        public IAgentConnector Connector { get; } = connector;
        public string Owner { get; } = owner;
        public string WorkSessionId { get; } = workSessionId;
        public string UserToken { get; } = userToken;
        public string? NativeSessionId { get; set; }
        public List<Turn> Turns { get; } = new();
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }
}
