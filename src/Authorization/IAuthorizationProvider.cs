namespace ZaldaDor.Bridge.Authorization;

/// <summary>
/// The bridge's authorization hook. Implemented by the library's caller.
/// </summary>
public interface IAuthorizationProvider
{
    Task<PolicyDecision> AuthorizeAsync(string subject, string obj, string action, string sender, string target);
}

/// <summary>
/// The outcome of an authorization check. Reason explains a refusal; Tier names the policy layer that decided.
/// </summary>
public sealed record PolicyDecision(bool Allowed, string Reason, PolicyTier Tier, bool RequiresApproval);

public enum PolicyTier
{
    None,
    App
}

/// <summary>
/// Whether, and how, authorization was applied to a decrypted envelope.
/// </summary>
public enum AuthorizationStatus
{
    Disabled,
    Allowed,
    Denied
}
