/*
 * Carries a tool call's outcome as text: OkOf holds the reply content, ErrorOf holds a message,
 * and IsError tells them apart.
 */
namespace ZaldaDor.Bridge.Llm.Memory
{
    internal sealed record ToolResult(string Content, bool IsError)
    {
        public static ToolResult OkOf(string content)    => new(content, IsError: false);
        public static ToolResult ErrorOf(string message) => new(message, IsError: true);
    }
}
