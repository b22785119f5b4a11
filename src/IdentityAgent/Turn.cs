/*
 * Records for one conversation turn and for an agent invocation: the message, prior transcript,
 * session flags, optional proxy environment and arguments, and a token.
 */
using System;
using System.Collections.Generic;

namespace ZaldaDor.Bridge.IdentityAgent;

public sealed record Turn(string Role, string Content, DateTimeOffset At, bool Failed = false);

public sealed record InvokeRequest(
    string SessionId,
    string Message,
    IReadOnlyList<Turn> PriorTranscript,
    bool IsNewSession,
    string WorkSessionId = "",
    IReadOnlyDictionary<string, string>? ProxyEnv = null,
    IReadOnlyList<string>? ProxyArgs = null,
    string UserToken = "");
