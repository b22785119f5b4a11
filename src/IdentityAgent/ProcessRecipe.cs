/*
 * Describes a tool run as a process: Build maps a request to an executable and arguments,
 * ParseReply extracts the reply, and EnvStrip defaults to pattern-based credential stripping.
 */
using System;
using System.Collections.Generic;

namespace ZaldaDor.Bridge.IdentityAgent
{
    public sealed class ProcessRecipe
    {
        public required string Name { get; init; }
        public required SessionOwnership Ownership { get; init; }
        public required Func<InvokeRequest, (string file, List<string> args)> Build { get; init; }
        public required Func<string, string> ParseReply { get; init; }
        public Func<string, string>? ParseSessionId { get; init; }
        public Dictionary<string, string> Env { get; init; } = new();
        public EnvStripPolicy EnvStrip { get; init; } = new();
    }
}
