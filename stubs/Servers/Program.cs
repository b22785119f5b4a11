// STAND-IN servers for what the Bridge talks to and cannot be had here: the agent registry, the
// DETIMM memory service and the LLM upstreams, all on one port of 127.0.0.1.
// dotnet run --project stubs/Servers -- [--port 8790] [--registry-identity ID] [--detimm-identity ID]
using ZaldaDor.StubServers;

string Flag(string name, string fallback)
{
    var i = Array.IndexOf(args, "--" + name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

var app = StubHost.Build(
    $"http://127.0.0.1:{Flag("port", "8790")}",
    Flag("registry-identity", StubHost.DefaultRegistryIdentity),
    Flag("detimm-identity", StubHost.DefaultDetimmIdentity));
await app.RunAsync();
