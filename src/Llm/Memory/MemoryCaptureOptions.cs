namespace ZaldaDor.Bridge.Llm.Memory
{
    /// <summary>
    /// How the forwarder uses DETIMM memory: Off; CaptureOnly logs every request and response;
    /// HarnessRecall also lets AutoInject splice recalled memories into the request; RouterRecall
    /// (Anthropic shape) additionally offers the model a recall tool that the router services itself.
    /// </summary>
    internal enum MemoryMode
    {
        Off,
        CaptureOnly,
        HarnessRecall,
        RouterRecall
    }

    /// <summary>
    /// Memory settings, changeable while the bridge runs. Readers take a <see cref="Snapshot"/> so
    /// one request sees one consistent set of values.
    /// </summary>
    internal sealed class MemoryCaptureOptions
    {
        public MemoryMode Mode { get; set; } = MemoryMode.Off;
        public bool AutoInject { get; set; }
        public string DetimmIdentity { get; set; } = string.Empty;
        public string DetimmEndpoint { get; set; } = string.Empty;
        public string MemoryPrimingPrompt { get; set; } =
            "You have long-term memory. Call the recall_memory tool with a query whenever earlier conversations may help you answer.";
        public int MaxHops { get; set; } = 3;
        public HashSet<string> MemoryToolNames { get; set; } = new(StringComparer.Ordinal) { "recall_memory" };

        public Snapshot CurrentSnapshot() => new(
            Mode, AutoInject, DetimmIdentity, DetimmEndpoint, MemoryPrimingPrompt, MaxHops,
            new HashSet<string>(MemoryToolNames, StringComparer.Ordinal));

        /// <summary>An immutable copy of the options. Enabled is true unless Mode is Off.</summary>
        internal sealed record Snapshot(
            MemoryMode Mode,
            bool AutoInject,
            string DetimmIdentity,
            string DetimmEndpoint,
            string MemoryPrimingPrompt,
            int MaxHops,
            IReadOnlySet<string> MemoryToolNames)
        {
            public bool Enabled => Mode != MemoryMode.Off;
        }
    }
}
