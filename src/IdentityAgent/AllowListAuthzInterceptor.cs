/*
 * Denies any request with an unverified identity, then allows it only when the exact (sender
 * identity, target engine) pair was given at construction.
 */
namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// A (SenderIdentity → TargetEngine) allow-list authz layer for verified identities.
/// </summary>
public sealed class AllowListAuthzInterceptor : IInterceptor
{
    private readonly HashSet<(string from, string to)> _allow;
    public string Name => "authz(allowlist)";
    /// <summary>
    /// The pairs are copied into a set, so duplicates collapse, and matching is exact and
    /// case-sensitive.
    /// </summary>
    public AllowListAuthzInterceptor(IEnumerable<(string, string)> allow) => _allow = new(allow);
    public Task<InterceptResult> BeforeAsync(InterceptContext ctx, CancellationToken ct)
    {
        if (!ctx.IdentityVerified) return Task.FromResult(InterceptResult.Deny("identity not verified"));
        return Task.FromResult(_allow.Contains((ctx.SenderIdentity, ctx.TargetEngine))
            ? InterceptResult.Allow
            : InterceptResult.Deny($"authz denied: {ctx.SenderIdentity} may not invoke {ctx.TargetEngine}"));
    }
}
