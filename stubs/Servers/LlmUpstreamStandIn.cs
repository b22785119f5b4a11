// STAND-IN for the LLM upstreams: Anthropic POST /v1/messages, OpenAI POST /v1/chat/completions
// and POST /v1/responses, JSON or SSE when the request says "stream": true. There is no model:
// the reply text is made from the request's system/instructions text and its last user text.
// Offered the recall_memory tool on a fresh user turn, /v1/messages calls it once (tool_use),
// then answers from the tool_result it gets back.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ZaldaDor.StubServers;

/// <summary>
/// Unlike the Anthropic Messages API, where streaming opens each content block empty and fills it
/// through content_block_delta events (text_delta for text, input_json_delta for tool input), this
/// stub sends the whole finished block in content_block_start and no delta event. It also gives no
/// usage counts in either the JSON reply or message_delta.
/// </summary>
public static class LlmUpstreamStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/messages", async (HttpContext ctx) =>
        {
            var root = await ReadAsync(ctx);
            var messages = root.GetProperty("messages").EnumerateArray().ToList();
            var last = messages.LastOrDefault();
            var lastContent = last.ValueKind == JsonValueKind.Object ? last.GetProperty("content") : default;
            var toolResults = lastContent.ValueKind == JsonValueKind.Array
                ? lastContent.EnumerateArray().Where(b => Type(b) == "tool_result").Select(b => Text(b.GetProperty("content"))).ToList()
                : [];
            var offersRecall = root.TryGetProperty("tools", out var tools)
                && tools.EnumerateArray().Any(t => t.TryGetProperty("name", out var n) && n.GetString() == "recall_memory");

            object block;
            string stopReason;
            if (toolResults.Count > 0)
            {
                block = new { type = "text", text = "From memory: " + string.Join("\n", toolResults) };
                stopReason = "end_turn";
            }
            else if (offersRecall && Role(last) == "user")
            {
                block = new { type = "tool_use", id = "toolu_" + Guid.NewGuid().ToString("N"), name = "recall_memory", input = new { query = Text(lastContent) } };
                stopReason = "tool_use";
            }
            else
            {
                block = new { type = "text", text = Reply(root.TryGetProperty("system", out var s) ? Text(s) : "", LastUserText(messages)) };
                stopReason = "end_turn";
            }
            var id = "msg_" + Guid.NewGuid().ToString("N");
            var model = root.GetProperty("model").GetString();
            if (!IsStream(root))
                return Results.Json(new { id, type = "message", role = "assistant", model, content = new[] { block }, stop_reason = stopReason });
            return Sse(
                ("message_start", new { type = "message_start", message = new { id, type = "message", role = "assistant", model, content = Array.Empty<object>() } }),
                ("content_block_start", new { type = "content_block_start", index = 0, content_block = block }),
                ("content_block_stop", new { type = "content_block_stop", index = 0 }),
                ("message_delta", new { type = "message_delta", delta = new { stop_reason = stopReason } }),
                ("message_stop", new { type = "message_stop" }));
        });

        app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
        {
            var root = await ReadAsync(ctx);
            var messages = root.GetProperty("messages").EnumerateArray().ToList();
            var system = messages.Where(m => Role(m) == "system").Select(m => Text(m.GetProperty("content"))).FirstOrDefault() ?? "";
            var text = Reply(system, LastUserText(messages));
            var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
            var model = root.GetProperty("model").GetString();
            if (!IsStream(root))
                return Results.Json(new
                {
                    id, @object = "chat.completion", model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
                });
            return Sse(
                (null, new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { role = "assistant", content = text } } } }),
                (null, new { id, @object = "chat.completion.chunk", model, choices = new[] { new { index = 0, delta = new { }, finish_reason = "stop" } } }),
                (null, "[DONE]"));
        });

        app.MapPost("/v1/responses", async (HttpContext ctx) =>
        {
            var root = await ReadAsync(ctx);
            var input = root.GetProperty("input");
            var user = input.ValueKind == JsonValueKind.String ? input.GetString() ?? "" : LastUserText(input.EnumerateArray().ToList());
            var text = Reply(root.TryGetProperty("instructions", out var i) ? Text(i) : "", user);
            var response = new
            {
                id = "resp_" + Guid.NewGuid().ToString("N"), @object = "response", status = "completed",
                model = root.GetProperty("model").GetString(),
                output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text } } } },
            };
            if (!IsStream(root)) return Results.Json(response);
            // OpenAI's Responses API streams response.created, output item and content part events
            // and output_text.done around the text deltas; this stub sends only a single
            // output_text.delta holding the whole text, then response.completed.
            return Sse(
                ("response.output_text.delta", new { type = "response.output_text.delta", output_index = 0, content_index = 0, delta = text }),
                ("response.completed", new { type = "response.completed", response }));
        });
    }

    private static string Reply(string system, string user)
        => string.IsNullOrWhiteSpace(system) ? $"You said: {user}" : $"You said: {user}\nSystem said: {system}";

    private static async Task<JsonElement> ReadAsync(HttpContext ctx)
        => (await JsonDocument.ParseAsync(ctx.Request.Body)).RootElement;

    private static bool IsStream(JsonElement root) => root.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;

    private static string? Type(JsonElement block) => block.TryGetProperty("type", out var t) ? t.GetString() : null;

    private static string? Role(JsonElement message)
        => message.ValueKind == JsonValueKind.Object && message.TryGetProperty("role", out var r) ? r.GetString() : null;

    /// <summary>A string as it is; an array of blocks as the text of its text blocks; else "".</summary>
    private static string Text(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString() ?? "",
        JsonValueKind.Array => string.Join("\n", content.EnumerateArray()
            .Where(b => b.ValueKind == JsonValueKind.String || b.TryGetProperty("text", out _))
            .Select(b => b.ValueKind == JsonValueKind.String ? b.GetString() : b.GetProperty("text").GetString())),
        _ => "",
    };

    private static string LastUserText(List<JsonElement> messages)
        => messages.Where(m => Role(m) == "user").Select(m => Text(m.GetProperty("content"))).LastOrDefault() ?? "";

    /// <summary>Server-sent events: an optional "event:" line, then one "data:" line, then a blank line.</summary>
    private static IResult Sse(params (string? Event, object Data)[] events) => Results.Stream(async body =>
    {
        await using var w = new StreamWriter(body, leaveOpen: true);
        foreach (var (name, data) in events)
        {
            if (name is not null) await w.WriteAsync($"event: {name}\n");
            await w.WriteAsync($"data: {(data is string s ? s : JsonSerializer.Serialize(data))}\n\n");
            await w.FlushAsync();
        }
    }, "text/event-stream");
}
