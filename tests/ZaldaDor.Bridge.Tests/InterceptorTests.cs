/*
 * Tests three interceptors that decide, before a tool runs, whether a sender may invoke an engine.
 * AllowListAuthzInterceptor matches exact, case-sensitive sender and engine pairs,
 * DefaultAllowInterceptor allows everything, and BridgeAuthzInterceptor asks an
 * IAuthorizationProvider. Both deny-capable interceptors reject an unverified sender with the
 * reason "identity not verified", and the provider is never consulted for such a sender.
 */
using ZaldaDor.Bridge.Authorization;
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

public class InterceptorTests
{
    /// <summary>
    /// Builds a context for session s1 with the message hello and bridge ownership; only sender,
    /// engine and verified vary.
    /// </summary>
    static InterceptContext Ctx(string sender, string engine, bool verified = true)
        => new("s1", "hello", sender, verified, engine, SessionOwnership.Bridge);

    [Fact]
    public async Task AllowListLetsOnlyVerifiedListedPairsThroughInOneDirection()
    {
        // The duplicated pair checks that repeated entries are accepted.
        var allow = new AllowListAuthzInterceptor([("alice", "echo"), ("alice", "echo")]);
        Assert.Equal(InterceptResult.Allow, await allow.BeforeAsync(Ctx("alice", "echo"), default));

        // Swapping sender and engine is denied, so a pair allows one direction only.
        var reversed = await allow.BeforeAsync(Ctx("echo", "alice"), default);
        Assert.Equal(InterceptDecision.Deny, reversed.Decision);
        Assert.Equal("authz denied: echo may not invoke alice", reversed.Reason);
        Assert.Equal(InterceptDecision.Deny, (await allow.BeforeAsync(Ctx("Alice", "echo"), default)).Decision);
        Assert.Equal("identity not verified", (await allow.BeforeAsync(Ctx("alice", "echo", verified: false), default)).Reason);
    }

    [Fact]
    public async Task DefaultAllowsEvenUnverifiedCallers()
    {
        var layer = new DefaultAllowInterceptor("open");
        Assert.Equal("open", layer.Name);
        Assert.Equal(InterceptDecision.Allow, (await layer.BeforeAsync(Ctx("x", "y", verified: false), default)).Decision);
    }

    /// <summary>
    /// Records each call's arguments and returns a fixed decision, with the reason "policy says no"
    /// when refusing.
    /// </summary>
    sealed class RecordingProvider(bool allowed) : IAuthorizationProvider
    {
        public List<string[]> Calls { get; } = new();
        public Task<PolicyDecision> AuthorizeAsync(string subject, string obj, string action, string sender, string target)
        {
            Calls.Add([subject, obj, action, sender, target]);
            return Task.FromResult(new PolicyDecision(allowed, allowed ? "" : "policy says no", PolicyTier.App, false));
        }
    }

    [Fact]
    public async Task BridgeAuthzAsksTheProviderOnlyForVerifiedSenders()
    {
        var refusing = new RecordingProvider(false);
        var denied = await new BridgeAuthzInterceptor(refusing).BeforeAsync(Ctx("alice", "echo"), default);
        Assert.Equal(("policy says no", InterceptDecision.Deny), (denied.Reason, denied.Decision));
        // The provider receives the sender as subject, the engine as object, the action inbound,
        // then sender and engine again.
        Assert.Equal(["alice", "echo", "inbound", "alice", "echo"], refusing.Calls.Single());

        var unverified = await new BridgeAuthzInterceptor(refusing).BeforeAsync(Ctx("bob", "echo", verified: false), default);
        Assert.Equal("identity not verified", unverified.Reason);
        // Still one call, because the unverified request was denied before reaching the provider.
        Assert.Single(refusing.Calls);

        Assert.Equal(InterceptResult.Allow, await new BridgeAuthzInterceptor(new RecordingProvider(true)).BeforeAsync(Ctx("alice", "echo"), default));
    }
}
