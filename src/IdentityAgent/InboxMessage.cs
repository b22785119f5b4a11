using System;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// One surfaced inbox message with its decoded body text.
/// </summary>
public sealed record InboxMessage(
    string From,
    string To,
    string Text,
    DateTimeOffset At);
