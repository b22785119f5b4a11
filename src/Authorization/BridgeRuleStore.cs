using System;

namespace ZaldaDor.Bridge.Authorization
{
    /// <summary>
    /// One assigned rule.
    /// </summary>
    public sealed record BridgeRuleEntry(
        string Mvid,
        string AppHash,
        string Email,
        string Effect,
        string Note,
        DateTimeOffset AddedAt);

    /// <summary>
    /// One audit line.
    /// </summary>
    public sealed record BridgeAuditEntry(
        long Seq,
        DateTimeOffset At,
        string Op,
        string Mvid,
        string AppHash,
        string Email,
        string Effect,
        string Note,
        bool Staged,
        int Pid,
        string AgentName);

    /// <summary>
    /// Result of verifying the audit hash chain.
    /// </summary>
    public sealed record AuditIntegrity(
        bool IsValid,
        long? FirstBrokenSeq,
        string Reason);

    /// <summary>
    /// Internal audit record shape.
    /// </summary>
    internal sealed record AuditRecord(
        [property: System.Text.Json.Serialization.JsonPropertyName("op")]
        string Op,
        [property: System.Text.Json.Serialization.JsonPropertyName("mvid")]
        string Mvid,
        [property: System.Text.Json.Serialization.JsonPropertyName("appHash")]
        string AppHash,
        [property: System.Text.Json.Serialization.JsonPropertyName("email")]
        string Email,
        [property: System.Text.Json.Serialization.JsonPropertyName("effect")]
        string Effect,
        [property: System.Text.Json.Serialization.JsonPropertyName("note")]
        string Note,
        [property: System.Text.Json.Serialization.JsonPropertyName("staged")]
        bool Staged,
        [property: System.Text.Json.Serialization.JsonPropertyName("seq")]
        long Seq = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("at")]
        DateTimeOffset At = default,
        [property: System.Text.Json.Serialization.JsonPropertyName("pid")]
        int Pid = 0,
        [property: System.Text.Json.Serialization.JsonPropertyName("agentName")]
        string AgentName = "",
        // Hash of the entry immediately before this one.
        [property: System.Text.Json.Serialization.JsonPropertyName("prevHash")]
        string PrevHash = "");
}
