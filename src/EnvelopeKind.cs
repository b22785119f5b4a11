namespace ZaldaDor.Bridge;

/// <summary>
/// The payload format of an envelope.
/// </summary>
public enum EnvelopeKind
{
    /// <summary>Legacy v1.0 session-mode mutual encryption (no "_he14" marker).</summary>
    LegacySession,
    /// <summary>v1.1 envelope-encrypted payload (marker "_he14":"v14").</summary>
    Envelope
}
