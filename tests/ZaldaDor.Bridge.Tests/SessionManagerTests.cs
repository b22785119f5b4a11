/*
 * Tests SessionManager and ProcessAgentConnector, using small /bin/sh scripts as tools. SendAsync
 * passes each message through the interceptors, invokes the tool with the prior transcript, and
 * records user and assistant turns that Reconnect returns. Bridge-owned sessions receive the
 * transcript, while engine-owned ones get the native id the tool reported and an empty transcript.
 * Denials throw UnauthorizedAccessException, failed runs throw and are recorded as failed turns,
 * and the tool's environment adds recipe variables before the strip policy is applied.
 */
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

public class SessionManagerTests
{
    /// <summary>
    /// The script sees the message as $1 and the prior turn count as $2, with "sh" filling $0; the
    /// parsed session id is "native-" plus the length of stdout.
    /// </summary>
    static ProcessAgentConnector Shell(string name, string script, Dictionary<string, string>? env = null, EnvStripPolicy? strip = null)
        => new(new ProcessRecipe
        {
            Name = name,
            Ownership = SessionOwnership.Bridge,
            Build = req => ("/bin/sh", ["-c", script, "sh", req.Message, req.PriorTranscript.Count.ToString()]),
            ParseReply = stdout => stdout.TrimEnd(),
            ParseSessionId = stdout => "native-" + stdout.Length,
            Env = env ?? new(),
            EnvStrip = strip ?? new(),
        });

    /// <summary>
    /// Rewrites the message to upper case, so both the tool and the transcript see the rewritten
    /// text.
    /// </summary>
    sealed class Upper : IInterceptor
    {
        public string Name => "upper";
        public Task<InterceptResult> BeforeAsync(InterceptContext ctx, CancellationToken ct)
            => Task.FromResult(InterceptResult.Rewrite(ctx.Message.ToUpperInvariant()));
    }

    [Fact]
    public async Task ToolRunsAsAProcessWithTheTranscriptAndReconnectReturnsTheTurns()
    {
        // Upper rewrites each message and the default layer allows it.
        var mgr = new SessionManager([Shell("echo", "echo \"$1 after $2 turns\"")], [new Upper(), new DefaultAllowInterceptor("d")]);
        var sid = mgr.CreateSession("echo", "alice", "", "");

        Assert.Equal("HELLO after 0 turns", await mgr.SendAsync(sid, "hello"));
        // The first send stored two turns, user and assistant, so $2 is 2.
        Assert.Equal("AGAIN after 2 turns", await mgr.SendAsync(sid, "again"));
        Assert.Equal(
            [("user", "HELLO"), ("assistant", "HELLO after 0 turns"), ("user", "AGAIN"), ("assistant", "AGAIN after 2 turns")],
            mgr.Reconnect(sid).Select(t => (t.Role, t.Content)));
        Assert.Throws<ArgumentException>(() => mgr.CreateSession("nope", "alice", "", ""));
        Assert.Throws<KeyNotFoundException>(() => mgr.Reconnect("missing"));
    }

    [Fact]
    public async Task EngineOwnedSessionsResumeByTheNativeIdWithoutReplay()
    {
        var engine = new ProcessAgentConnector(new ProcessRecipe
        {
            Name = "engine",
            Ownership = SessionOwnership.Engine,
            Build = req => ("/bin/sh", ["-c", "echo \"$1 $2\"", "sh", req.SessionId, req.PriorTranscript.Count.ToString()]),
            ParseReply = stdout => stdout.TrimEnd(),
            ParseSessionId = _ => "native-7",
        });
        var mgr = new SessionManager([engine], []);
        var sid = mgr.CreateSession("engine", "alice", "", "");
        // On the first send there is no native id yet, so the tool gets the manager's session id;
        // ParseSessionId then stores native-7.
        Assert.Equal($"{sid} 0", await mgr.SendAsync(sid, "one"));
        // The second send uses native-7 and still passes an empty transcript.
        Assert.Equal("native-7 0", await mgr.SendAsync(sid, "two"));
    }

    [Fact]
    public async Task DenyStopsTheToolAndAFailedRunIsRecordedAsAFailedTurn()
    {
        // Only bob may invoke echo, so alice is denied and no turn is recorded.
        var denied = new SessionManager([Shell("echo", "echo ran")], [new AllowListAuthzInterceptor([("bob", "echo")])]);
        var sid = denied.CreateSession("echo", "alice", "", "");
        var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => denied.SendAsync(sid, "hi"));
        Assert.Equal("authz denied: alice may not invoke echo", ex.Message);
        Assert.Empty(denied.Reconnect(sid));

        // Exit code 3 with text on stderr: the exception message carries both, and the assistant
        // turn is kept with Failed set.
        var failing = new SessionManager([Shell("bad", "echo broken >&2; exit 3")], []);
        var bad = failing.CreateSession("bad", "alice", "", "");
        var fail = await Assert.ThrowsAsync<InvalidOperationException>(() => failing.SendAsync(bad, "hi"));
        Assert.Contains("exited with 3: broken", fail.Message);
        Assert.True(failing.Reconnect(bad).Single(t => t.Role == "assistant").Failed);
    }

    [Fact]
    public async Task ToolEnvironmentAddsRecipeEnvThenStripsCredentials()
    {
        // A host variable whose name looks like a secret must not reach the tool.
        Environment.SetEnvironmentVariable("ZALDADOR_ASK_SECRET_FOR_TEST", "host-secret");
        var connector = Shell("env", "echo \"[$ZALDADOR_ASK_SECRET_FOR_TEST][$TOOL_MODE][$TOOL_API_KEY][$KEPT_TOKEN]\"",
            env: new() { ["TOOL_MODE"] = "fast", ["TOOL_API_KEY"] = "k", ["KEPT_TOKEN"] = "t" },
            strip: new EnvStripPolicy { Keep = { "KEPT_TOKEN" } });
        var r = await connector.InvokeAsync(new InvokeRequest("s", "m", [], true), default);
        // The host secret and TOOL_API_KEY are stripped, TOOL_MODE stays, and KEPT_TOKEN survives
        // because Keep names it.
        Assert.Equal("[][fast][][t]", r.Text);
        // native-14 comes from stdout: the 13 characters of "[][fast][][t]" plus the newline that
        // echo adds.
        Assert.Equal("native-14", r.NativeSessionId);

        // A missing executable gives a result with Ok false instead of throwing.
        var missing = await new ProcessAgentConnector(new ProcessRecipe
        {
            Name = "ghost", Ownership = SessionOwnership.Engine,
            Build = _ => ("/nonexistent/tool", []), ParseReply = s => s,
        }).InvokeAsync(new InvokeRequest("s", "m", [], true), default);
        Assert.False(missing.Ok);
        Assert.StartsWith("ghost could not run", missing.Error);
    }
}
