/*
 * Sends encrypted memory traffic to a remote service over HTTP. Capture posts events without
 * waiting; RecallAsync and ToolAsync post a request, then decrypt and parse the reply. Each call
 * reads one options snapshot and stops early when memory is disabled or the identity or endpoint
 * is blank. Payloads are versioned JSON with a UTC timestamp, encrypted with a shared key that the
 * agent fetches for the current 15-minute window and that is cached per identity and window.
 * Failures become empty or error results instead of exceptions.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaldaDor.Bridge.Llm.Memory
{
    internal sealed class DetimmClient
    {
        private readonly IHttpClientFactory _httpFactory;
        private readonly MemoryCaptureOptions _options;
        private readonly Client _agent;
        /// <summary>
        /// Starts at -1, which never equals a window computed after 1970, so the first lookup
        /// always fetches.
        /// </summary>
        private long _cachedKgt = -1;
        private string _cachedAsk = string.Empty;
        private string _cachedIdentity = string.Empty;
        /// <summary>
        /// Guards the identity/window/key set so a reader never sees one field updated without the
        /// others.
        /// </summary>
        private readonly object _askLock = new object();

        public DetimmClient(
            IHttpClientFactory httpFactory,
            MemoryCaptureOptions options,
            Client agent)
        {
            _httpFactory = httpFactory;
            _options = options;
            _agent = agent;
        }

        /// <summary>
        /// Returns at once. The work runs on the thread pool and every failure is swallowed, so the
        /// caller learns nothing about delivery.
        /// </summary>
        public void Capture(
            string callerIdentity,
            string sessionId,
            string reqId,
            string kind,
            string payload)
        {
            // Taken before the task starts, so the background work uses this identity and endpoint
            // even if options change meanwhile.
            var snap = _options.CurrentSnapshot();
            if (!snap.Enabled) return;
            if (string.IsNullOrWhiteSpace(snap.DetimmIdentity) ||
                string.IsNullOrWhiteSpace(snap.DetimmEndpoint)) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    // Anonymous property names become the JSON keys as written, so renaming a
                    // parameter changes the wire format.
                    var innerJson = JsonSerializer.Serialize(new
                    {
                        v = 1,
                        callerIdentity,
                        sessionId,
                        reqId,
                        kind,
                        payload,
                        ts = DateTimeOffset.UtcNow.ToString("O"),
                    });

                    var cipher = await EncryptToDetimmAsync(snap.DetimmIdentity, innerJson)
                        .ConfigureAwait(false);
                    // An empty cipher means the key fetch or the encryption failed, and nothing is
                    // sent.
                    if (string.IsNullOrEmpty(cipher)) return;

                    var client = _httpFactory.CreateClient();
                    client.Timeout = TimeSpan.FromSeconds(8);

                    using var content = new StringContent(cipher, Encoding.UTF8, "text/plain");
                    // The response is disposed unread and its status is not checked.
                    using var _ = await client.PostAsync(
                        snap.DetimmEndpoint + "/capture", content)
                        .ConfigureAwait(false);
                }
                catch { /* fire-and-forget */ }
            });
        }

        /// <summary>
        /// Returns RecallResult.Empty when memory is disabled, unconfigured, the query is blank, or
        /// any step fails or throws, including cancellation.
        /// </summary>
        public async Task<RecallResult> RecallAsync(
            string callerIdentity,
            string sessionId,
            string query,
            int? topK = null,
            TimeSpan? timeout = null,
            CancellationToken ct = default)
        {
            var snap = _options.CurrentSnapshot();
            if (!snap.Enabled) return RecallResult.Empty;
            if (string.IsNullOrWhiteSpace(snap.DetimmIdentity) ||
                string.IsNullOrWhiteSpace(snap.DetimmEndpoint)) return RecallResult.Empty;
            if (string.IsNullOrWhiteSpace(query)) return RecallResult.Empty;

            try
            {
                var inner = new Dictionary<string, object?>
                {
                    ["v"] = 1,
                    ["callerIdentity"] = callerIdentity,
                    ["sessionId"] = sessionId,
                    ["kind"] = "RECALL",
                    ["query"] = query,
                    ["ts"] = DateTimeOffset.UtcNow.ToString("O"),
                };
                // Only a positive value is sent. For example, null, 0 or -3 leave the topK key out
                // of the request.
                if (topK.HasValue && topK.Value > 0) inner["topK"] = topK.Value;
                var innerJson = JsonSerializer.Serialize(inner);

                var cipher = await EncryptToDetimmAsync(snap.DetimmIdentity, innerJson)
                    .ConfigureAwait(false);
                if (string.IsNullOrEmpty(cipher)) return RecallResult.Empty;

                var client = _httpFactory.CreateClient();
                client.Timeout = timeout ?? TimeSpan.FromSeconds(8);

                using var content = new StringContent(cipher, Encoding.UTF8, "text/plain");
                using var resp = await client.PostAsync(
                    snap.DetimmEndpoint + "/recall", content, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return RecallResult.Empty;

                // Trimmed before the emptiness check, so a whitespace-only body counts as empty.
                var replyEnvelope = (await resp.Content.ReadAsStringAsync(ct)
                    .ConfigureAwait(false))?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(replyEnvelope)) return RecallResult.Empty;

                var replyPlain = await DecryptFromDetimmAsync(snap.DetimmIdentity, replyEnvelope)
                    .ConfigureAwait(false);
                if (string.IsNullOrEmpty(replyPlain)) return RecallResult.Empty;

                // The decrypted reply may still be wrapped in a BODY envelope.
                // Peel one layer here so ParseRecallReply sees the actual reply JSON.
                return ParseRecallReply(TryPeelBody(replyPlain));
            }
            catch { return RecallResult.Empty; }
        }

        /// <summary>
        /// Never throws. Every failure becomes an error result whose Content is a message
        /// describing the step that failed.
        /// </summary>
        public async Task<ToolResult> ToolAsync(
            string callerIdentity,
            string sessionId,
            string toolName,
            JsonElement toolArgs,
            TimeSpan? timeout = null,
            CancellationToken ct = default)
        {
            var snap = _options.CurrentSnapshot();
            if (!snap.Enabled) return ToolResult.ErrorOf("memory disabled");
            if (string.IsNullOrWhiteSpace(snap.DetimmIdentity) ||
                string.IsNullOrWhiteSpace(snap.DetimmEndpoint))
                return ToolResult.ErrorOf("DETIMM not configured");

            try
            {
                // toolArgs is a JsonElement, so it is embedded as nested JSON rather than as a
                // quoted string.
                var innerJson = JsonSerializer.Serialize(
                    new
                    {
                        v = 1,
                        callerIdentity,
                        sessionId,
                        kind = "TOOL",
                        toolName,
                        toolArgs,
                        ts = DateTimeOffset.UtcNow.ToString("O"),
                    });

                var cipher = await EncryptToDetimmAsync(snap.DetimmIdentity, innerJson)
                    .ConfigureAwait(false);
                if (string.IsNullOrEmpty(cipher)) return ToolResult.ErrorOf("encrypt-to-detimm failed");

                var client = _httpFactory.CreateClient();
                // The default of 15 seconds is longer than the 8 seconds used by the other calls.
                client.Timeout = timeout ?? TimeSpan.FromSeconds(15);

                using var content = new StringContent(cipher, Encoding.UTF8, "text/plain");
                using var resp = await client.PostAsync(
                    snap.DetimmEndpoint + "/tool", content, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return ToolResult.ErrorOf($"DETIMM /tool returned {(int)resp.StatusCode}");

                var replyEnv = (await resp.Content.ReadAsStringAsync(ct)
                    .ConfigureAwait(false))?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(replyEnv)) return ToolResult.ErrorOf("empty reply");
                var replyPlain = await DecryptFromDetimmAsync(snap.DetimmIdentity, replyEnv)
                    .ConfigureAwait(false);
                if (string.IsNullOrEmpty(replyPlain)) return ToolResult.ErrorOf("decrypt-from-detimm failed");
                return ParseToolReply(TryPeelBody(replyPlain));
            }
            catch (Exception ex)
            {
                // Includes the exception type, for example "DETIMM /tool exception:
                // TaskCanceledException: ..." when the timeout elapses.
                return ToolResult.ErrorOf("DETIMM /tool exception: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ---- crypto ----

        private async Task<string> EncryptToDetimmAsync(
            string detimmIdentity, string plaintext)
        {
            // Returns an empty string when no key is available or encryption throws, and callers
            // treat empty as failure.
            long kgt = CurrentKgt();
            var ask = await GetOrFetchDetimmAskAsync(detimmIdentity, kgt)
                .ConfigureAwait(false);
            if (string.IsNullOrEmpty(ask)) return string.Empty;
            try
            {
                return await _agent.EncryptMessageUsingSharedKeyAsync(
                    detimmIdentity, plaintext, ask).ConfigureAwait(false);
            }
            catch { return string.Empty; }
        }

        private async Task<string> DecryptFromDetimmAsync(string detimmIdentity, string ciphertext)
        {
            // The window is recomputed here, so if a 15-minute boundary passed after encryption,
            // the reply is decrypted with the next window's key.
            long kgt = CurrentKgt();
            var ask = await GetOrFetchDetimmAskAsync(detimmIdentity, kgt)
                .ConfigureAwait(false);
            if (string.IsNullOrEmpty(ask)) return string.Empty;
            try
            {
                return await _agent.DecryptMessageUsingSharedKeyAsync(
                    ciphertext, ask, isCombine: false).ConfigureAwait(false);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Holds a single cached key, valid only for its identity and window. The lock cannot span
        /// the await, so concurrent misses may each fetch, and the last to finish overwrites the cache.
        /// </summary>
        private async Task<string> GetOrFetchDetimmAskAsync(string detimmIdentity, long kgt)
        {
            // A hit needs the same window, the same identity and a non-empty key. Otherwise the
            // key is fetched outside the lock.
            lock (_askLock)
                if (_cachedKgt == kgt && _cachedIdentity == detimmIdentity && !string.IsNullOrEmpty(_cachedAsk))
                    return _cachedAsk;

            string ask;
            try
            {
                ask = await _agent.FetchAskAsync(detimmIdentity, kgt).ConfigureAwait(false);
            }
            catch { return string.Empty; }

            // Rejects an empty key or one starting with either checked prefix. Rejected keys are
            // not cached, so the next call fetches again.
            if (string.IsNullOrEmpty(ask) ||
                ask.StartsWith("-", StringComparison.Ordinal) ||
                ask.StartsWith("dGVsbDA=", StringComparison.Ordinal)) return string.Empty;

            // All three fields are written together so the check above never pairs one window's
            // key with another identity.
            lock (_askLock) { _cachedKgt = kgt; _cachedAsk = ask; _cachedIdentity = detimmIdentity; }
            return ask;
        }

        /// <summary>
        /// Minutes since the Unix epoch, rounded down to a multiple of 15. For example, 100 and 104
        /// both give 90, while 105 gives 105.
        /// </summary>
        private static long CurrentKgt()
        {
            var unix = (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMinutes;
            return unix - (unix % 15);
        }

        // ---- "BODY-envelope" peel ----
        // Cases:
        //  (a) input is the envelope JSON   -> return its BODY field value
        //  (b) anything else                -> return unchanged
        private static string TryPeelBody(string envelopeJson)
        {
            // Tries "BODY" before "body". A non-object root or a non-string BODY makes the parser
            // throw, and the input is returned unchanged; a JSON null BODY also returns the input.
            try
            {
                using var doc = JsonDocument.Parse(envelopeJson);
                if (doc.RootElement.TryGetProperty("BODY", out var b) ||
                    doc.RootElement.TryGetProperty("body", out b))
                {
                    return b.GetString() ?? envelopeJson;
                }
            }
            catch { }
            return envelopeJson;
        }

        // ---- reply parsing ----

        private static RecallResult ParseRecallReply(string json)
        {
            // The list lives outside the try, so entries added before a malformed one are kept
            // when parsing aborts.
            var list = new List<RecallMemory>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("memories", out var arr) &&
                    arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var m in arr.EnumerateArray())
                    {
                        // A missing id becomes empty, but an id that is present and not a string
                        // throws and ends the loop.
                        var id = m.TryGetProperty("id", out var idEl) ? (idEl.GetString() ?? string.Empty) : string.Empty;
                        var text = m.TryGetProperty("text", out var tEl) ? (tEl.GetString() ?? string.Empty) : string.Empty;
                        double? score = null;
                        // Score is kept only for numbers, so "score":"0.9" leaves it null.
                        if (m.TryGetProperty("score", out var sEl) && sEl.ValueKind == JsonValueKind.Number)
                            score = sEl.GetDouble();
                        string? author = m.TryGetProperty("authorIdentity", out var aEl) ? aEl.GetString() : null;
                        string? ts     = m.TryGetProperty("ts", out var tsEl) ? tsEl.GetString() : null;
                        // Entries with missing or empty text are dropped, so the result can be
                        // empty even when the array is not.
                        if (!string.IsNullOrEmpty(text))
                            list.Add(new RecallMemory(id, text, score, author, ts));
                    }
                }
            }
            catch { }
            return new RecallResult(list);
        }

        /// <summary>
        /// A string result is returned unquoted and any other kind as raw JSON. For example,
        /// {"result":42} gives "42" and {"result":{"a":1}} gives {"a":1}.
        /// </summary>
        private static ToolResult ParseToolReply(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("result", out var r))
                {
                    return ToolResult.OkOf(r.ValueKind == JsonValueKind.String
                        ? (r.GetString() ?? string.Empty)
                        : r.GetRawText());
                }
            }
            catch { }
            // Reached both for invalid JSON and for a reply without a result field.
            return ToolResult.ErrorOf("DETIMM /tool reply missing 'result' field");
        }
    }
}
