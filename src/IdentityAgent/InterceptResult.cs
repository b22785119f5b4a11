namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// What an interceptor layer decided. <see cref="Allow"/> means "I have no objection".
/// <see cref="Deny"/> carries the reason for refusing the request. <see cref="Rewrite"/>
/// carries a rewritten message and marks the decision as <see cref="InterceptDecision.Modify"/>.
/// </summary>
public sealed record InterceptResult(InterceptDecision Decision, string? Reason = null, string? Message = null)
{
    /// <summary>
    /// One shared instance serves every allow, so there is no per-call allocation. Record equality
    /// compares values, not references.
    /// </summary>
    public static readonly InterceptResult Allow = new(InterceptDecision.Allow);
    /// <summary>
    /// Reason is set and Message stays null.
    /// </summary>
    public static InterceptResult Deny(string reason) => new(InterceptDecision.Deny, Reason: reason);
    /// <summary>
    /// Message is set and Reason stays null.
    /// </summary>
    public static InterceptResult Rewrite(string msg) => new(InterceptDecision.Modify, Message: msg);
}
