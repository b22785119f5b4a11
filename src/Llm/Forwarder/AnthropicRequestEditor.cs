using System.Text;
using System.Text.Json;
using ZaldaDor.Bridge.Llm.Memory;

namespace ZaldaDor.Bridge.Llm.Forwarder;

/// <summary>
/// Reads and rewrites Anthropic Messages bodies for the memory paths. Rewrites go through
/// Utf8JsonWriter so fields this editor does not touch pass through unchanged.
/// </summary>
internal static class AnthropicRequestEditor
{
    internal sealed record ToolUse(string Id, string Name, JsonElement Input);

    /// <summary>
    /// IsMemoryOnly: the model stopped for tool use and every tool it called is a memory tool.
    /// AssistantContent is the response's content array, ready to append as the assistant turn.
    /// </summary>
    internal sealed record ResponseInspection(bool IsMemoryOnly, JsonElement? AssistantContent, IReadOnlyList<ToolUse> ToolUses);

    /// <summary>
    /// The string content of the last "user" message, read as for OpenAI chat (the messages array
    /// has the same shape), or "" when there is none. Content given as an array of blocks is not read.
    /// </summary>
    public static string ExtractLastUserText(string body) => LlmForwarder.ExtractOpenAiChatLastUserText(body);

    /// <summary>
    /// Rewrites the request: appends <paramref name="systemAppend"/> to "system" (a string gets a
    /// blank line and the text, a block array gets a text block), adds tools, sets
    /// tool_choice.disable_parallel_tool_use when <paramref name="disableParallelToolUse"/> has a
    /// value, and appends messages. A null argument leaves its part as it is. Adding tools is the
    /// router's sub-loop, which reads one Messages JSON, so it also drops "stream".
    /// </summary>
    public static string Apply(
        string body,
        string? systemAppend,
        IReadOnlyList<JsonElement>? toolsToAdd,
        bool? disableParallelToolUse,
        IReadOnlyList<(JsonElement Role, JsonElement Content)>? messagesToAppend)
    {
        using var doc = JsonDocument.Parse(body);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            var seen = new HashSet<string>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                seen.Add(prop.Name);
                switch (prop.Name)
                {
                    case "system" when !string.IsNullOrEmpty(systemAppend):
                        WriteSystem(w, prop.Value, systemAppend);
                        break;
                    case "stream" when toolsToAdd is not null:
                        break;
                    case "tools" when toolsToAdd is not null:
                        WriteArray(w, "tools", prop.Value, toolsToAdd);
                        break;
                    case "tool_choice" when disableParallelToolUse.HasValue:
                        WriteToolChoice(w, prop.Value, disableParallelToolUse.Value);
                        break;
                    case "messages" when messagesToAppend is not null:
                        WriteArray(w, "messages", prop.Value, messagesToAppend.Select(Message).ToList());
                        break;
                    default:
                        prop.WriteTo(w);
                        break;
                }
            }
            if (!seen.Contains("system") && !string.IsNullOrEmpty(systemAppend)) w.WriteString("system", systemAppend);
            if (!seen.Contains("tools") && toolsToAdd is not null) WriteArray(w, "tools", default, toolsToAdd);
            if (!seen.Contains("tool_choice") && disableParallelToolUse.HasValue) WriteToolChoice(w, default, disableParallelToolUse.Value);
            if (!seen.Contains("messages") && messagesToAppend is not null) WriteArray(w, "messages", default, messagesToAppend.Select(Message).ToList());
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>The schema of the recall_memory tool that the router services through DETIMM.</summary>
    public static JsonElement BuildRecallMemoryTool() => JsonSerializer.SerializeToElement(new
    {
        name = "recall_memory",
        description = "Search long-term memory of earlier conversations. Returns the most relevant remembered snippets.",
        input_schema = new
        {
            type = "object",
            properties = new { query = new { type = "string", description = "What to look for." } },
            required = new[] { "query" },
        },
    });

    public static ResponseInspection InspectResponse(string json, IReadOnlySet<string> memoryToolNames)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                return new ResponseInspection(false, null, []);
            var uses = content.EnumerateArray()
                .Where(b => b.TryGetProperty("type", out var t) && t.GetString() == "tool_use")
                .Select(b => new ToolUse(b.GetProperty("id").GetString() ?? "", b.GetProperty("name").GetString() ?? "",
                    b.TryGetProperty("input", out var i) ? i.Clone() : JsonSerializer.SerializeToElement(new { })))
                .ToList();
            var stoppedForTools = root.TryGetProperty("stop_reason", out var sr) && sr.GetString() == "tool_use";
            var memoryOnly = stoppedForTools && uses.Count > 0 && uses.All(u => memoryToolNames.Contains(u.Name));
            return new ResponseInspection(memoryOnly, content.Clone(), uses);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return new ResponseInspection(false, null, []);
        }
    }

    /// <summary>The content of the user turn that answers tool calls: one tool_result block per call.</summary>
    public static JsonElement BuildToolResultContent(IEnumerable<(string ToolUseId, ToolResult Result)> results)
        => JsonSerializer.SerializeToElement(results.Select(r => new
        {
            type = "tool_result",
            tool_use_id = r.ToolUseId,
            content = r.Result.Content,
            is_error = r.Result.IsError,
        }));

    public static JsonElement StringElement(string text) => JsonSerializer.SerializeToElement(text);

    private static JsonElement Message((JsonElement Role, JsonElement Content) m)
        => JsonSerializer.SerializeToElement(new { role = m.Role, content = m.Content });

    private static void WriteSystem(Utf8JsonWriter w, JsonElement current, string append)
    {
        if (current.ValueKind == JsonValueKind.Array)
        {
            WriteArray(w, "system", current, [JsonSerializer.SerializeToElement(new { type = "text", text = append })]);
            return;
        }
        var cur = current.ValueKind == JsonValueKind.String ? current.GetString() ?? "" : "";
        w.WriteString("system", cur.Length == 0 ? append : cur + "\n\n" + append);
    }

    private static void WriteArray(Utf8JsonWriter w, string name, JsonElement current, IReadOnlyList<JsonElement> toAppend)
    {
        w.WritePropertyName(name);
        w.WriteStartArray();
        if (current.ValueKind == JsonValueKind.Array)
            foreach (var item in current.EnumerateArray()) item.WriteTo(w);
        foreach (var item in toAppend) item.WriteTo(w);
        w.WriteEndArray();
    }

    private static void WriteToolChoice(Utf8JsonWriter w, JsonElement current, bool disableParallel)
    {
        w.WritePropertyName("tool_choice");
        w.WriteStartObject();
        if (current.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in current.EnumerateObject())
                if (p.Name != "disable_parallel_tool_use") p.WriteTo(w);
        }
        else w.WriteString("type", "auto");
        w.WriteBoolean("disable_parallel_tool_use", disableParallel);
        w.WriteEndObject();
    }
}
