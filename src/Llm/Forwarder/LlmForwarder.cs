using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZaldaDor.Bridge.Llm.Config;
using ZaldaDor.Bridge.Llm.Memory;
using Microsoft.AspNetCore.Http;

namespace ZaldaDor.Bridge.Llm.Forwarder;

/// <summary>
/// Forwards a decrypted LLM request to an upstream HTTP endpoint and streams the
/// response back inside a <see cref="Results.Stream"/> body, as newline-terminated
/// encrypted base64 lines that the Bridge relays into the chunked response.
///
/// Scope:
/// - Pass-through: the decrypted body is assumed to be the upstream's native
///   request shape (Anthropic Messages, OpenAI chat/completions, etc.) — the
///   envelope wrapping/unwrapping lives upstream of this forwarder.
/// - Upstream auth comes from the configured upstream entry (<c>bearer</c>,
///   <c>x-api-key</c> or <c>none</c>), plus any extra configured headers.
/// - SSE-aware streaming: when upstream returns <c>content-type: text/event-stream</c>
///   the forwarder reads line-by-line and emits one encrypted chunk per
///   blank-line-terminated SSE event.
/// - Non-streaming responses are emitted as a single encrypted chunk.
///
/// Memory extension:
/// Every plaintext request and upstream response is captured to the DETIMM
/// cluster's chat log via <see cref="DetimmClient.Capture"/>. The capture
/// is a fire-and-forget trigger; never blocks or fails the user response. When
/// upstream returns non-200, the error body is still captured so the failure
/// shows up in recall.
///
/// On response streaming, the captured RESP-event payload is the concatenation
/// of every plaintext chunk emitted, byte-identical to the upstream body.
/// </summary>
internal sealed class LlmForwarder
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly MemoryCaptureOptions _memOptions;
    private readonly DetimmClient _detimm;

    public LlmForwarder(
        IHttpClientFactory httpFactory,
        MemoryCaptureOptions memOptions,
        DetimmClient detimm)
    {
        _httpFactory = httpFactory;
        _memOptions  = memOptions;
        _detimm      = detimm;
    }

    public Task<IResult> ForwardAndStreamAsync(
        UpstreamEntry upstream,
        string requestBody,
        Client agent,
        string userEmail,
        string sessionAsk,
        string shape,
        CancellationToken ct)
    {
        // Assign a per-request id that ties the REQ and RESP capture rows
        // together for the curator. We capture REQ synchronously BEFORE handing
        // off to the streaming closure so even if the response stream is
        // aborted by the client halfway through we still have the user's prompt
        // in the chat log.
        var reqId = Guid.NewGuid().ToString("N");
        // The options are read once into a snapshot so every decision for this request (capture,
        // mode, AutoInject, MaxHops) uses the same values even if configuration changes while the
        // response is still streaming.
        var memSnap = _memOptions.CurrentSnapshot();
        if (memSnap.Enabled)
        {
            // REQ is captured here, outside the streaming delegate, so the prompt is logged even
            // if the client drops the stream before any upstream work runs. reqId pairs this row
            // with the later RESP row.
            _detimm.Capture(userEmail, agent.Name, reqId, "REQ", requestBody);
        }

        // Mode dispatch: Mode 3 (RouterRecall) is implemented for Anthropic
        // shape only. For other shapes, a configured-RouterRecall request falls
        // back to Mode 2 (capture + optional autoInject) so operators don't get
        // request failures from a type-mismatched config.
        bool wantsRouter = memSnap.Enabled
            && memSnap.Mode == MemoryMode.RouterRecall
            && string.Equals(shape, "anthropic", StringComparison.OrdinalIgnoreCase);

        if (wantsRouter)
        {
            // Only RouterRecall with the "anthropic" shape reaches the sub-loop. Every other
            // combination, including memory disabled, goes to the pass-through path below.
            return ExecuteAnthropicMode3Async(upstream, requestBody, agent, userEmail, sessionAsk, reqId, memSnap, ct);
        }

        // This is reached only when RouterRecall is configured but the shape is not "anthropic".
        // It logs one line per such request and does not fail it.
        if (memSnap.Enabled && memSnap.Mode == MemoryMode.RouterRecall && !wantsRouter)
        {
            // Configured Mode 3 but the request shape doesn't match — note in
            // logs (one line per request) and fall through to the Mode 2 path.
            Console.WriteLine($"[memory] mode=RouterRecall + shape={shape}: router sub-loop not implemented for this shape; falling back to Mode 2 (capture + AutoInject if enabled).");
        }

        return ExecutePassThroughAsync(upstream, requestBody, agent, userEmail, sessionAsk, shape, reqId, memSnap, ct);
    }

    /// <summary>
    /// Pass-through path: forward the decrypted body as-is (with optional autoInject
    /// splice) and stream the upstream response. Modes 0/1/2, and Mode 3 for
    /// non-Anthropic shapes, all end up here.
    /// </summary>
    private Task<IResult> ExecutePassThroughAsync(
        UpstreamEntry upstream,
        string requestBody,
        Client agent,
        string userEmail,
        string sessionAsk,
        string shape,
        string reqId,
        MemoryCaptureOptions.Snapshot memSnap,
        CancellationToken ct)
    {
        // Results.Stream defers the delegate until the result is executed, so upstream calls,
        // AutoInject and the RESP capture all run after this method has returned. Exceptions
        // inside the delegate cannot reach the caller and are handled inside it.
        var stream = Results.Stream(
            async outStream =>
            {
                HttpResponseMessage? upstreamResp = null;
                try
                {
                    // AutoInject splice (Mode 2 + Mode 3 fallback):
                    // recall vector-similar memories from the cluster vault for
                    // this user and agent and append a system block to the
                    // outbound request, shape-appropriately spliced. Fail-soft
                    // — DETIMM/SQLite unavailability never blocks the user response.
                    var requestToUpstream = requestBody;
                    // AutoInject needs all three conditions. Capture-only modes never alter the
                    // outbound body, even with AutoInject set.
                    if (memSnap.Enabled
                        && memSnap.AutoInject
                        && (memSnap.Mode == MemoryMode.HarnessRecall || memSnap.Mode == MemoryMode.RouterRecall))
                    {
                        requestToUpstream = await ApplyAutoInjectAsync(
                            shape, requestBody, userEmail, agent.Name, ct).ConfigureAwait(false);
                    }

                    upstreamResp = await SendUpstreamAsync(upstream, requestToUpstream, ct);
                    // A non-success upstream status is not turned into an HTTP error. The upstream
                    // error body goes to the agent as an ordinary encrypted line, and the response
                    // status is whatever Results.Stream sets.
                    if (!upstreamResp.IsSuccessStatusCode)
                    {
                        var errBody = await upstreamResp.Content.ReadAsStringAsync(ct);
                        Console.WriteLine($"[LlmForwarder] upstream {upstream.Url} returned {(int)upstreamResp.StatusCode}: {errBody}");
                        await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk, errBody, ct);

                        if (memSnap.Enabled)
                        {
                            // Capture the upstream's error body too — the curator
                            // can prune deliberately, but "did this happen?" is
                            // a meaningful recall question.
                            _detimm.Capture(userEmail, agent.Name, reqId, "RESP", errBody);
                        }
                        // Returning here skips the success-path capture, so a failed call yields
                        // exactly one RESP row, holding the error body.
                        return;
                    }

                    var contentType = upstreamResp.Content.Headers.ContentType?.MediaType ?? string.Empty;
                    var isSse = contentType.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase);

                    // SendUpstreamAsync uses ResponseHeadersRead, so this stream pulls the body
                    // from the network as it is read. upstreamResp stays alive until the finally
                    // block disposes it.
                    await using var upStream = await upstreamResp.Content.ReadAsStreamAsync(ct);

                    // Tee the captured response into a buffer that emits to
                    // the encrypted output AND accumulates the plaintext, so we
                    // can submit one RESP-event blob to the cluster after the
                    // stream completes. SSE responses are small relative to
                    // most chat history; full-buffer capture is acceptable.
                    var captureBuffer = memSnap.Enabled ? new StringBuilder() : null;

                    // Only a "text/event-stream" media type (case-insensitive) is relayed per
                    // event. Any other type, including a missing header, is buffered whole and
                    // sent as one encrypted line.
                    if (isSse)
                    {
                        await PumpSseAsync(upStream, outStream, agent, userEmail, sessionAsk, captureBuffer, ct);
                    }
                    else
                    {
                        using var reader = new StreamReader(upStream, Encoding.UTF8);
                        var body = await reader.ReadToEndAsync(ct);
                        captureBuffer?.Append(body);
                        await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk, body, ct);
                    }

                    // captureBuffer is non-null only when capture was enabled in the snapshot.
                    // RESP is logged only after the last line has been written, so an aborted
                    // stream logs no RESP.
                    if (captureBuffer != null)
                    {
                        _detimm.Capture(userEmail, agent.Name, reqId, "RESP", captureBuffer.ToString());
                    }
                }
                catch (OperationCanceledException)
                {
                    // Client cancelled. Stream already closed; nothing to do.
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[LlmForwarder] forward threw: {ex.GetType().Name}: {ex.Message}");
                    // An exception inside the streaming loop may already have
                    // written partial output. Just log + close.
                }
                finally
                {
                    upstreamResp?.Dispose();
                }
            },
            contentType: "text/event-stream");

        // No asynchronous work happens before the delegate runs, so the Task is already complete.
        return Task.FromResult(stream);
    }

    /// <summary>
    /// AutoInject: ask DETIMM for the top-K memories matching the last user
    /// message, render them as a provider-shape-appropriate block, and splice
    /// that block into the outbound request. On any failure (DETIMM down,
    /// SQLite locked, JSON shape we don't recognize), returns the original
    /// request body unchanged so the user's turn still goes through.
    /// </summary>
    private async Task<string> ApplyAutoInjectAsync(
        string shape,
        string requestBody,
        string callerIdentity,
        string sessionId,
        CancellationToken ct)
    {
        // Any exception in extraction, recall or splicing makes this method return the untouched
        // body, so AutoInject can only add to a request and never block it.
        try
        {
            // Pull the last user text out per shape. For Anthropic and OpenAI
            // chat we walk the messages array; for Responses we read input
            // (string or array of input items).
            string lastUserText = shape.ToLowerInvariant() switch
            {
                "anthropic" => AnthropicRequestEditor.ExtractLastUserText(requestBody),
                "openai"    => ExtractOpenAiChatLastUserText(requestBody),
                "responses" => ExtractOpenAiResponsesLastUserText(requestBody),
                _ => string.Empty
            };

            // Without user text there is nothing to query with, so recall is skipped entirely.
            // This also covers message content sent as an array of parts, which the extractors do
            // not read.
            if (string.IsNullOrWhiteSpace(lastUserText))
                return requestBody;

            // The call sites pass the user email as callerIdentity and the agent name as
            // sessionId, so recall is scoped per user and agent. At most 5 memories are requested.
            var recall = await _detimm.RecallAsync(callerIdentity, sessionId, lastUserText, topK: 5, ct: ct)
                .ConfigureAwait(false);

            if (recall.IsEmpty) return requestBody;

            var systemBlockText = FormatMemoriesAsSystemBlock(recall);
            if (string.IsNullOrEmpty(systemBlockText)) return requestBody;

            // The splice target per shape is the Anthropic system field, the first OpenAI chat
            // system message, or the Responses "instructions" string.
            return shape.ToLowerInvariant() switch
            {
                "anthropic" => AnthropicRequestEditor.Apply(requestBody, systemBlockText, null, null, null),
                "openai"    => SpliceOpenAiChatSystem(requestBody, systemBlockText),
                "responses" => SpliceOpenAiResponsesInstructions(requestBody, systemBlockText),
                _ => requestBody
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[autoInject] splice threw {ex.GetType().Name}: {ex.Message}; forwarding original request");
            return requestBody;
        }
    }

    /// <summary>
    /// Mode 3 (RouterRecall): wraps the upstream-call-as-sub-loop. The agent
    /// sees ONE response per outer invocation regardless of how many recall
    /// turns happened internally.
    ///
    /// Algorithm (Anthropic shape only — dispatcher above guarantees this):
    ///   1. Build the modified request: splice the priming prompt (plus any
    ///      auto-injected memories) into system and inject the recall_memory
    ///      tool schema into tools.
    ///   2. POST to upstream non-streaming. Parse the Anthropic Messages response.
    ///   3. Inspect stop_reason + tool_use blocks. If a non-memory tool is
    ///      present in the response → break out of the sub-loop (final-answer
    ///      path). If the response is memory-only:
    ///        a. Service each tool_use against DETIMM.
    ///        b. Build assistant+tool_result two-message continuation.
    ///        c. Re-POST.
    ///        d. If hops reach MaxHops: do one last POST and return whatever it gives.
    ///   4. Emit the final response as one encrypted chunk, so the wire format
    ///      the agent sees carries no router-specific framing.
    ///
    /// Streaming: the sub-loop's own POSTs are non-streaming regardless of
    /// whether the agent asked for SSE.
    /// </summary>
    private Task<IResult> ExecuteAnthropicMode3Async(
        UpstreamEntry upstream,
        string requestBody,
        Client agent,
        string userEmail,
        string sessionAsk,
        string reqId,
        MemoryCaptureOptions.Snapshot memSnap,
        CancellationToken ct)
    {
        // The body is written only after the whole sub-loop has finished. The agent receives
        // either a single encrypted line or none at all.
        var stream = Results.Stream(
            async outStream =>
            {
                try
                {
                    // 1. Fetch initial recall memories for AutoInject into the priming block.
                    string memoriesBlock = string.Empty;
                    // In this mode recall runs only when AutoInject is set. The priming prompt is
                    // injected either way.
                    if (memSnap.AutoInject)
                    {
                        var lastUser = AnthropicRequestEditor.ExtractLastUserText(requestBody);
                        if (!string.IsNullOrWhiteSpace(lastUser))
                        {
                            var recall = await _detimm.RecallAsync(userEmail, agent.Name, lastUser, topK: 5, ct: ct)
                                .ConfigureAwait(false);
                            if (!recall.IsEmpty)
                                memoriesBlock = FormatMemoriesAsSystemBlock(recall);
                        }
                    }

                    // 2. Build the initial modified request.
                    string currentBody = AnthropicRequestEditor.Apply(
                        requestBody,
                        BuildPrimingPlusMemoriesBlock(memSnap.MemoryPrimingPrompt, memoriesBlock),
                        new[] { AnthropicRequestEditor.BuildRecallMemoryTool() },
                        false,  // keeps parallel=true; memory tools are parallelizable internally too
                        null);

                    string? finalResponseJson = null;
                    int hop = 0;
                    // hop counts completed memory-only rounds. With MaxHops = 3 there are at most
                    // 3 loop POSTs plus the one extra POST below, 4 in all. With MaxHops = 0 the
                    // loop is skipped and only the extra POST is made.
                    while (hop < memSnap.MaxHops)
                    {
                        string responseJson;
                        try
                        {
                            // An upstream failure at any hop ends the request with a fixed error
                            // JSON rather than the upstream body. That error body is also the RESP
                            // capture.
                            responseJson = await PostAnthropicNonStreamingAsync(upstream, currentBody, ct)
                                .ConfigureAwait(false);
                        }
                        catch (Exception exUp)
                        {
                            Console.WriteLine($"[mode3] hop {hop}: upstream POST failed: {exUp.GetType().Name}: {exUp.Message}");
                            await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk,
                                "{\"error\":\"upstream_failed\"}", ct).ConfigureAwait(false);
                            if (memSnap.Enabled)
                            {
                                _detimm.Capture(userEmail, agent.Name, reqId, "RESP", "{\"error\":\"upstream_failed\"}");
                            }
                            return;
                        }

                        var inspection = AnthropicRequestEditor.InspectResponse(responseJson, memSnap.MemoryToolNames);

                        // Anything that is not purely memory tool calls counts as final, including
                        // a plain text answer or a response with no parseable assistant content.
                        // The null check also makes the Value access below valid.
                        if (!inspection.IsMemoryOnly || inspection.AssistantContent == null)
                        {
                            // Final-answer path: emit and exit.
                            finalResponseJson = responseJson;
                            Console.WriteLine($"[mode3] hop {hop}: non-memory-only turn detected; returning to caller.");
                            break;
                        }

                        // Memory-only path: service each tool call via DETIMM, build continuation.
                        Console.WriteLine($"[mode3] hop {hop}: memory-only turn with {inspection.ToolUses.Count} tool call(s); servicing via DETIMM.");
                        // Tool calls are serviced one at a time, in the order the model emitted
                        // them. Each result is paired with its tool_use id so the continuation can
                        // match result to call.
                        var results = new List<(string ToolUseId, ToolResult Result)>(inspection.ToolUses.Count);
                        foreach (var tu in inspection.ToolUses)
                        {
                            var tr = await _detimm.ToolAsync(
                                userEmail, agent.Name, tu.Name, tu.Input, ct: ct).ConfigureAwait(false);
                            results.Add((tu.Id, tr));
                        }

                        var toolResultContent = AnthropicRequestEditor.BuildToolResultContent(results);
                        // The continuation appends the assistant turn verbatim, then a user turn
                        // carrying the tool_result blocks. The model expects the results
                        // immediately after its tool_use turn. System and tools were already
                        // spliced into currentBody and are left as they are.
                        currentBody = AnthropicRequestEditor.Apply(
                            currentBody,
                            null,
                            null,
                            null,
                            new[]
                            {
                                (AnthropicRequestEditor.StringElement("assistant"), inspection.AssistantContent.Value),
                                (AnthropicRequestEditor.StringElement("user"),      toolResultContent)
                            });

                        hop++;
                    }

                    // Out of loop: either we have a final-answer response, or we
                    // hit MaxHops and should surface whatever last response we
                    // have so the agent doesn't hang waiting for an answer.
                    if (finalResponseJson == null)
                    {
                        Console.WriteLine($"[mode3] MaxHops={memSnap.MaxHops} exhausted while still on memory-only turns; returning last response anyway.");
                        // Do one more POST and let whatever it returns through,
                        // even if still memory-only, so the agent gets a definite
                        // answer rather than a hang.
                        try
                        {
                            // This response is passed through even if it is another memory-only
                            // tool_use turn, so the agent may receive unserviced recall_memory
                            // calls.
                            finalResponseJson = await PostAnthropicNonStreamingAsync(upstream, currentBody, ct)
                                .ConfigureAwait(false);
                        }
                        catch
                        {
                            // Any failure of the extra POST, including cancellation, is replaced
                            // by this fixed error JSON, which is then emitted and captured like a
                            // normal answer.
                            finalResponseJson = "{\"error\":\"mode3_max_hops_exceeded\"}";
                        }
                    }

                    // Emit the final response as one encrypted chunk through the
                    // existing relay path. The agent gets the wire-format-pure
                    // Anthropic Messages envelope (no protocol-specific framing
                    // emitted by the router internally).
                    await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk, finalResponseJson, ct)
                        .ConfigureAwait(false);

                    // In this mode RESP holds only the final response. Intermediate hops and tool
                    // results are not captured.
                    if (memSnap.Enabled)
                    {
                        _detimm.Capture(userEmail, agent.Name, reqId, "RESP", finalResponseJson);
                    }
                }
                catch (OperationCanceledException) { /* client cancelled, fine */ }
                catch (Exception ex)
                {
                    Console.WriteLine($"[mode3] sub-loop threw: {ex.GetType().Name}: {ex.Message}");
                    // Can't emit a clean response from inside the streaming
                    // closure if we've already partially written. Just exit.
                }
            },
            contentType: "text/event-stream");

        return Task.FromResult(stream);
    }

    /// <summary>
    /// Non-streaming POST to an Anthropic-format upstream. Returns the raw JSON
    /// body. Throws on transport failure or non-2xx status (caller catches).
    /// Mode 3's sub-loop POSTs need the entire response in memory to inspect
    /// stop_reason and tool_use blocks, so this reads the full body.
    /// </summary>
    private async Task<string> PostAnthropicNonStreamingAsync(
        UpstreamEntry upstream,
        string body,
        CancellationToken ct)
    {
        // SendUpstreamAsync returns after the headers arrive. Disposing here releases the
        // connection after the body has been read or the exception has been thrown.
        using var resp = await SendUpstreamAsync(upstream, body, ct).ConfigureAwait(false);
        // Non-success is turned into an exception so the hop loop can treat transport errors and
        // HTTP errors the same way.
        if (!resp.IsSuccessStatusCode)
        {
            var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"upstream returned {(int)resp.StatusCode}: {errBody}");
        }
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    // ────────────────────────────────────────────────────────────────────────
    // Splice helpers — operate on opaque JsonElement trees via Utf8JsonWriter
    // serialization rather than string mangling so we never corrupt
    // pass-through fields the curator's agents depend on.
    // ────────────────────────────────────────────────────────────────────────

    internal static string ExtractOpenAiChatLastUserText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing or non-array messages field gives empty text, which disables AutoInject
            // for the request.
            if (!doc.RootElement.TryGetProperty("messages", out var messages)
                || messages.ValueKind != JsonValueKind.Array)
            {
                return string.Empty;
            }
            JsonElement? lastUser = null;
            // The whole array is scanned and the last role "user" match wins, so for user turns 1,
            // 2 and 3 the query text is turn 3.
            foreach (var m in messages.EnumerateArray())
            {
                if (m.TryGetProperty("role", out var role)
                    && string.Equals(role.GetString(), "user", StringComparison.OrdinalIgnoreCase))
                {
                    lastUser = m;
                }
            }
            if (lastUser == null) return string.Empty;
            // Only string content is read. Content given as an array of parts yields empty text.
            if (lastUser.Value.TryGetProperty("content", out var content)
                && content.ValueKind == JsonValueKind.String)
            {
                return content.GetString() ?? string.Empty;
            }
        }
        catch { /* fall through */ }
        return string.Empty;
    }

    private static string ExtractOpenAiResponsesLastUserText(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Responses input may be a bare string, which is taken as the user text. Otherwise, as
            // with chat, the last user item with string content is used.
            if (!doc.RootElement.TryGetProperty("input", out var input)) return string.Empty;
            if (input.ValueKind == JsonValueKind.String) return input.GetString() ?? string.Empty;
            if (input.ValueKind == JsonValueKind.Array)
            {
                JsonElement? lastUser = null;
                foreach (var item in input.EnumerateArray())
                {
                    if (item.TryGetProperty("role", out var role)
                        && string.Equals(role.GetString(), "user", StringComparison.OrdinalIgnoreCase))
                    {
                        lastUser = item;
                    }
                }
                if (lastUser != null && lastUser.Value.TryGetProperty("content", out var content)
                    && content.ValueKind == JsonValueKind.String)
                {
                    return content.GetString() ?? string.Empty;
                }
            }
        }
        catch { /* fall through */ }
        return string.Empty;
    }

    /// <summary>
    /// OpenAI chat-completions splice: append the text into the first system
    /// message; if there is no system message, insert one at messages[0].
    ///
    /// Implementation routes through Utf8JsonWriter rather than string splicing
    /// so unknown fields (functions, tools, temperature, etc.) round-trip
    /// byte-equivalent — the curator's agents stay wire-compatible.
    /// </summary>
    private static string SpliceOpenAiChatSystem(string body, string toAppend)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A non-object root, such as a top-level array, is returned unchanged.
            if (root.ValueKind != JsonValueKind.Object) return body;

            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                foreach (var prop in root.EnumerateObject())
                {
                    // Only a messages array is rewritten. Every other property and every other
                    // message is copied through with WriteTo.
                    if (prop.Name == "messages" && prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        writer.WritePropertyName("messages");
                        writer.WriteStartArray();
                        bool injected = false;
                        foreach (var m in prop.Value.EnumerateArray())
                        {
                            // injected limits the merge to the first system message. Later system
                            // messages are copied unchanged.
                            if (!injected
                                && m.TryGetProperty("role", out var role)
                                && string.Equals(role.GetString(), "system", StringComparison.OrdinalIgnoreCase))
                            {
                                // Merge: rewrite the first system message with
                                // its original string content followed by the
                                // recalled memories.
                                writer.WriteStartObject();
                                writer.WriteString("role", "system");
                                // Non-string system content is treated as empty, so the rewritten
                                // message holds only the recalled block. Any other fields on that
                                // message are not carried over.
                                var origContent = m.TryGetProperty("content", out var oc) && oc.ValueKind == JsonValueKind.String
                                    ? oc.GetString() ?? string.Empty : string.Empty;
                                writer.WriteString("content", origContent.Length == 0
                                    ? toAppend : origContent + "\n\n" + toAppend);
                                writer.WriteEndObject();
                                injected = true;
                            }
                            else
                            {
                                m.WriteTo(writer);
                            }
                        }
                        writer.WriteEndArray();
                        continue;
                    }
                    prop.WriteTo(writer);
                }
                writer.WriteEndObject();
            }

            // The output is parsed again only to learn whether a system message existed. If none
            // did, the array went through unchanged and a new system message is prepended instead.
            var rewritten = Encoding.UTF8.GetString(ms.ToArray());
            using var rdoc = JsonDocument.Parse(rewritten);
            // If messages is absent, the rewritten body has no messages and is returned without
            // any recall block.
            if (rdoc.RootElement.TryGetProperty("messages", out var msgsCheck))
            {
                // Did any system message exist to merge into?
                bool found = false;
                foreach (var m in msgsCheck.EnumerateArray())
                {
                    if (m.TryGetProperty("role", out var role)
                        && string.Equals(role.GetString(), "system", StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // No system message existed — prepend a new one.
                    return PrependOpenAiChatSystem(rewritten, toAppend);
                }
            }
            return rewritten;
        }
        catch
        {
            return body;
        }
    }

    private static string PrependOpenAiChatSystem(string body, string content)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name == "messages" && prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        writer.WritePropertyName("messages");
                        writer.WriteStartArray();
                        // The new system message is written first, ahead of all existing messages,
                        // so it becomes messages[0].
                        writer.WriteStartObject();
                        writer.WriteString("role", "system");
                        writer.WriteString("content", content);
                        writer.WriteEndObject();
                        foreach (var m in prop.Value.EnumerateArray())
                        {
                            m.WriteTo(writer);
                        }
                        writer.WriteEndArray();
                        continue;
                    }
                    prop.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch { return body; }
    }

    /// <summary>
    /// OpenAI Responses API splice: append the recall block to the top-level
    /// `instructions` string. The Responses API treats `instructions` as the
    /// system layer, mirrored to Anthropic's system block.
    /// </summary>
    private static string SpliceOpenAiResponsesInstructions(string body, string toAppend)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            using var ms = new MemoryStream();
            using (var writer = new Utf8JsonWriter(ms))
            {
                writer.WriteStartObject();
                bool wrote = false;
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name == "instructions")
                    {
                        // A non-string instructions value is treated as empty and replaced by the
                        // recall block alone.
                        var cur = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString() ?? string.Empty : string.Empty;
                        writer.WriteString(
                            "instructions",
                            cur.Length == 0 ? toAppend : cur + "\n\n" + toAppend);
                        wrote = true;
                    }
                    else
                    {
                        prop.WriteTo(writer);
                    }
                }
                // If there was no instructions property, it is added as the last property of the
                // object.
                if (!wrote)
                {
                    writer.WriteString("instructions", toAppend);
                }
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch { return body; }
    }

    /// <summary>
    /// Format DETIMM recall rows as a human/LLM-readable system block. The
    /// shape is intentionally simple — models handle plain prose recall-style
    /// blocks well; structured JSON in a system prompt invites parsing brittleness.
    /// </summary>
    private static string FormatMemoriesAsSystemBlock(RecallResult recall)
    {
        // An empty result gives an empty string, which callers treat as "nothing to splice".
        if (recall.IsEmpty) return string.Empty;
        var sb = new StringBuilder("[Recalled memory snippets — may inform your response if relevant]\n");
        foreach (var m in recall.Memories)
        {
            // Each memory becomes one bullet, for example a text of "likes tea" by "a@b" renders
            // as "- likes tea (by a@b)". A memory whose text contains newlines spans several
            // lines.
            sb.Append("- ").Append(m.Text);
            if (!string.IsNullOrEmpty(m.AuthorIdentity))
            {
                sb.Append(" (by ").Append(m.AuthorIdentity).Append(")");
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// System-block composition: priming prompt + recalled memories. The priming
    /// prompt is ALWAYS present in the injected system (not "if memories exist, add
    /// memories; if not, skip"). The model has to learn that recall is queryable
    /// regardless of whether the current turn triggered it.
    ///
    /// Empty memories block → just the priming prompt.
    /// </summary>
    private static string BuildPrimingPlusMemoriesBlock(string primingPrompt, string memoriesBlock)
    {
        // The priming prompt is always returned. Memories follow after one blank line only when
        // there are any, for example "P" and "M" give "P\n\nM".
        if (string.IsNullOrEmpty(memoriesBlock)) return primingPrompt;
        return primingPrompt + "\n\n" + memoriesBlock;
    }

    private async Task<HttpResponseMessage> SendUpstreamAsync(
        UpstreamEntry upstream,
        string requestBody,
        CancellationToken ct)
    {
        // A fresh client from the factory per call, so setting Timeout does not affect other users
        // of the factory.
        var client = _httpFactory.CreateClient();
        // The timeout covers the whole call, including slow streamed bodies and each Mode 3 POST,
        // so one long answer can take up to 10 minutes before it is cut off.
        client.Timeout = TimeSpan.FromMinutes(10);

        var request = new HttpRequestMessage(HttpMethod.Post, upstream.Url)
        {
            // OpenAI / Anthropic / Mistral / Groq all accept application/json.
            Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
        };

        // Auth mode matching is case-insensitive. An empty Secret sends no auth header, even for
        // "bearer" or "x-api-key".
        switch (upstream.Auth.ToLowerInvariant())
        {
            case "bearer":
                if (!string.IsNullOrEmpty(upstream.Secret))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", upstream.Secret);
                }
                break;

            case "x-api-key":
                if (!string.IsNullOrEmpty(upstream.Secret))
                {
                    request.Headers.Add("x-api-key", upstream.Secret);
                }
                break;

            case "none":
                break;

            default:
                Console.WriteLine($"[LlmForwarder] unknown auth mode '{upstream.Auth}'; sending no auth header");
                break;
        }

        // Extra headers are added without validation and after the auth header, so a configured
        // header with the same name is added alongside it rather than replacing it.
        foreach (var (key, value) in upstream.Headers)
        {
            request.Headers.TryAddWithoutValidation(key, value);
        }

        // ResponseHeadersRead returns as soon as headers arrive, so SSE events can be relayed
        // while upstream is still generating. The caller owns and must dispose the response.
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    private static async Task PumpSseAsync(
        Stream upStream,
        Stream outStream,
        Client agent,
        string userEmail,
        string sessionAsk,
        StringBuilder? captureBuffer,
        CancellationToken ct)
    {
        var reader = new StreamReader(upStream, Encoding.UTF8);
        var eventBuffer = new StringBuilder();

        try
        {
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // A blank line ends an SSE event. Consecutive blank lines produce nothing because
                // the event buffer is empty.
                if (line.Length == 0)
                {
                    if (eventBuffer.Length > 0)
                    {
                        // ReadLineAsync strips line endings, so "\n" per line plus "\n\n" per
                        // event rebuilds each event with LF endings. The capture matches upstream
                        // only where upstream already used LF.
                        eventBuffer.Append("\n\n");
                        var eventStr = eventBuffer.ToString();
                        eventBuffer.Clear();
                        captureBuffer?.Append(eventStr);
                        await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk, eventStr, ct);
                    }
                    continue;
                }

                eventBuffer.Append(line).Append('\n');
            }

            // An event left over at end of stream, without a closing blank line, is still emitted
            // and captured, and is given the terminating "\n\n".
            if (eventBuffer.Length > 0)
            {
                var trailing = eventBuffer.ToString();
                if (!trailing.EndsWith("\n\n")) trailing += "\n\n";
                captureBuffer?.Append(trailing);
                await EmitEncryptedAsync(outStream, agent, userEmail, sessionAsk, trailing, ct);
            }
        }
        finally
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// Encrypts one plaintext event and writes it as a single newline-terminated
    /// base64 line, which the Bridge layer relays into the chunked response,
    /// where the agent decrypts them sequentially.
    /// </summary>
    private static async Task EmitEncryptedAsync(
        Stream outStream,
        Client agent,
        string userEmail,
        string sessionAsk,
        string payload,
        CancellationToken ct)
    {
        // Each payload is encrypted separately, so the agent decrypts line by line and never needs
        // to join ciphertext.
        var encryptedB64 = await agent.EncryptMessageUsingSharedKeyAsync(userEmail, payload, sessionAsk);
        // The trailing newline is the frame boundary the Bridge and agent split on. This relies on
        // the encrypted text holding no newline of its own.
        var bytes = Encoding.UTF8.GetBytes(encryptedB64 + "\n");
        await outStream.WriteAsync(bytes, ct);
        // Flushing after every line pushes each SSE event to the client as it arrives instead of
        // letting it wait in a buffer.
        await outStream.FlushAsync(ct);
    }
}
