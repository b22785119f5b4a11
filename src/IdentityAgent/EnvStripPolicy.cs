/*
 * Removes entries from an environment dictionary in place: names listed in Strip and, while
 * Pattern is on, credential-like names, unless Keep lists them.
 */
namespace ZaldaDor.Bridge.IdentityAgent {
using System;
using System.Collections.Generic;
// Drop host credentials from a managed tool's env by default. An explicit allowlist.
public sealed class EnvStripPolicy{public HashSet<string> Keep{get;init;}=new(StringComparer.OrdinalIgnoreCase);
 public HashSet<string> Strip{get;init;}=new(StringComparer.OrdinalIgnoreCase);public bool Pattern{get;init;}=true;
 /// <summary>
 /// Substring match is case-insensitive, so unrelated names such as KEYBOARD_LAYOUT also count and
 /// are removed unless listed in Keep.
 /// </summary>
 static bool IsCredential(string k)=>k.StartsWith("ZALDADOR_",StringComparison.OrdinalIgnoreCase)||k.Contains("KEY",StringComparison.OrdinalIgnoreCase)
   ||k.Contains("SECRET",StringComparison.OrdinalIgnoreCase)||k.Contains("TOKEN",StringComparison.OrdinalIgnoreCase)
   ||k.Contains("PASSWORD",StringComparison.OrdinalIgnoreCase)||k.Contains("CREDENTIAL",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Keys are gathered first and removed afterwards, since removing while enumerating env.Keys would
 /// break the loop.
 /// </summary>
 public void Apply(IDictionary<string,string> env){var rm=new List<string>();
   foreach(var k in env.Keys) if(!Keep.Contains(k)&&(Strip.Contains(k)||(Pattern&&IsCredential(k)))) rm.Add(k);
   foreach(var k in rm) env.Remove(k);}}
}
