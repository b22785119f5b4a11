using ZaldaDor.Bridge.Authorization;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Routes agent-to-agent authorization through the bridge's <see cref="IAuthorizationProvider"/>.
/// <para>
/// Subject: the sender's verified identity. Object: the target engine.
/// Action verb: <c>inbound</c> — the request is destined for this receiver.
/// Requests whose identity is not verified are denied outright.
/// </para>
/// </summary>
public sealed class BridgeAuthzInterceptor : IInterceptor
{
    private readonly IAuthorizationProvider _authz;

    public string Name => "authz(bridge)";

    public BridgeAuthzInterceptor(IAuthorizationProvider authz) => _authz = authz;

    /// <summary>
    /// The verification check comes first, so an unverified sender never reaches the provider.
    /// </summary>
    public async Task<InterceptResult> BeforeAsync(InterceptContext ctx, CancellationToken ct)
    {
        if (!ctx.IdentityVerified)
            return InterceptResult.Deny("identity not verified");
        // The sender and the target are passed twice: once as subject and object, then again as
        // the last two arguments. The action is always "inbound".
        var d = await _authz.AuthorizeAsync(ctx.SenderIdentity, ctx.TargetEngine, "inbound", ctx.SenderIdentity, ctx.TargetEngine);
        // The provider's reason is passed on as the deny reason.
        return d.Allowed ? InterceptResult.Allow : InterceptResult.Deny(d.Reason);
    }
}
