using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// One turn's worth of input the agent was asked to handle.
///
/// The Email is the Bridge's own agent identity, SessionCode is the
/// conversation id, and Message is the raw user text.
/// </summary>
public sealed record AgentMessageContext(string Email, string SessionCode, string Message);

/// <summary>
/// External inbound context passed to ExternalIncomingAsync /
/// ExternalDefaultAsync / ExternalAuthAsync. Populated by the lib
/// from the request - the consumer's handler reads it to make
/// posture decisions (rate-limit per identity, classify write
/// operations as approval-required, etc.) without the lib
/// pre-judging.
///
/// Headers is the raw header bag for any handler that needs custom
/// values (User-Agent, Referer, X-Forwarded-*). Auth and Subject are
/// populated when the caller was identified; null otherwise.
/// </summary>
public sealed record ExternalContext(
    string RemoteIp,
    string? Origin,
    string Path,
    string? Auth,
    string? Subject,
    string? SessionId,
    IReadOnlyDictionary<string, string> Headers);

/// <summary>
/// The single surface the Bridge lib asks a consumer to implement.
/// Admin chat turns route through HandleAsync / StreamAsync; external
/// inbound messages route through the External* members.
///
/// The consumer owns history, agent selection, provider configuration,
/// default skills, logging, and session state.
/// </summary>
public interface IAgentMessageHandler
{
    /// <summary>
    /// Run one turn. Returns the final reply text.
    /// </summary>
    Task<string> HandleAsync(AgentMessageContext ctx, CancellationToken ct = default);

    /// <summary>
    /// Streaming variant. Each yielded string is a chunk of reply
    /// text the Bridge writes to the response stream. Default
    /// implementation in consumers should yield the full reply once
    /// if the underlying transport has no streaming hook.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(AgentMessageContext ctx, CancellationToken ct = default);

    /// <summary>
    /// Whether the consumer chose to enable incoming messages.
    /// </summary>
    bool IncomingEnabled => false;

    /// <summary>
    /// Receive an incoming message. Returns the reply text.
    /// Default implementation returns an error body - only consumers
    /// that flip IncomingEnabled to true have to override.
    /// </summary>
    Task<string> IncomingAsync(string requestBody, CancellationToken ct = default)
        => Task.FromResult("{\"error\":\"incoming not supported\"}");

    /// <summary>Whether the external incoming / default / auth
    /// handlers are live. Mirrors IncomingEnabled.</summary>
    bool ExternalEnabled => false;

    /// <summary>The Bridge's own agent identity. Empty string when
    /// not yet resolved.</summary>
    string SelfUrl => "";

    /// <summary>Verified peer or external inbound. Return value is the
    /// JSON body to write back.</summary>
    Task<string> ExternalIncomingAsync(string sender, string message, ExternalContext ctx, CancellationToken ct = default)
        => Task.FromResult("{\"error\":\"external not supported\"}");

    /// <summary>Verified caller handled by the default
    /// oracle. Return value is the JSON body to write back.</summary>
    Task<string> ExternalDefaultAsync(string body, ExternalContext ctx, CancellationToken ct = default)
        => Task.FromResult("{\"error\":\"external not supported\"}");

    /// <summary>Verified caller handled by the authority
    /// oracle. Return value is the JSON body to write back.</summary>
    Task<string> ExternalAuthAsync(string body, ExternalContext ctx, CancellationToken ct = default)
        => Task.FromResult("{\"error\":\"external auth not supported\"}");

    /// <summary>
    /// Whether the Bridge should enforce caller-IP == session-creator-IP
    /// on session-management endpoints. Default false.
    /// </summary>
    bool EnforceCallerOrigin => false;

    /// <summary>Return the agent that created / owns the named session,
    /// or empty string when the session hasn't been recorded.</summary>
    string SessionOwner(string sessionId) => "";

    /// <summary>
    /// Archive a session by id. Default returns false (not supported).
    /// </summary>
    Task<bool> SessionArchiveAsync(string sessionId, CancellationToken ct = default)
        => Task.FromResult(false);
}
