namespace ZaldaDor.Bridge.IdentityAgent;

public enum InterceptDecision
{
    Allow,
    Deny,
    Modify
}

/// <summary>
/// One layer that sees a request before it reaches the engine, and may allow, deny or rewrite it.
/// </summary>
public interface IInterceptor
{
    string Name { get; }
    Task<InterceptResult> BeforeAsync(InterceptContext ctx, CancellationToken ct);
}
