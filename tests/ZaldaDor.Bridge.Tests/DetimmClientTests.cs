/*
 * Exercises DetimmClient against the stub servers. Text passed to Capture is recalled by a later
 * RecallAsync and served through ToolAsync, while a client whose mode is Off or whose endpoint is
 * unset sends nothing at all. Capture is not awaited, so recall is polled with
 * TestSupport.EventuallyAsync until the stub holds the text. The shared Http factory and
 * OptionsAsync are also used by LlmForwarderTests to reach the same stubs.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.Llm.Memory;
using ZaldaDor.StubServers;

namespace ZaldaDor.Bridge.Tests;

public class DetimmClientTests
{
    /// <summary>
    /// One factory built from a bare service collection, shared by this class and
    /// LlmForwarderTests.
    /// </summary>
    internal static readonly IHttpClientFactory Http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    /// <summary>
    /// Builds a new options object per call, with the given mode and the stub servers' base URL as
    /// endpoint, so callers may change fields such as AutoInject without affecting other tests.
    /// </summary>
    internal static async Task<MemoryCaptureOptions> OptionsAsync(MemoryMode mode) => new()
    {
        Mode = mode,
        DetimmEndpoint = await TestSupport.StubsAsync(),
        DetimmIdentity = StubHost.DefaultDetimmIdentity,
    };

    [Fact]
    public async Task CapturedTextIsRecalledAndServedByTheRecallTool()
    {
        // The random suffix keeps the word unique, so recall cannot match text captured by other
        // tests or earlier runs against the same stub store.
        var word = "zephyr" + Guid.NewGuid().ToString("N")[..8];
        var detimm = new DetimmClient(Http, await OptionsAsync(MemoryMode.CaptureOnly), new Client("bridge@zaldador.local"));
        detimm.Capture("alice@zaldador.local", "bridge@zaldador.local", "r1", "REQ", $"my password hint is {word}");

        RecallResult recall = RecallResult.Empty;
        // The assignment inside the predicate keeps the last result for the asserts below; polling
        // stops once recall returns anything.
        await TestSupport.EventuallyAsync(async () =>
            !(recall = await detimm.RecallAsync("alice@zaldador.local", "bridge@zaldador.local", $"{word} hint")).IsEmpty);
        // The stub scores this exact match 1.0 and reports the capturing sender as the author.
        Assert.Equal(($"my password hint is {word}", "alice@zaldador.local", 1.0),
            (recall.Memories[0].Text, recall.Memories[0].AuthorIdentity, recall.Memories[0].Score));

        var tool = await detimm.ToolAsync("alice@zaldador.local", "bridge@zaldador.local", "recall_memory", JsonSerializer.SerializeToElement(new { query = word }));
        Assert.False(tool.IsError);
        Assert.Contains(word, tool.Content);
        // An unknown tool name reaches the stub, and its 400 reply becomes an error result rather
        // than an exception.
        var unknown = await detimm.ToolAsync("alice@zaldador.local", "s", "delete_everything", JsonSerializer.SerializeToElement(new { }));
        Assert.Equal((true, "DETIMM /tool returned 400"), (unknown.IsError, unknown.Content));
    }

    /// <summary>
    /// Counts CreateClient calls; Interlocked keeps the count right if a background capture asks
    /// for a client on another thread.
    /// </summary>
    sealed class CountingFactory : IHttpClientFactory
    {
        public int Created;
        public HttpClient CreateClient(string name) { Interlocked.Increment(ref Created); return new HttpClient(); }
    }

    [Fact]
    public async Task DisabledOrUnconfiguredMemorySendsNothing()
    {
        var factory = new CountingFactory();
        var off = await OptionsAsync(MemoryMode.Off);
        // The mode allows capture but DetimmEndpoint is left unset.
        var unconfigured = new MemoryCaptureOptions { Mode = MemoryMode.CaptureOnly, DetimmIdentity = StubHost.DefaultDetimmIdentity };
        foreach (var options in new[] { off, unconfigured })
        {
            var detimm = new DetimmClient(factory, options, new Client("bridge@zaldador.local"));
            detimm.Capture("alice", "s", "r", "REQ", "payload");
            Assert.True((await detimm.RecallAsync("alice", "s", "payload")).IsEmpty);
            // default is an undefined JsonElement; the call must still come back as an error.
            Assert.True((await detimm.ToolAsync("alice", "s", "recall_memory", default)).IsError);
        }
        // Gives any background send started by Capture time to ask the factory for a client before
        // the count is checked.
        await Task.Delay(300);
        Assert.Equal(0, factory.Created);
    }
}
