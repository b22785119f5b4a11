namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// The built-in default: always allows. A named pass-through interceptor.
/// </summary>
public sealed class DefaultAllowInterceptor : IInterceptor
{
    public string Name { get; }
    /// <summary>
    /// The name comes from the caller, so several pass-through layers can be told apart.
    /// </summary>
    public DefaultAllowInterceptor(string name) => Name = name;
    /// <summary>
    /// Ignores the context entirely, including IdentityVerified.
    /// </summary>
    public Task<InterceptResult> BeforeAsync(InterceptContext ctx, CancellationToken ct) =>
        Task.FromResult(InterceptResult.Allow);
}
