/*
 * Drives LlmForwarder against the stub upstreams for three request shapes, runs its result on an
 * in-memory HttpContext, and decrypts each written line with the alice client's shared key. It
 * checks that JSON and SSE answers pass through, and that an SSE answer is captured into DETIMM as
 * one text. It also checks that AutoInject puts recalled memories into the system text, and that
 * RouterRecall answers a recall tool call through DetimmClient. Memory setup goes through
 * RememberAsync, which captures text and then polls until recall sees it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.Llm.Config;
using ZaldaDor.Bridge.Llm.Forwarder;
using ZaldaDor.Bridge.Llm.Memory;

namespace ZaldaDor.Bridge.Tests;

public class LlmForwarderTests
{
    static readonly Client Bridge = new("bridge@zaldador.local");
    static readonly Client Alice = new("alice@zaldador.local");

    /// <summary>
    /// Maps each shape to its stub path and to the model name the Request bodies use.
    /// </summary>
    static readonly Dictionary<string, (string Path, string Model)> Shapes = new()
    {
        ["anthropic"] = ("/v1/messages", "claude-x"),
        ["openai"] = ("/v1/chat/completions", "gpt-x"),
        ["responses"] = ("/v1/responses", "gpt-x"),
    };

    /// <summary>
    /// Builds a minimal user request for a shape; any name other than anthropic or openai gets the
    /// responses form, with input in place of messages.
    /// </summary>
    static string Request(string shape, string user, bool stream = false) => shape switch
    {
        "anthropic" => JsonSerializer.Serialize(new { model = "claude-x", max_tokens = 64, stream, messages = new[] { new { role = "user", content = user } } }),
        "openai" => JsonSerializer.Serialize(new { model = "gpt-x", stream, messages = new[] { new { role = "user", content = user } } }),
        _ => JsonSerializer.Serialize(new { model = "gpt-x", stream, input = user }),
    };

    /// <summary>Runs the forwarder's result as the relay would and decrypts every line it writes.</summary>
    static async Task<List<string>> ForwardAsync(MemoryCaptureOptions options, string shape, string body)
    {
        // The upstream URL is the stub base joined with the shape's path.
        var upstream = new UpstreamEntry { Url = await TestSupport.StubsAsync() + Shapes[shape].Path };
        var ask = await TestSupport.AskAsync(Bridge, Alice.Name);
        // The forwarder and its DetimmClient share one options object, so the memory mode applies
        // to both.
        var forwarder = new LlmForwarder(DetimmClientTests.Http, options, new DetimmClient(DetimmClientTests.Http, options, Bridge));
        var result = await forwarder.ForwardAndStreamAsync(upstream, body, Bridge, Alice.Name, ask, shape, default);

        // Supplies a service provider with logging for the result to resolve services from, and
        // swaps the body for a MemoryStream so the written bytes can be read back.
        var ctx = new DefaultHttpContext { RequestServices = new ServiceCollection().AddLogging().BuildServiceProvider() };
        ctx.Response.Body = new MemoryStream();
        await result.ExecuteAsync(ctx);
        // Each non-empty line is one encrypted message; Task.WhenAll returns results in input
        // order, so decrypting in parallel keeps the line order.
        var lines = Encoding.UTF8.GetString(((MemoryStream)ctx.Response.Body).ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return [.. await Task.WhenAll(lines.Select(l => Alice.DecryptMessageUsingSharedKeyAsync(l, ask, false)))];
    }

    static async Task RememberAsync(DetimmClient detimm, string text, string probe)
    {
        // Each memory gets a fresh request id.
        detimm.Capture(Alice.Name, Bridge.Name, Guid.NewGuid().ToString("N"), "REQ", text);
        await TestSupport.EventuallyAsync(async () => (await detimm.RecallAsync(Alice.Name, Bridge.Name, probe)).Memories.Any(m => m.Text == text));
    }

    [Fact]
    public async Task JsonAndSseAnswersPassThroughAsEncryptedLinesAndSseIsCapturedWhole()
    {
        // Default options set no memory endpoint, so this call only checks JSON pass-through; the
        // stub echoes the user text after "You said:".
        var json = Assert.Single(await ForwardAsync(new MemoryCaptureOptions(), "openai", Request("openai", "plain hello")));
        Assert.Equal("You said: plain hello", JsonDocument.Parse(json).RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString());

        var options = await DetimmClientTests.OptionsAsync(MemoryMode.CaptureOnly);
        var word = "numbat" + Guid.NewGuid().ToString("N")[..8];
        var events = await ForwardAsync(options, "anthropic", Request("anthropic", $"streamed {word}", stream: true));
        // The stub's streamed answer arrives as five SSE events, each encrypted as its own line
        // and ending in a blank line; the second event carries the text.
        Assert.Equal(5, events.Count);
        Assert.All(events, e => Assert.Matches("^event: [a-z_]+\ndata: .+\n\n$", e));
        Assert.Contains($"You said: streamed {word}", events[1]);

        var detimm = new DetimmClient(DetimmClientTests.Http, options, Bridge);
        // The stored memory must equal all decrypted events joined in order, which shows the
        // stream was captured as one text rather than per event.
        await TestSupport.EventuallyAsync(async () =>
            (await detimm.RecallAsync(Alice.Name, Bridge.Name, $"message_stop {word}")).Memories.Any(m => m.Text == string.Concat(events)));
    }

    [Theory]
    [InlineData("anthropic")]
    [InlineData("openai")]
    [InlineData("responses")]
    public async Task AutoInjectSplicesRecalledMemoriesIntoTheSystemText(string shape)
    {
        var options = await DetimmClientTests.OptionsAsync(MemoryMode.HarnessRecall);
        // Set after OptionsAsync returns; the forwarder reads this same object.
        options.AutoInject = true;
        var word = "quokka" + Guid.NewGuid().ToString("N")[..8];
        await RememberAsync(new DetimmClient(DetimmClientTests.Http, options, Bridge), $"the {word} lives on Rottnest", word);

        var answer = Assert.Single(await ForwardAsync(options, shape, Request(shape, $"{word}?")));
        // The stub echoes the system text after "System said:", showing the snippet header and one
        // line with the text and its author.
        Assert.Contains($"System said: [Recalled memory snippets", answer);
        Assert.Contains($"- the {word} lives on Rottnest (by alice@zaldador.local)", answer);
    }

    [Fact]
    public async Task RouterRecallServicesTheRecallToolThroughDetimmAndCapturesTheAnswer()
    {
        var options = await DetimmClientTests.OptionsAsync(MemoryMode.RouterRecall);
        var detimm = new DetimmClient(DetimmClientTests.Http, options, Bridge);
        var word = "wombat" + Guid.NewGuid().ToString("N")[..8];
        await RememberAsync(detimm, $"the {word} is painted crimson", word);

        // Although stream is requested, RouterRecall yields a single line: a final message whose
        // text starts with "From memory:" and contains the recalled text.
        var final = JsonDocument.Parse(Assert.Single(await ForwardAsync(options, "anthropic", Request("anthropic", $"{word} colour?", stream: true)))).RootElement;
        Assert.Equal("end_turn", final.GetProperty("stop_reason").GetString());
        var text = final.GetProperty("content")[0].GetProperty("text").GetString()!;
        Assert.StartsWith("From memory: ", text);
        Assert.Contains($"the {word} is painted crimson", text);

        // The answer is captured too, so a later recall finds it.
        await TestSupport.EventuallyAsync(async () =>
            (await detimm.RecallAsync(Alice.Name, Bridge.Name, $"From memory {word}")).Memories.Any(m => m.Text.Contains("From memory: ")));
    }
}
