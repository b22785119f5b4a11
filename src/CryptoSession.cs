namespace ZaldaDor.Bridge;

/// <summary>
/// Plaintext returned by decrypt operations
/// </summary>
/// <param name="SourceId">Sender's CID</param>
/// <param name="Kgt">Session ID (if available)</param>
/// <param name="Sender">CryptoSession SID (or null)</param>
/// <param name="Body">Plaintext message</param>
public sealed record DecryptedEnvelope(
    string  SourceId,
    long?   Kgt,
    string  Sender,
    string  Body,
    bool    FromSession,
    Authorization.AuthorizationStatus    Authorized = Authorization.AuthorizationStatus.Disabled,
    string? DenialReason = null,
    string? FinalRecipient  = null,
    string? OriginalSender  = null,
    string? ProtectionHash  = null,
    string[]? MultiPartyChain = null,
    // v1.9.18 — Bridge identity propagated end-to-end. See v1.9.18 _he14
    // payload comment for the full rationale.
    string? BridgeMvid = null,
    string? BridgeDllHash = null,
    string? AppHash = null);

/// <summary>
/// Envelope metadata obtained without decrypting the wrapped ciphertext.
/// Useful for receivers that maintain multiple CryptoSessions and need to
/// select the correct one before calling Decrypt.
/// </summary>
public sealed record InspectedEnvelope(
    string        SourceId,
    long?         Kgt,
    string        SessionHash,
    EnvelopeKind  Kind);

/// <summary>
/// On-wire JSON payload that lives inside the outer InstaEnvelope's Body field.
///
/// Schema (v1.1):
/// {
///   "_he14": "v14",
///   "body": "&lt;plaintext or base64 ciphertext&gt;",
///   "finalRecipient":  "&lt;subject CID, or null&gt;",        // v1.5+
///   "originalSender":  "&lt;first-hop CID, or null&gt;",      // v1.5+
///   "protectionHash":  "&lt;sig of hop chain, or null&gt;",   // v1.5+
///   "multiPartyChain": ["CID1", "CID2", ...]               // v1.5+
/// }
///
/// _he14:"v14" marks the payload format (v1.1 = envelope-encrypted).
/// Absence of the marker means legacy v1.0 session-mode mutual encryption.
///
/// v1.5 multi-party fields cooperate with the existing HEChainBuilder /
/// HDPContext trust chain. They do NOT change the JWT signature or the
/// encrypted body — they are integrity + routing metadata only:
///   * finalRecipient — the terminal CID the envelope is addressed to.
///   * originalSender — the first-hop CID; immutable across the relay
///     path. Verifiers diff this against SourceId to detect forwarding.
///   * protectionHash — hex digest of the JWT signature at the time the
///     final recipient forwards, binding the terminal hop to the signed
///     chain that preceded it.
/// All three are null / empty on direct (non-forwarded) envelopes, so the
/// classic v1.1 receive path stays byte-for-byte identical.
/// </summary>
internal sealed record EnvelopePayload(
    [property: System.Text.Json.Serialization.JsonPropertyName("_he14")] string Marker,
    [property: System.Text.Json.Serialization.JsonPropertyName("body")] string Body,
    [property: System.Text.Json.Serialization.JsonPropertyName("finalRecipient")] string? FinalRecipient,
    [property: System.Text.Json.Serialization.JsonPropertyName("originalSender")] string? OriginalSender,
    [property: System.Text.Json.Serialization.JsonPropertyName("protectionHash")] string? ProtectionHash,
    [property: System.Text.Json.Serialization.JsonPropertyName("multiPartyChain")] string[]? MultiPartyChain,
    // v1.9.18 — Bridge identity stamping. Every originator stamps its own
    // Bridge dll/exe MVID + SHA-256 hash into the envelope; every receiving
    // Bridge stamps its own values. Combined with the AppHash embedded in
    // the JWT body and propagated down to this CryptoSession constructor,
    // the immediate recipient Bridge can verify "the SENDER was HE14-launched
    // AND which Bridge sent me this envelope". Whole-chain verification is
    // by reading bridge-exe-hash / dll-hash claims from each hop's JWT.
    //
    // All three are OPTIONAL (null on the wire is fine). Originators running
    // pre-v1.9.18 Bridge code omit them entirely; receivers see null and
    // can choose whether to enforce (require non-null when X-HE14-Managed
    // is "1") or warn-only.
    [property: System.Text.Json.Serialization.JsonPropertyName("bridgeMvid")] string? BridgeMvid = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("bridgeDllHash")] string? BridgeDllHash = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("appHash")] string? AppHash = null)
{
    /// <summary>
    /// The JSON key "_he14" comes from the JsonPropertyName attribute on Marker, while this
    /// constant holds only the value paired with it. It must stay equal to the "v14" written in the
    /// schema above. Per that schema, a payload without this marker is read as legacy v1.0
    /// session-mode encryption, so the key and its value are what separate the two formats.
    /// </summary>
    public const string MarkerValue = "v14";
}
