/*
 * Tests RegistryClient against the stub registry and against an address where nothing listens. It
 * covers registering, looking up by name and by capability, and discovering a registry's identity
 * from its agentinfo endpoint. An unreachable registry yields status 0, Ok false and null answers
 * rather than exceptions.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

public class RegistryClientTests
{
    [Fact]
    public async Task RegisteredAgentIsFoundByNameAndCapability()
    {
        var registry = await TestSupport.StubsAsync();
        // A unique name, and a capability built from it, keep lookups from matching agents
        // registered by other tests.
        var name = $"carol-{Guid.NewGuid():N}@zaldador.local";
        var client = new RegistryClient(new Client(name));

        var reg = await client.RegisterAsync(registry, "http://127.0.0.1:9/carol", ["translate", "cap-" + name], "ab12");
        Assert.True(reg.Ok, reg.Response);
        Assert.Equal(("registry@zaldador.local", 200), (reg.RegistryIdentity, reg.StatusCode));

        // Query results come back as JSON text, or null when nothing is found.
        var entry = JsonDocument.Parse((await client.QueryByNameAsync(registry, name))!).RootElement;
        Assert.Equal("http://127.0.0.1:9/carol", entry.GetProperty("url").GetString());
        var byCapability = JsonDocument.Parse((await client.QueryByCapabilityAsync(registry, "cap-" + name))!).RootElement;
        Assert.Equal(name, byCapability.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Null(await client.QueryByNameAsync(registry, "nobody@zaldador.local"));
    }

    [Fact]
    public async Task UnreachableRegistryGivesStatusZeroAndNoAnswer()
    {
        // FreePort gives a port with nothing listening, so connecting fails.
        var nowhere = $"http://127.0.0.1:{TestSupport.FreePort()}";
        var client = new RegistryClient(new Client("dave@zaldador.local"));

        var reg = await client.RegisterAsync(nowhere, "http://127.0.0.1:9/dave", []);
        Assert.Equal((false, 0, null), (reg.Ok, reg.StatusCode, reg.RegistryIdentity));
        Assert.Null(await client.QueryByNameAsync(nowhere, "dave@zaldador.local"));
    }

    [Fact]
    public async Task DiscoveryKeepsThePathOfTheRegistryUrl()
    {
        var url = $"http://127.0.0.1:{TestSupport.FreePort()}";
        // A separate app serves agentinfo under /reg/, checking that discovery keeps the path of
        // the given URL.
        await using var prefixed = WebApplication.Create();
        prefixed.Urls.Add(url);
        prefixed.MapGet("/reg/api/agentinfo", () => new { name = "registry@zaldador.local" });
        await prefixed.StartAsync();

        Assert.Equal("registry@zaldador.local", await new RegistryClient(new Client("dave@zaldador.local")).DiscoverRegistryIdentityAsync(url + "/reg/"));
    }
}
