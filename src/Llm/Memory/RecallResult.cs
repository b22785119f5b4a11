/*
 * Holds the memories a recall produced. Empty is one shared instance, while IsEmpty tests the
 * count, so a parsed reply with no usable entries also counts as empty.
 */
namespace ZaldaDor.Bridge.Llm.Memory
{
    internal sealed record RecallResult(IReadOnlyList<RecallMemory> Memories)
    {
        public static RecallResult Empty { get; } = new(Array.Empty<RecallMemory>());
        public bool IsEmpty => Memories.Count == 0;
    }

    internal sealed record RecallMemory(
        string Id,
        string Text,
        double? Score,
        string? AuthorIdentity,
        string? Ts);
}
