// STAND-IN for the agent registry: GET /api/agentinfo, POST /api/register with the sealed token
// that RegistryClient builds, POST /api/query with {BidToBeQueried, Kgt, ActionData}. Entries live
// in memory; every answer is computed from what was registered.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZaldaDor.AskClientLibrary;

namespace ZaldaDor.StubServers;

public static class RegistryStandIn
{
    public sealed record Entry(string Name, string Url, string[] Capabilities, bool HostEnabled, string? EmailHash);

    public static void Map(WebApplication app, Client registry)
    {
        var entries = new ConcurrentDictionary<string, Entry>();

        app.MapGet("/api/agentinfo", () => Results.Ok(new { name = registry.Name }));

        app.MapPost("/api/register", async (HttpRequest req) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            var token = body.TryGetProperty("token", out var t) ? t.GetString() : null;
            if (await StubHost.OpenAsync(registry, token) is not { } opened) return Results.Unauthorized();
            var claims = JsonSerializer.Deserialize<Dictionary<string, string>>(opened.Plain)!;
            if (claims.GetValueOrDefault("iss") != opened.Sender || claims.GetValueOrDefault("name") != opened.Sender
                || claims.GetValueOrDefault("aud") != registry.Name
                || !long.TryParse(claims.GetValueOrDefault("exp"), out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return Results.Unauthorized();
            var entry = new Entry(opened.Sender, claims.GetValueOrDefault("url") ?? "",
                (claims.GetValueOrDefault("capabilities") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                claims.GetValueOrDefault("hostEnabled") == "true", claims.GetValueOrDefault("emailHash"));
            entries[entry.Name] = entry;
            Console.WriteLine($"[stubs] registry: registered {entry.Name} at {entry.Url}");
            return Results.Ok(new { registered = entry.Name });
        });

        app.MapPost("/api/query", async (HttpRequest req) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
            var bid = body.TryGetProperty("BidToBeQueried", out var b) ? b.GetString() ?? "" : "";
            var kgt = body.TryGetProperty("Kgt", out var k) && k.TryGetInt64(out var kv) ? kv : 0;
            var cipher = body.TryGetProperty("ActionData", out var ad) ? ad.GetString() ?? "" : "";
            var ask = await registry.FetchAskAsync(bid, kgt);
            var plain = await registry.DecryptMessageUsingSharedKeyAsync(cipher, ask, false);
            if (plain.StartsWith("Error") || Client.Inspect(cipher)?.SourceId != bid) return Results.Unauthorized();

            var q = JsonSerializer.Deserialize<Dictionary<string, string>>(plain)!;
            object? answer;
            if (q.TryGetValue("name", out var name)) answer = entries.GetValueOrDefault(name);
            else if (q.TryGetValue("capability", out var cap)) answer = Find(e => e.Capabilities.Contains(cap));
            else if (q.TryGetValue("email", out var email)) answer = Find(e => Same(e.EmailHash, email));
            else if (q.TryGetValue("emaildouble", out var dbl))
                answer = Find(e => e.EmailHash is { } h && Same(Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(h.ToLowerInvariant()))), dbl));
            else if (q.TryGetValue("namepattern", out var term))
            {
                Func<string, bool>? test = q.GetValueOrDefault("match", "contains") switch
                {
                    "exact" => n => n.Equals(term, StringComparison.OrdinalIgnoreCase),
                    "prefix" => n => n.StartsWith(term, StringComparison.OrdinalIgnoreCase),
                    "suffix" => n => n.EndsWith(term, StringComparison.OrdinalIgnoreCase),
                    "contains" => n => n.Contains(term, StringComparison.OrdinalIgnoreCase),
                    _ => null,
                };
                if (test is null) return Results.BadRequest(new { error = "match must be exact, prefix, suffix or contains" });
                answer = Find(e => test(e.Name));
            }
            else return Results.BadRequest(new { error = "unknown query" });
            if (answer is null) return Results.NotFound();
            var reply = await registry.EncryptMessageUsingSharedKeyAsync(bid, JsonSerializer.Serialize(answer, JsonSerializerOptions.Web), ask);
            return Results.Text(reply, "text/plain");
        });

        Entry[] Find(Func<Entry, bool> test) => entries.Values.Where(test).OrderBy(e => e.Name).ToArray();
        static bool Same(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
