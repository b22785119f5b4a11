using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

/// <summary>The two commands of the start, served over HTTP on 127.0.0.1.</summary>
public class StartTests
{
    /// <summary>
    /// One HttpClient shared by every test here.
    /// </summary>
    static readonly HttpClient Http = new();
    static readonly Client Alice = new("alice@zaldador.local");

    /// <summary>`agenthost` for bob with an echo tool that only alice may invoke, registered in the registry stand-in.</summary>
    static readonly Lazy<Task<string>> Bob = new(async () =>
    {
        // Lazy runs this once, so all tests share one host, started by whichever test first awaits
        // Bob.Value.
        var registry = await TestSupport.StubsAsync();
        var url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        // Not awaited, so the host keeps serving; bob registers its URL and echo capability and
        // lists only alice as allowed to invoke echo.
        _ = BridgeStart.RunAgentHostAsync(["--identity", "bob@zaldador.local", "--port", new Uri(url).Port.ToString(),
            "--registry", registry, "--my-url", url, "--capability", "echo", "--tool", "echo=echo", "--allow", "alice@zaldador.local=echo"], default);
        // Polls agentinfo until the host answers, treating connection errors as not ready yet.
        await TestSupport.EventuallyAsync(async () =>
        {
            try { return (await Http.GetAsync(url + "/api/agentinfo")).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        });
        return url;
    });

    /// <summary>
    /// Encrypts the envelope for bob with a fresh shared key, posts it, and decrypts the reply with
    /// the same key; a non-success status throws.
    /// </summary>
    static async Task<JsonElement> ControlAsync(Client sender, object envelope)
    {
        var ask = await TestSupport.AskAsync(sender, "bob@zaldador.local");
        var cipher = await sender.EncryptMessageUsingSharedKeyAsync("bob@zaldador.local", JsonSerializer.Serialize(envelope), ask);
        var resp = await Http.PostAsJsonAsync(await Bob.Value + "/api/control", new { sender = sender.Name, cipher });
        resp.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await sender.DecryptMessageUsingSharedKeyAsync(await resp.Content.ReadAsStringAsync(), ask, false)).RootElement;
    }

    [Fact]
    public async Task AgentHostRunsTheToolForAnEncryptedInvokeAndReconnectGivesTheHistory()
    {
        Assert.Equal("bob@zaldador.local", (await Http.GetFromJsonAsync<JsonElement>(await Bob.Value + "/api/agentinfo")).GetProperty("name").GetString());

        // The echo tool returns the message unchanged, and the reply carries the new session id.
        var reply = await ControlAsync(Alice, new { action = "invoke", tool = "echo", message = "hello bob" });
        Assert.Equal("hello bob", reply.GetProperty("reply").GetString());
        var sid = reply.GetProperty("sessionId").GetString();

        var mallory = new Client("mallory@zaldador.local");
        // Another sender naming alice's session gets an error for both reconnect and invoke, so
        // knowing a session id grants no access.
        Assert.True((await ControlAsync(mallory, new { action = "reconnect", sessionId = sid })).TryGetProperty("error", out _));
        Assert.True((await ControlAsync(mallory, new { action = "invoke", tool = "echo", message = "injected", sessionId = sid })).TryGetProperty("error", out _));

        // History holds only alice's turn pair, because the refused invoke added nothing.
        var history = await ControlAsync(Alice, new { action = "reconnect", sessionId = sid });
        Assert.Equal([("user", "hello bob"), ("assistant", "hello bob")],
            history.GetProperty("history").EnumerateArray().Select(t => (t.GetProperty("role").GetString(), t.GetProperty("content").GetString())));
    }

    [Fact]
    public async Task AgentHostAnswersErrorsForUnknownToolsUnlistedSendersAndBadCiphers()
    {
        // Unknown tools and unlisted senders are answered as encrypted JSON with an error field,
        // not as HTTP errors.
        Assert.Contains("unknown tool 'nope'", (await ControlAsync(Alice, new { action = "invoke", tool = "nope", message = "x" })).GetProperty("error").GetString());
        Assert.Equal("authz denied: mallory@zaldador.local may not invoke echo",
            (await ControlAsync(new Client("mallory@zaldador.local"), new { action = "invoke", tool = "echo", message = "x" })).GetProperty("error").GetString());

        // A cipher made with a key bob never agreed to, sent under alice's name, fails to decrypt
        // and gets 401; a body without any cipher gets 400.
        var forged = await new Client("mallory@zaldador.local").EncryptMessageUsingSharedKeyAsync("bob@zaldador.local", "{}", "guessed key");
        var resp = await Http.PostAsJsonAsync(await Bob.Value + "/api/control", new { sender = Alice.Name, cipher = forged });
        Assert.Equal(HttpStatusCode.Unauthorized, resp.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync(await Bob.Value + "/api/control", new { sender = Alice.Name })).StatusCode);
    }

    [Fact]
    public async Task SendToPeerFindsThePeerThroughTheRegistry()
    {
        await Bob.Value;
        // Alice's host has no tools and no interceptors; here it only sends.
        var alice = new AgentHost(Alice, new SessionManager([], []));
        // SendToPeerAsync looks bob up in the registry, sends the tool call, and returns the reply
        // as JSON text.
        var reply = JsonDocument.Parse((await alice.SendToPeerAsync(await TestSupport.StubsAsync(), "bob@zaldador.local", "echo", "hi from alice"))!).RootElement;
        Assert.Equal("hi from alice", reply.GetProperty("reply").GetString());
        // An unknown peer gives null.
        Assert.Null(await alice.SendToPeerAsync(await TestSupport.StubsAsync(), "nobody@zaldador.local", "echo", "x"));

        // A peer registered at a port where nothing listens also gives null rather than throwing.
        var down = $"erin-{Guid.NewGuid():N}@zaldador.local";
        Assert.True((await new RegistryClient(new Client(down)).RegisterAsync(await TestSupport.StubsAsync(), $"http://127.0.0.1:{TestSupport.FreePort()}", [])).Ok);
        Assert.Null(await alice.SendToPeerAsync(await TestSupport.StubsAsync(), down, "echo", "x"));
    }

    [Fact]
    public async Task LlmRelayStreamsTheUpstreamAnswerEncryptedAndRefusesUnroutedModels()
    {
        var router = Path.Combine(TestSupport.TempDir(), "router.yaml");
        // One route: claude-* models go to the stub's anthropic path.
        File.WriteAllText(router, $"upstreams:\n  - match: \"claude-*\"\n    shape: \"anthropic\"\n    url: \"{await TestSupport.StubsAsync()}/v1/messages\"\n");
        var port = TestSupport.FreePort();
        // BuildLlmRelay returns the app without starting it; await using disposes it when the test
        // ends.
        await using var relay = BridgeStart.BuildLlmRelay(["--identity", "bridge@zaldador.local", "--router", router, "--port", port.ToString()]);
        await relay.StartAsync();

        var ask = await TestSupport.AskAsync(Alice, "bridge@zaldador.local");
        // Posts an encrypted anthropic request for the given model, using alice's shared key.
        async Task<HttpResponseMessage> PostAsync(string model) => await Http.PostAsJsonAsync($"http://127.0.0.1:{port}/api/llm", new
        {
            sender = Alice.Name,
            shape = "anthropic",
            cipher = await Alice.EncryptMessageUsingSharedKeyAsync("bridge@zaldador.local",
                JsonSerializer.Serialize(new { model, max_tokens = 64, messages = new[] { new { role = "user", content = "hello relay" } } }), ask),
        });

        var ok = await PostAsync("claude-x");
        // A non-streaming answer arrives as one encrypted line.
        var line = Assert.Single((await ok.Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries));
        var answer = JsonDocument.Parse(await Alice.DecryptMessageUsingSharedKeyAsync(line, ask, false)).RootElement;
        Assert.Equal("You said: hello relay", answer.GetProperty("content")[0].GetProperty("text").GetString());

        // No route matches llama-3, giving 404; a missing cipher gives 400, and a made-up cipher
        // under another sender gives 401.
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync("llama-3")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsJsonAsync($"http://127.0.0.1:{port}/api/llm", new { sender = Alice.Name })).StatusCode);
        var forged = await Http.PostAsJsonAsync($"http://127.0.0.1:{port}/api/llm", new { sender = "mallory@zaldador.local", shape = "anthropic", cipher = "bWFsbG9yeQ==.0.AAAA" });
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
    }
}
