/*
 * Picks a run mode from the first argument. "agenthost" runs the agent host with a token that
 * Ctrl+C or SIGTERM cancels, "llm" builds and runs the HTTP relay, and anything else prints usage
 * and exits with 2. Both modes read --name value switches into a lookup where a repeated switch
 * keeps every value and single-valued settings take the last one.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZaldaDor.Bridge;
using ZaldaDor.Bridge.IdentityAgent;
using ZaldaDor.Bridge.Llm.Config;
using ZaldaDor.Bridge.Llm.Forwarder;
using ZaldaDor.Bridge.Llm.Memory;

using var cts = new CancellationTokenSource();
// Setting Cancel stops the runtime from ending the process at once, so the cancelled token lets
// the running code unwind and dispose.
Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
// Holding the registration with using keeps the handler active for the whole run; c.Cancel = true
// suppresses the default termination so the token drives shutdown instead.
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; cts.Cancel(); });
switch (args.FirstOrDefault())
{
    case "agenthost":
        // args[1..] drops the mode word, so "agenthost --identity a" hands ["--identity", "a"] to
        // the parser.
        await BridgeStart.RunAgentHostAsync(args[1..], cts.Token);
        return 0;
    case "llm":
        await BridgeStart.BuildLlmRelay(args[1..]).RunAsync();
        return 0;
    default:
        Console.Error.WriteLine("usage: agenthost --identity ID --tool NAME=COMMAND... [--allow SENDER=TOOL...] [--bind --port --registry --my-url --capability --email-hash]");
        Console.Error.WriteLine("       llm --identity ID --router FILE [--bind --port --memory off|capture|harness|router --auto-inject --detimm-endpoint --detimm-identity --max-hops]");
        return 2;
}

namespace ZaldaDor.Bridge
{
    /// <summary>
    /// The two ways the Bridge runs: the agent host daemon, and the LLM relay in front of LlmForwarder.
    /// </summary>
    internal static class BridgeStart
    {
        /// <summary>
        /// One process connector per --tool NAME=COMMAND (the message is the last argument, the
        /// reply is stdout), the allow-list from --allow SENDER=TOOL or the built-in default.
        /// </summary>
        public static Task RunAgentHostAsync(string[] args, CancellationToken ct)
        {
            var a = Parse(args);
            var client = new Client(Required(a, "identity"));
            // Select is lazy: the connectors are built when SessionManager turns them into a
            // dictionary keyed by name, where a repeated tool name throws.
            var connectors = a["tool"].Select(Pair).Select(t =>
            {
                // The command is split on spaces with no quoting rules. For example,
                // "echo=/bin/echo -n" gives ["/bin/echo", "-n"], so each request runs /bin/echo
                // with -n and then the message as one argument.
                var command = t.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return new ProcessAgentConnector(new ProcessRecipe
                {
                    Name = t.Key,
                    Ownership = SessionOwnership.Bridge,
                    Build = req => (command[0], [.. command[1..], req.Message]),
                    ParseReply = stdout => stdout.TrimEnd(),
                });
            });
            // Any --allow value switches to the allow-list interceptor, and whichever is chosen is
            // the only interceptor the session manager gets.
            IInterceptor authz = a["allow"].Any()
                ? new AllowListAuthzInterceptor(a["allow"].Select(Pair).Select(p => (p.Key, p.Value)))
                : new DefaultAllowInterceptor("default");
            var defaults = new AgentHostOptions();
            var host = new AgentHost(client, new SessionManager(connectors, [authz]));
            return host.RunAsync(new AgentHostOptions
            {
                Bind = Last(a, "bind") ?? defaults.Bind,
                Port = int.Parse(Last(a, "port") ?? defaults.Port.ToString()),
                RegistryUrl = Last(a, "registry"),
                MyUrl = Last(a, "my-url"),
                Capabilities = a["capability"].ToArray(),
                EmailHash = Last(a, "email-hash"),
            }, ct);
        }

        /// <summary>
        /// POST /api/llm {"sender","shape","cipher"}: decrypts the request under the ASK with the
        /// sender, routes its model by --router, and streams the upstream answer back encrypted.
        /// </summary>
        public static WebApplication BuildLlmRelay(string[] args)
        {
            var a = Parse(args);
            var client = new Client(Required(a, "identity"));
            var router = RouterConfig.Load(Required(a, "router"));
            // An unknown --memory value throws here, before the web host is built.
            var memory = new MemoryCaptureOptions
            {
                Mode = (Last(a, "memory") ?? "off") switch
                {
                    "off" => MemoryMode.Off,
                    "capture" => MemoryMode.CaptureOnly,
                    "harness" => MemoryMode.HarnessRecall,
                    "router" => MemoryMode.RouterRecall,
                    var m => throw new ArgumentException($"--memory {m}: expected off, capture, harness or router"),
                },
                AutoInject = a["auto-inject"].Any(),
                DetimmEndpoint = Last(a, "detimm-endpoint") ?? "",
                DetimmIdentity = Last(a, "detimm-identity") ?? "",
            };
            // MaxHops keeps its default of 3 unless --max-hops is given; a value that is not a
            // number makes int.Parse throw.
            if (Last(a, "max-hops") is { } hops) memory.MaxHops = int.Parse(hops);
            var bind = Last(a, "bind") ?? "127.0.0.1";
            var port = Last(a, "port") ?? "8798";

            var b = WebApplication.CreateBuilder();
            b.Logging.ClearProviders();
            b.WebHost.UseUrls($"http://{bind}:{port}");
            b.Services.AddHttpClient();
            var app = b.Build();
            // The factory is resolved from the built container, so one HttpClient factory serves
            // both the forwarder and DetimmClient.
            var factory = app.Services.GetRequiredService<IHttpClientFactory>();
            var forwarder = new LlmForwarder(factory, memory, new DetimmClient(factory, memory, client));

            app.MapPost("/api/llm", async (HttpRequest req, CancellationToken ct) =>
            {
                LlmWire? w;
                // Property names match case-insensitively; malformed JSON is treated like a
                // missing field and answered with 400.
                try { w = await JsonSerializer.DeserializeAsync<LlmWire>(req.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, ct); }
                catch (JsonException) { w = null; }
                if (w is null || string.IsNullOrEmpty(w.Sender) || string.IsNullOrEmpty(w.Shape) || string.IsNullOrEmpty(w.Cipher))
                    return Results.BadRequest(new { error = "sender, shape and cipher required" });
                // The key is derived for the current key window between this identity and the
                // sender, and it is passed on to the forwarder for the reply.
                var shared = await client.FetchSharedKeyDirectWithKgtAsync(w.Sender);
                if (string.IsNullOrEmpty(shared?.Key)) return Results.Json(new { error = "no shared key to sender" }, statusCode: 401);
                var dec = await client.DecryptMessageUsingSharedKeyAsync(w.Cipher, shared.Key);
                // Decryption reports failure as text starting with "Error" rather than throwing,
                // so both checks are needed.
                if (string.IsNullOrEmpty(dec) || dec.StartsWith("Error")) return Results.Json(new { error = "decrypt failed" }, statusCode: 401);
                var body = AgentHost.Unwrap(dec);
                string? model;
                // A body that is not JSON, lacks "model" or has a non-string model falls through
                // to the 400 below.
                try { using var doc = JsonDocument.Parse(body); model = doc.RootElement.GetProperty("model").GetString(); }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { model = null; }
                if (string.IsNullOrEmpty(model)) return Results.BadRequest(new { error = "model required" });
                var upstream = router.Resolve(model, w.Shape);
                if (upstream is null) return Results.NotFound(new { error = $"no upstream for model '{model}' and shape '{w.Shape}'" });
                return await forwarder.ForwardAndStreamAsync(upstream, body, client, w.Sender, shared.Key, w.Shape, ct);
            });
            Console.WriteLine($"[llm] {client.Name} relaying on http://{bind}:{port}");
            return app;
        }

        /// <summary>
        /// Every token must begin with "--", and the next token is its value unless it also begins
        /// with "--", in which case the value is "true". For example, ["--port", "9000",
        /// "--auto-inject", "--tool", "a=b"] yields port→9000, auto-inject→true and tool→a=b.
        /// </summary>
        private static ILookup<string, string> Parse(string[] args)
        {
            var pairs = new List<(string Name, string Value)>();
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) throw new ArgumentException($"unexpected argument '{args[i]}'");
                var hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                pairs.Add((args[i][2..], hasValue ? args[++i] : "true"));
            }
            return pairs.ToLookup(p => p.Name, p => p.Value);
        }

        private static string? Last(ILookup<string, string> a, string name) => a[name].LastOrDefault();

        private static string Required(ILookup<string, string> a, string name)
            => Last(a, name) ?? throw new ArgumentException($"--{name} is required");

        private static KeyValuePair<string, string> Pair(string text)
        {
            // Splits at the first '=', so "x=a=b" gives x and a=b; a missing '=' or an empty name
            // throws.
            var eq = text.IndexOf('=');
            if (eq <= 0) throw new ArgumentException($"'{text}': expected NAME=VALUE");
            return new(text[..eq], text[(eq + 1)..]);
        }

        private sealed record LlmWire(string Sender, string Shape, string Cipher);
    }
}
