namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Engine-agnostic context passed to an intercept hook before the
/// request reaches inference. Carries who is calling and where the
/// session sits, so the application layer doesn't have to re-derive it.
/// </summary>
/// <param name="SessionId">The session id the LLM would be queried
/// with on engage.</param>
/// <param name="Message">Raw user prompt after session-id strip.</param>
/// <param name="SenderIdentity">Canonical caller identity, or the
/// Bridge's own agent identity for an internal call.</param>
/// <param name="IdentityVerified">False when the caller could not be
/// authenticated.</param>
/// <param name="TargetEngine">Which LLM handles this session. Empty
/// when un-sessioned.</param>
/// <param name="Ownership">Structural signal about who originated the
/// incoming user input. See <see cref="SessionOwnership"/>.</param>
public sealed record InterceptContext(
    string SessionId,
    string Message,
    string SenderIdentity,
    bool IdentityVerified,
    string TargetEngine,
    SessionOwnership Ownership);
