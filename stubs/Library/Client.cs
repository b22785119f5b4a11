// STAND-IN for ZaldaDor.AskClientLibrary.Client, the client of the agent-shared-key (ASK)
// service, which no registry serves. It does the work locally: every process on this machine
// shares one secret (env ZALDADOR_ASK_SECRET, development default below), ASK(A, B, kgt) is an
// HMAC over the two identities (order-free) and the 15-minute key window, and messages are
// AES-GCM sealed into one line of text that names the sender and the key window in clear.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaDor.AskClientLibrary;

/// <summary>A shared key and the key window (KGT) it was derived for. A null or empty Key means no key.</summary>
public sealed record SharedKeyResult(string? Key, long Kgt);

/// <summary>Sender and key window read from a sealed message without decrypting it.</summary>
public sealed record EnvelopeHeader(string SourceId, long Kgt);

public sealed class Client
{
    /// <summary>Used when ZALDADOR_ASK_SECRET is unset. For development on one machine only.</summary>
    private const string DevelopmentSecret = "zaldador-development-ask-secret";

    private readonly byte[] _secret;
    private readonly ConcurrentDictionary<string, long> _kgtOfKey = new();
    private readonly Dictionary<string, string> _payload = new();

    public Client(string name)
    {
        Name = name;
        _secret = Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("ZALDADOR_ASK_SECRET") is { Length: > 0 } s ? s : DevelopmentSecret);
    }

    public string Name { get; }

    /// <summary>Minutes since the Unix epoch, floored to a multiple of 15.</summary>
    private static long CurrentKgt()
    {
        var minutes = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        return minutes - minutes % 15;
    }

    /// <summary>A key only this identity can derive, separated by context.</summary>
    public Task<string> FetchInternalKeyAsync(string context) => Task.FromResult(Hmac($"internal|{Name}|{context}"));

    public Task<SharedKeyResult?> FetchSharedKeyDirectWithKgtAsync(string identity)
    {
        var kgt = CurrentKgt();
        return Task.FromResult<SharedKeyResult?>(new SharedKeyResult(DeriveAsk(identity, kgt), kgt));
    }

    public Task<string> FetchAskAsync(string identity, long kgt) => Task.FromResult(DeriveAsk(identity, kgt));

    public Task<string> EncryptMessageUsingSharedKeyAsync(string recipient, string plaintext, string key)
        => Task.FromResult(Seal(plaintext, key, _kgtOfKey.TryGetValue(key, out var kgt) ? kgt : 0));

    /// <summary>
    /// With isCombine the plaintext comes back wrapped with its header as
    /// {"SourceId":…,"Kgt":…,"BODY":…}; without it, bare. A failure gives text starting with "Error".
    /// </summary>
    public Task<string> DecryptMessageUsingSharedKeyAsync(string ciphertext, string key, bool isCombine = true)
    {
        var header = Inspect(ciphertext);
        if (header is null || string.IsNullOrEmpty(key)) return Task.FromResult("Error: not a sealed message");
        try
        {
            var parts = ciphertext.Trim().Split('.');
            var blob = Convert.FromBase64String(parts[2]);
            if (blob.Length < 28) return Task.FromResult("Error: decrypt failed");
            var plain = new byte[blob.Length - 28];
            using (var aes = Aes(key))
                aes.Decrypt(blob.AsSpan(0, 12), blob.AsSpan(28), blob.AsSpan(12, 16), plain, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
            var text = Encoding.UTF8.GetString(plain);
            return Task.FromResult(isCombine
                ? JsonSerializer.Serialize(new Dictionary<string, object> { ["SourceId"] = header.SourceId, ["Kgt"] = header.Kgt, ["BODY"] = text })
                : text);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return Task.FromResult("Error: decrypt failed");
        }
    }

    /// <summary>Reads the sender and key window of a sealed message; null when it is not one.</summary>
    public static EnvelopeHeader? Inspect(string ciphertext)
    {
        var parts = (ciphertext ?? "").Trim().Split('.');
        if (parts.Length != 3 || !long.TryParse(parts[1], out var kgt)) return null;
        try { return new EnvelopeHeader(Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])), kgt); }
        catch (FormatException) { return null; }
    }

    public void ClearAllPayloadItems() => _payload.Clear();

    public void AddPayloadItem(string name, string value) => _payload[name] = value;

    /// <summary>
    /// A token sealed under the shared key: issuer and key window readable in its header, the
    /// claims (iss, aud, exp and the payload items) inside.
    /// </summary>
    public Task<string> CreateEncryptedJwtTokenUsingSharedKeyAsync(string recipient, int expiryMinutes, long kgt, string key)
    {
        if (string.IsNullOrEmpty(key)) return Task.FromResult("Error: no shared key");
        var claims = new Dictionary<string, string>(_payload)
        {
            ["iss"] = Name,
            ["aud"] = recipient,
            ["exp"] = DateTimeOffset.UtcNow.AddMinutes(expiryMinutes).ToUnixTimeSeconds().ToString(),
        };
        return Task.FromResult(Seal(JsonSerializer.Serialize(claims), key, kgt));
    }

    private string DeriveAsk(string identity, long kgt)
    {
        var pair = string.CompareOrdinal(Name, identity) <= 0 ? $"{Name}|{identity}" : $"{identity}|{Name}";
        var ask = Hmac($"ask|{pair}|{kgt}");
        _kgtOfKey[ask] = kgt;
        return ask;
    }

    private string Hmac(string text) => Convert.ToBase64String(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(text)));

    /// <summary>AES-256-GCM with 16-byte tags, keyed by the SHA-256 of the key text. Blob: nonce(12) | tag(16) | ciphertext.</summary>
    private static AesGcm Aes(string key) => new(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 16);

    private string Seal(string plaintext, string key, long kgt)
    {
        var header = Convert.ToBase64String(Encoding.UTF8.GetBytes(Name)) + "." + kgt;
        var plain = Encoding.UTF8.GetBytes(plaintext);
        var blob = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using (var aes = Aes(key))
            aes.Encrypt(blob.AsSpan(0, 12), plain, blob.AsSpan(28), blob.AsSpan(12, 16), Encoding.UTF8.GetBytes(header));
        return header + "." + Convert.ToBase64String(blob);
    }
}
