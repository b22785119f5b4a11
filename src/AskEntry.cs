/*
 * Immutable record holding an ask string, a pinned flag and a fetch timestamp, compared by value.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZaldaDor.Bridge
{
    public sealed record AskEntry(string Ask, bool Pinned, DateTime FetchedAtUtc);
}
