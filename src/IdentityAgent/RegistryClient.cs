using System.Text;
using System.Text.Json;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Client for HexaRegistry /api/register and /api/query using the pod's own identity.
/// Fetches a shared key with the registry first via Client.FetchSharedKeyDirectWithKgtAsync,
/// then encrypts payloads with the resulting KGT/SharedKey.
/// </summary>
public sealed class RegistryClient
{
    private readonly Client _client;
    private readonly HttpClient _http;

    public RegistryClient(Client client, HttpClient? http = null)
    {
        _client = client;
        // The 20-second timeout applies only to the HttpClient created here, not to one passed in.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Fetches the registry's identity from its /api/agentinfo endpoint.
    /// Returns null if unreachable.
    /// </summary>
    public async Task<string?> DiscoverRegistryIdentityAsync(string registryUrl, CancellationToken ct = default)
    {
        // Built like the register and query URLs, so a path in registryUrl is kept.
        var url = registryUrl.TrimEnd('/') + "/api/agentinfo";
        try
        {
            var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(s);
            // Any failure returns null: a network error, invalid JSON, or a non-string name, since
            // GetString throws on other kinds.
            return doc.RootElement.TryGetProperty("name", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Registers this pod with the registry. Returns HTTP status code + body. Caller decides retry policy.
    /// </summary>
    public async Task<RegistrationResult> RegisterAsync(
        string registryUrl, string myUrl, string[] capabilities,
        string? emailHash = null,
        bool hostEnabled = true,
        int expiryMinutes = 10,
        CancellationToken ct = default)
    {
        // First, discover the registry's identity so we can target it.
        var registryIdentity = await DiscoverRegistryIdentityAsync(registryUrl, ct).ConfigureAwait(false);
        // A status code of 0 means no register request was sent.
        if (string.IsNullOrEmpty(registryIdentity))
            return new RegistrationResult(false, 0,
                "could not discover registry identity via /api/agentinfo", null);

        // The registry identity is needed to fetch the key, and the key is needed to build the
        // token, so this order is fixed.
        var shared = await _client.FetchSharedKeyDirectWithKgtAsync(registryIdentity).ConfigureAwait(false);
        if (string.IsNullOrEmpty(shared?.Key))
            return new RegistrationResult(false, 0, "no shared key to registry", registryIdentity);

        // Clearing first stops payload items from an earlier call on the same client from being
        // added to this token.
        _client.ClearAllPayloadItems();
        _client.AddPayloadItem("name", _client.Name);
        _client.AddPayloadItem("url", myUrl);
        // A null capabilities array is sent as an empty string.
        _client.AddPayloadItem("capabilities", string.Join(",", capabilities ?? []));
        _client.AddPayloadItem("hostEnabled", hostEnabled ? "true" : "false");
        if (!string.IsNullOrEmpty(emailHash))
            _client.AddPayloadItem("emailHash", emailHash!);
        var token = await _client.CreateEncryptedJwtTokenUsingSharedKeyAsync(
            registryIdentity, expiryMinutes, shared.Kgt, shared.Key).ConfigureAwait(false);
        // A token starting with "Error" is treated as a failure text and returned in the response.
        if (string.IsNullOrEmpty(token) || token.StartsWith("Error"))
            return new RegistrationResult(false, 0, "token build failed: " + token, registryIdentity);

        var body = JsonSerializer.Serialize(new { token });
        // Exceptions thrown by this request are not caught and reach the caller.
        var resp = await _http.PostAsync(registryUrl.TrimEnd('/') + "/api/register",
            new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        var respBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Non-success responses still return the server's body, with Ok false.
        return new RegistrationResult(resp.IsSuccessStatusCode, (int)resp.StatusCode, respBody, registryIdentity);
    }

    /// <summary>
    /// Query registry for a mailbox by name. Wraps the query in an envelope, encrypts with the shared key,
    /// and decrypts the response. Returns null if not found / unreachable / auth fails.
    /// </summary>
    public Task<string?> QueryByNameAsync(string registryUrl, string name, CancellationToken ct = default)
        => QueryAsync(registryUrl, new { name }, ct);

    public Task<string?> QueryByCapabilityAsync(string registryUrl, string capability, CancellationToken ct = default)
        => QueryAsync(registryUrl, new { capability }, ct);

    public Task<string?> QueryByEmailHashAsync(string registryUrl, string sha512Hex, CancellationToken ct = default)
        => QueryAsync(registryUrl, new { email = sha512Hex }, ct);

    public Task<string?> QueryByEmailDoubleAsync(string registryUrl, string doubleSha512Hex, CancellationToken ct = default)
        => QueryAsync(registryUrl, new { emaildouble = doubleSha512Hex }, ct);

    public Task<string?> QueryByNamePatternAsync(string registryUrl, string term, string match, CancellationToken ct = default)
        => QueryAsync(registryUrl, new { namepattern = term, match }, ct);

    /// <summary>
    /// Every call discovers the identity and fetches the shared key again. Any failure gives null.
    /// </summary>
    public async Task<string?> QueryAsync(string registryUrl, object query, CancellationToken ct = default)
    {
        var registryIdentity = await DiscoverRegistryIdentityAsync(registryUrl, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(registryIdentity)) return null;
        var shared = await _client.FetchSharedKeyDirectWithKgtAsync(registryIdentity).ConfigureAwait(false);
        if (string.IsNullOrEmpty(shared?.Key)) return null;

        var inner = JsonSerializer.Serialize(query);
        var encryptedActionData = await _client.EncryptMessageUsingSharedKeyAsync(registryIdentity, inner, shared.Key).ConfigureAwait(false);
        if (string.IsNullOrEmpty(encryptedActionData)) return null;

        // Only the query is encrypted. The sender's name and the Kgt travel in clear next to it.
        var envelope = JsonSerializer.Serialize(new
        {
            BidToBeQueried = _client.Name,
            Kgt            = shared.Kgt,
            ActionData     = encryptedActionData
        });
        var resp = await _http.PostAsync(registryUrl.TrimEnd('/') + "/api/query",
            new StringContent(envelope, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;
        var ciphertext = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var plaintext = await _client.DecryptMessageUsingSharedKeyAsync(ciphertext, shared.Key, false).ConfigureAwait(false);
        if (string.IsNullOrEmpty(plaintext)) return null;

        // Query responses come wrapped as { "BODY": value }; unwrap if present.
        try
        {
            using var doc = JsonDocument.Parse(plaintext);
            // A BODY that is not a string makes GetString throw, so the plaintext is returned. A
            // JSON null BODY returns null.
            if (doc.RootElement.TryGetProperty("BODY", out var b)) return b.GetString();
        }
        catch { }
        return plaintext;
    }
}
