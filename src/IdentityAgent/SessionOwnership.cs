namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Who holds a session's conversation state.
/// </summary>
public enum SessionOwnership
{
    /// <summary>The Bridge keeps the transcript and replays it to the engine as <see cref="InvokeRequest.PriorTranscript"/>.</summary>
    Bridge,
    /// <summary>The engine keeps its own state and is resumed by its native session id.</summary>
    Engine
}
