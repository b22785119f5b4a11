/*
 * Checks AnthropicRequestEditor in both directions: Apply edits an outgoing Messages body by
 * adding system text, tools, tool_choice and extra messages while keeping the other fields, and
 * ExtractLastUserText reads the last user string. InspectResponse then tells a reply that only
 * calls memory tools apart from a final answer, and BuildToolResultContent turns tool outcomes
 * into tool_result blocks.
 */
using System.Text.Json;
using ZaldaDor.Bridge.Llm.Forwarder;
using ZaldaDor.Bridge.Llm.Memory;

namespace ZaldaDor.Bridge.Tests;

public class AnthropicRequestEditorTests
{
    const string Body = """{"model":"claude-x","system":"Be brief.","metadata":{"user_id":"u1"},"messages":[{"role":"user","content":"first"},{"role":"assistant","content":"ok"},{"role":"user","content":"second"}]}""";

    [Fact]
    public void ApplyAppendsSystemToolsChoiceAndMessagesKeepingOtherFields()
    {
        // The last user message wins over earlier ones, so "second" rather than "first".
        Assert.Equal("second", AnthropicRequestEditor.ExtractLastUserText(Body));

        // The arguments are the system text to add, the tools, a flag that ends up as
        // tool_choice.disable_parallel_tool_use (false here), and messages to append as role and
        // content pairs.
        var edited = AnthropicRequestEditor.Apply(Body, "Remember things.", [AnthropicRequestEditor.BuildRecallMemoryTool()], false,
            [(AnthropicRequestEditor.StringElement("assistant"), JsonSerializer.SerializeToElement(new[] { new { type = "text", text = "thinking" } }))]);
        var root = JsonDocument.Parse(edited).RootElement;

        // A string system keeps its old text and gets the new text after a blank line.
        Assert.Equal("Be brief.\n\nRemember things.", root.GetProperty("system").GetString());
        Assert.Equal("u1", root.GetProperty("metadata").GetProperty("user_id").GetString());
        Assert.Equal("recall_memory", root.GetProperty("tools")[0].GetProperty("name").GetString());
        Assert.False(root.GetProperty("tool_choice").GetProperty("disable_parallel_tool_use").GetBoolean());
        // Three original messages plus the one appended assistant turn make 4, with the appended
        // one last.
        Assert.Equal(4, root.GetProperty("messages").GetArrayLength());
        Assert.Equal("thinking", root.GetProperty("messages")[3].GetProperty("content")[0].GetProperty("text").GetString());

        // With every argument null the body comes back unchanged, character for character.
        Assert.Equal(Body, AnthropicRequestEditor.Apply(Body, null, null, null, null));
        var blocks = AnthropicRequestEditor.Apply("""{"system":[{"type":"text","text":"a"}],"messages":[]}""", "b", null, null, null);
        // An array system is extended with a new text block after the existing one, at index 1.
        Assert.Equal("b", JsonDocument.Parse(blocks).RootElement.GetProperty("system")[1].GetProperty("text").GetString());
        // Content given as an array of blocks yields "" here, not the text of the blocks.
        Assert.Equal("", AnthropicRequestEditor.ExtractLastUserText("""{"messages":[{"role":"user","content":[{"type":"text","text":"x"}]}]}"""));
    }

    [Fact]
    public void InspectSeparatesMemoryOnlyTurnsFromFinalAnswers()
    {
        var memory = new HashSet<string> { "recall_memory" };
        const string recall = """{"stop_reason":"tool_use","content":[{"type":"text","text":"let me check"},{"type":"tool_use","id":"t1","name":"recall_memory","input":{"query":"bike"}}]}""";
        var r = AnthropicRequestEditor.InspectResponse(recall, memory);
        // A reply whose only tool call is recall_memory counts as memory-only even with a text
        // block beside it, and the whole content array of 2 blocks is kept.
        Assert.True(r.IsMemoryOnly);
        Assert.Equal(2, r.AssistantContent!.Value.GetArrayLength());
        Assert.Equal(("t1", "recall_memory", "bike"), (r.ToolUses[0].Id, r.ToolUses[0].Name, r.ToolUses[0].Input.GetProperty("query").GetString()));

        // The same call naming web_search, or an end_turn reply, is not memory-only.
        Assert.False(AnthropicRequestEditor.InspectResponse(recall.Replace("\"name\":\"recall_memory\"", "\"name\":\"web_search\""), memory).IsMemoryOnly);
        Assert.False(AnthropicRequestEditor.InspectResponse("""{"stop_reason":"end_turn","content":[{"type":"text","text":"done"}]}""", memory).IsMemoryOnly);
        // Unparseable input gives a result with null AssistantContent instead of throwing.
        Assert.Null(AnthropicRequestEditor.InspectResponse("not json", memory).AssistantContent);

        // Results keep their order: an ok result carries its text with is_error false, and an
        // error result has is_error true.
        var results = AnthropicRequestEditor.BuildToolResultContent([("t1", ToolResult.OkOf("red")), ("t2", ToolResult.ErrorOf("down"))]);
        Assert.Equal(("t1", "red", false), (results[0].GetProperty("tool_use_id").GetString(), results[0].GetProperty("content").GetString(), results[0].GetProperty("is_error").GetBoolean()));
        Assert.True(results[1].GetProperty("is_error").GetBoolean());
    }
}
