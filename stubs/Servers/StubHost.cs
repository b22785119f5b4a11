// STAND-IN host: puts the registry, DETIMM and LLM upstream stand-ins on one web application.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using ZaldaDor.AskClientLibrary;

namespace ZaldaDor.StubServers;

public static class StubHost
{
    public const string DefaultRegistryIdentity = "registry@zaldador.local";
    public const string DefaultDetimmIdentity = "detimm@zaldador.local";

    public static WebApplication Build(string url, string registryIdentity, string detimmIdentity)
    {
        var b = WebApplication.CreateBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls(url);
        var app = b.Build();
        RegistryStandIn.Map(app, new Client(registryIdentity));
        DetimmStandIn.Map(app, new Client(detimmIdentity));
        LlmUpstreamStandIn.Map(app);
        Console.WriteLine($"[stubs] registry {registryIdentity}, detimm {detimmIdentity}, llm upstreams on {url}");
        return app;
    }

    /// <summary>
    /// Opens a message sealed to <paramref name="self"/>: reads sender and key window from its
    /// header, derives the ASK with the sender and decrypts. Null when any step fails.
    /// </summary>
    public static async Task<(string Plain, string Sender, string Ask)?> OpenAsync(Client self, string? cipher)
    {
        if (Client.Inspect(cipher ?? "") is not { } header) return null;
        var ask = await self.FetchAskAsync(header.SourceId, header.Kgt);
        var plain = await self.DecryptMessageUsingSharedKeyAsync(cipher!, ask, false);
        return plain.StartsWith("Error") ? null : (plain, header.SourceId, ask);
    }
}
