/*
 * Log writes "[observe]"-prefixed lines to stderr only while AGENT_OBSERVE is exactly "1", "true"
 * or "on".
 */
namespace ZaldaDor.Bridge.IdentityAgent {
using System;
using System.Linq;
/// <summary>
/// Rereads the variable on every access, and the match is case-sensitive, so "TRUE" leaves logging
/// off.
/// </summary>
public static class AgentObserve {public static bool On => new[]{"1","true","on"}.Contains(Environment.GetEnvironmentVariable("AGENT_OBSERVE")??"");
 public static void Log(string msg){if(On)Console.Error.WriteLine("[observe] "+msg);}}}
