using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZaldaDor.Bridge.IdentityAgent;

public sealed class AgentHostOptions {
  public string Bind { get; init; } = "127.0.0.1";
  public int Port { get; init; } = 8797;
  public string? RegistryUrl { get; init; }
  public string? MyUrl { get; init; }
  public string[] Capabilities { get; init; } = Array.Empty<string>();
  public string? EmailHash { get; init; }
  public bool HostEnabled { get; init; } = true;
}

// A host agent: a single daemon an identity can run that (a) registers its listen-URL in the
// registry so peers can reach it without knowing its address, and (b) exposes this host's capabilities as
// an authenticated HTTP control surface.
//
// Transport: a plain HTTP POST to the peer's advertised URL. FetchSharedKeyDirectWithKgtAsync derives a
// shared key; the request body is sent encrypted under that key, and the reply is encrypted back the same way.
//
// Endpoint: POST {url}/api/control, JSON body {"sender":"<peer-identity>","cipher":"<aes-encrypted envelope>"}.
// Decrypted envelope: {"action":"invoke","tool":"...","message":"...","sessionId":"..."} or
//                     {"action":"reconnect","sessionId":"..."}. Reply: {"sessionId":"...","reply":"..."}
//                     or {"history":[...]} for reconnect — all encrypted under the same shared key.
public sealed class AgentHost {
  readonly Client _client;
  readonly SessionManager _mgr;
  /// <summary>
  /// This one client, with its 3-minute timeout, serves both registry calls and outbound peer
  /// POSTs.
  /// </summary>
  readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
  readonly RegistryClient _registry;

  public AgentHost(Client client, SessionManager mgr) {
    _client = client; _mgr = mgr;
    _registry = new RegistryClient(client, _http);
  }

  public string Identity => _client.Name;

  // Register our listen-URL, then serve the control endpoint until ct is cancelled.
  public async Task RunAsync(AgentHostOptions opt, CancellationToken ct = default) {
    // Registration runs only when both URLs are set. A failed registration is only logged, and the
    // server still starts.
    if (!string.IsNullOrEmpty(opt.RegistryUrl) && !string.IsNullOrEmpty(opt.MyUrl)) {
      var reg = await _registry.RegisterAsync(opt.RegistryUrl, opt.MyUrl, opt.Capabilities, opt.EmailHash, opt.HostEnabled).ConfigureAwait(false);
      Console.WriteLine($"[agenthost] register on {opt.RegistryUrl}: ok={reg.Ok} status={reg.StatusCode} {reg.Response}");
    }
    var b = WebApplication.CreateBuilder();
    b.Logging.ClearProviders();
    b.WebHost.UseUrls($"http://{opt.Bind}:{opt.Port}");
    var app = b.Build();

    app.MapGet("/api/agentinfo", () => Results.Ok(new { name = _client.Name }));
    app.MapPost("/api/control", HandleControlAsync);

    Console.WriteLine($"[agenthost] {_client.Name} listening on http://{opt.Bind}:{opt.Port}");
    await app.StartAsync(ct).ConfigureAwait(false);
    // Keeps the host alive until ct is cancelled. Cancellation is the normal way out and leads to
    // a graceful StopAsync.
    try { await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false); } catch (OperationCanceledException) { /* normal shutdown */ }
    await app.StopAsync().ConfigureAwait(false);
  }

  async Task<IResult> HandleControlAsync(HttpRequest req) {
    // Case-insensitive binding lets the lowercase "sender"/"cipher" JSON fill the Sender/Cipher
    // record.
    var body = await JsonSerializer.DeserializeAsync<Wire>(req.Body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }).ConfigureAwait(false);
    if (body is null || string.IsNullOrEmpty(body.Sender) || string.IsNullOrEmpty(body.Cipher))
      return Results.BadRequest(new { error = "sender and cipher required" });
    var shared = await _client.FetchSharedKeyDirectWithKgtAsync(body.Sender).ConfigureAwait(false);
    // The shared key is looked up by the claimed sender. A sender with no key cannot get past this
    // point.
    if (string.IsNullOrEmpty(shared?.Key)) return Results.Json(new { error = "no shared key to sender" }, statusCode: 401);
    string plain;
    try {
      var dec = await _client.DecryptMessageUsingSharedKeyAsync(body.Cipher, shared.Key!).ConfigureAwait(false);
      // A decrypted result that starts with "Error" is treated as a failure, the same as an empty
      // result.
      if (string.IsNullOrEmpty(dec) || dec.StartsWith("Error")) return Results.Json(new { error = "decrypt failed" }, statusCode: 401);
      plain = Unwrap(dec);
    } catch { return Results.Json(new { error = "decrypt threw" }, statusCode: 401); }
    string reply;
    try {
      using var doc = JsonDocument.Parse(plain);
      var root = doc.RootElement;
      // A missing action becomes "", which falls through to the "unknown action" reply.
      var action = root.TryGetProperty("action", out var a) ? a.GetString() : "";
      switch (action) {
        case "invoke": {
          var tool = root.TryGetProperty("tool", out var t) ? t.GetString()! : "";
          var msg = root.TryGetProperty("message", out var m) ? m.GetString()! : "";
          // With no sessionId, a fresh session is created and owned by this sender, so the owner
          // check below passes for it.
          var sid = root.TryGetProperty("sessionId", out var s) && !string.IsNullOrEmpty(s.GetString()) ? s.GetString()! : _mgr.CreateSession(tool, body.Sender, "", "");
          // Stops one peer from driving another peer's session by guessing or reusing its id.
          if (_mgr.OwnerOf(sid) != body.Sender) throw new UnauthorizedAccessException("session belongs to another sender");
          var replyText = await _mgr.SendAsync(sid, msg).ConfigureAwait(false);
          reply = JsonSerializer.Serialize(new { sessionId = sid, reply = replyText });
          break;
        }
        case "reconnect": {
          var sid = root.TryGetProperty("sessionId", out var s) ? s.GetString()! : "";
          // The same ownership rule applies to reading history as to invoking.
          if (_mgr.OwnerOf(sid) != body.Sender) throw new UnauthorizedAccessException("session belongs to another sender");
          var hist = _mgr.Reconnect(sid);
          reply = JsonSerializer.Serialize(new { history = hist.Select(x => new { role = x.Role, content = x.Content }) });
          break;
        }
        default: reply = JsonSerializer.Serialize(new { error = "unknown action" }); break;
      }
    } catch (Exception ex) { reply = JsonSerializer.Serialize(new { error = ex.Message }); }
    // Success and error replies alike go back encrypted under the sender's shared key with status
    // 200.
    var wrappedReply = await _client.EncryptMessageUsingSharedKeyAsync(body.Sender, reply, shared.Key!).ConfigureAwait(false);
    return Results.Text(wrappedReply, "text/plain");
  }

  // Outbound agent-to-agent invoke: resolve the peer's advertised URL from the
  // registry, then authenticated POST (KGT + shared key, exactly like HandleControlAsync) to
  // {peerUrl}/api/control, unwrapping and decrypting the reply back into plain JSON. Returns
  // the raw reply JSON (e.g. {"sessionId":...,"reply":...} or {"error":...}) or null on any
  // transport/auth/decrypt failure.
  public async Task<string?> SendToPeerAsync(string registryUrl, string peerName, string tool, string message, string? sessionId = null, CancellationToken ct = default) {
    var entry = await _registry.QueryByNameAsync(registryUrl, peerName, ct).ConfigureAwait(false);
    if (string.IsNullOrEmpty(entry)) return null;
    // The registry entry is JSON; its "url" is where the peer listens.
    string peerUrl;
    try {
      using var doc = JsonDocument.Parse(entry);
      peerUrl = doc.RootElement.GetProperty("url").GetString()!;
    } catch { return null; }
    var peerIdentity = await _registry.DiscoverRegistryIdentityAsync(peerUrl, ct).ConfigureAwait(false);
    // Used when the peer's URL does not yield an identity. The key below must match the identity
    // the peer decrypts with.
    peerIdentity ??= peerName; // fall back to the name the peer was looked up by
    var shared = await _client.FetchSharedKeyDirectWithKgtAsync(peerIdentity).ConfigureAwait(false);
    if (string.IsNullOrEmpty(shared?.Key)) return null;
    // A null sessionId is serialized as null, and the peer then starts a new session.
    var envelope = JsonSerializer.Serialize(new { action = "invoke", tool, message, sessionId });
    var cipher = await _client.EncryptMessageUsingSharedKeyAsync(peerIdentity, envelope, shared.Key!).ConfigureAwait(false);
    var body = JsonSerializer.Serialize(new { sender = _client.Name, cipher });
    string replyCipher;
    try {
      var resp = await _http.PostAsync(peerUrl.TrimEnd('/') + "/api/control", new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
      if (!resp.IsSuccessStatusCode) return null;
      replyCipher = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    } catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested)) { return null; }
    var replyPlain = await _client.DecryptMessageUsingSharedKeyAsync(replyCipher, shared.Key!).ConfigureAwait(false);
    // The peer's reply is unwrapped the same way as inbound payloads before it is returned as
    // plain JSON.
    return string.IsNullOrEmpty(replyPlain) || replyPlain.StartsWith("Error") ? null : Unwrap(replyPlain);
  }

  // Decrypted payloads may come wrapped in {"BODY":"..."}. Unwrap to the inner string
  // so downstream JSON sees the real payload.
  internal static string Unwrap(string envelope) {
    try {
      using var d = JsonDocument.Parse(envelope);
      // A BODY that is not a string makes GetString throw. The catch then returns the input
      // unchanged.
      if (d.RootElement.TryGetProperty("BODY", out var b)) return b.GetString()!;
    } catch { /* not an envelope; pass through */ }
    return envelope;
  }

  sealed record Wire(string Sender, string Cipher);
}
