// STAND-IN for the DETIMM memory service: POST /capture stores the decrypted event with its
// callerIdentity and sessionId, POST /recall ranks the payloads captured under the same pair
// against the query by shared words, POST /tool answers the recall_memory tool from them too. Bodies are sealed as DetimmClient sends them; replies are sealed under the
// same ASK.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZaldaDor.AskClientLibrary;

namespace ZaldaDor.StubServers;

public static class DetimmStandIn
{
    private sealed record Memory(string Id, string Text, string AuthorIdentity, string SessionId, string Ts);

    public static void Map(WebApplication app, Client detimm)
    {
        var memories = new ConcurrentQueue<Memory>();

        app.MapPost("/capture", async (HttpRequest req) =>
        {
            if (await OpenAsync(req) is not { } opened) return Results.Unauthorized();
            var ev = JsonDocument.Parse(opened.Plain).RootElement;
            memories.Enqueue(new Memory(Guid.NewGuid().ToString("N"), ev.GetProperty("payload").GetString() ?? "",
                ev.GetProperty("callerIdentity").GetString() ?? opened.Sender, ev.GetProperty("sessionId").GetString() ?? "",
                ev.GetProperty("ts").GetString() ?? ""));
            return Results.Accepted();
        });

        app.MapPost("/recall", async (HttpRequest req) =>
        {
            if (await OpenAsync(req) is not { } opened) return Results.Unauthorized();
            var q = JsonDocument.Parse(opened.Plain).RootElement;
            var topK = q.TryGetProperty("topK", out var k) ? k.GetInt32() : 5;
            var found = Rank(q, q.GetProperty("query").GetString() ?? "", topK)
                .Select(r => new { id = r.Memory.Id, text = r.Memory.Text, score = r.Score, authorIdentity = r.Memory.AuthorIdentity, ts = r.Memory.Ts });
            return await SealAsync(opened, new { memories = found });
        });

        app.MapPost("/tool", async (HttpRequest req) =>
        {
            if (await OpenAsync(req) is not { } opened) return Results.Unauthorized();
            var call = JsonDocument.Parse(opened.Plain).RootElement;
            if (call.GetProperty("toolName").GetString() != "recall_memory")
                return Results.BadRequest(new { error = "unknown tool" });
            var query = call.GetProperty("toolArgs").TryGetProperty("query", out var qe) ? qe.GetString() ?? "" : "";
            var found = Rank(call, query, 5).Select(r => "- " + r.Memory.Text).ToList();
            return await SealAsync(opened, new { result = found.Count == 0 ? "no memories found" : string.Join("\n", found) });
        });

        async Task<(string Plain, string Sender, string Ask)?> OpenAsync(HttpRequest req)
            => await StubHost.OpenAsync(detimm, await new StreamReader(req.Body).ReadToEndAsync());

        async Task<IResult> SealAsync((string Plain, string Sender, string Ask) opened, object reply)
            => Results.Text(await detimm.EncryptMessageUsingSharedKeyAsync(opened.Sender, JsonSerializer.Serialize(reply), opened.Ask), "text/plain");

        // Only memories of the request's callerIdentity and sessionId. Score: the share of the
        // query's words found in the memory. Best first, newest first among equals.
        IEnumerable<(Memory Memory, double Score)> Rank(JsonElement request, string query, int topK)
        {
            var words = Words(query);
            if (words.Count == 0) return [];
            var caller = request.GetProperty("callerIdentity").GetString();
            var session = request.GetProperty("sessionId").GetString();
            return memories.Reverse()
                .Where(m => m.AuthorIdentity == caller && m.SessionId == session)
                .Select(m => (Memory: m, Score: (double)words.Count(Words(m.Text).Contains) / words.Count))
                .Where(r => r.Score > 0)
                .OrderByDescending(r => r.Score)
                .Take(topK)
                .ToList();
        }

        static HashSet<string> Words(string text)
            => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).ToHashSet();
    }
}
