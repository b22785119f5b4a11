/*
 * Keeps an allowlist of allow and deny rules keyed by mvid, app hash and email, checks requests
 * against it with a Casbin enforcer, and stores it sealed with the agent's internal key. The
 * enforcer and the `_meta` dictionary are changed together under `_gate`: the enforcer decides
 * requests, and `_meta` is the copy that is listed, saved and counted. Each change, save and
 * revert also adds a sealed record to a separate audit file. Each audit record carries a sequence
 * number and the SHA-512 of the previous sealed line, so `ReadAuditLogAsync` can check the chain.
 * An optional file watcher reloads the allowlist when something other than this instance's own
 * save rewrites it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Casbin;
using Casbin.Model;
using Casbin.Persist;
using Microsoft.Extensions.Logging;

namespace ZaldaDor.Bridge.Authorization;


public sealed class BridgeMvidAuthorization
{
    private const string DefaultFileName = "bridge-mvid-allowlist.he";
    private const string DefaultAuditFileName = "bridge-mvid-allowlist.audit.he";
    private const string SkeyContext = "zaldador.bridge.mvid-allowlist.v1";
    private const string AuditSkeyContext = "zaldador.bridge.mvid-allowlist.audit.v1";

    /// <summary>
    /// The effect is allow only when some rule says allow and none says deny. For example, with
    /// ("*","*","*","allow") and ("m1","*","a@b","deny"), a request for m1 from a@b is denied and
    /// every other request is allowed. With no rules at all, every request is denied.
    /// </summary>
    private static readonly string _modelText = """

        [request_definition]
        r = mvid, app, email

        [policy_definition]
        p = mvid, app, email, eft

        [policy_effect]
        e = some(where (p.eft == allow)) && !some(where (p.eft == deny))

        [matchers]
        m = globMatch(r.mvid, p.mvid) && globMatch(r.app, p.app) && globMatch(r.email, p.email)

        """;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private readonly Client _agent;
    private readonly string _filePath;
    private readonly string _auditFilePath;
    private readonly ILogger? _logger;

    private IEnforcer _enforcer;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Set while a debounced reload is waiting, so a burst of watcher events leads to a single
    /// reload.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// The last sealed text this instance wrote, which the watcher uses to recognise its own saves.
    /// </summary>
    private string? _savedBlob;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Guards `_enforcer`, `_meta` and `_reloadPending`; the enforcer and `_meta` are always
    /// changed together under it so they stay in step.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Zero means the chain has not yet been read from disk; the next append scans the audit file
    /// first.
    /// </summary>
    private long _auditSeq;
    private string _auditPrevHashHex = string.Empty;
    private readonly object _auditGate = new();
    private readonly SemaphoreSlim _auditWriteGate = new(1, 1);

    /// <summary>
    /// Rule details keyed by `RuleKey`, so each mvid/app/email triple holds at most one rule.
    /// </summary>
    private readonly ConcurrentDictionary<string, RuleMeta> _meta = new();

    public BridgeMvidAuthorization(Client agent, string? filePath = null, ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(agent);
        _agent = agent;
        _filePath = filePath ?? Path.Combine(Environment.CurrentDirectory, DefaultFileName);
        // A custom allowlist path gets its audit file beside it, named by appending ".audit.he" to
        // the full path.
        _auditFilePath = filePath is null
            ? Path.Combine(Environment.CurrentDirectory, DefaultAuditFileName)
            : filePath + ".audit.he";
        _logger = logger;

        // Until `LoadAsync` runs, the only rule is the wildcard allow, so every request is
        // allowed.
        _enforcer = BuildEnforcer();
        SeedPermissiveDefault();
    }

    public string FilePath => _filePath;

    public string AuditFilePath => _auditFilePath;


    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A missing file leaves the current rules in place, whatever they are, not only the seeded
        // default.
        if (!File.Exists(_filePath))
        {
            _logger?.LogDebug("BridgeMvidAuthorization: no allowlist file at {path} — using permissive default.", _filePath);
            return;
        }

        string blob;
        try { blob = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false); }
        catch (Exception ex) { _logger?.LogWarning(ex, "BridgeMvidAuthorization: could not read {path} — keeping permissive default.", _filePath); return; }

        string? json = await TryUnsealAsync(blob).ConfigureAwait(false);
        // If the file cannot be unsealed, the rules are replaced with an empty set; with no allow
        // rule the effect denies everything.
        if (json is null) { ReplaceRulesFromFile(new AllowlistFile()); _logger?.LogWarning("BridgeMvidAuthorization: could not unseal {path} — denying every request until it is mended.", _filePath); return; }

        AllowlistFile? file;
        try { file = JsonSerializer.Deserialize<AllowlistFile>(json, JsonOpts); }
        catch (Exception ex) { ReplaceRulesFromFile(new AllowlistFile()); _logger?.LogWarning(ex, "BridgeMvidAuthorization: malformed file content — denying every request until it is mended."); return; }
        // A JSON body of the literal null deserializes to null and leaves the current policy
        // unchanged.
        if (file is null) return;

        // A file with no rules is ignored rather than applied, because applying it would deny
        // every request.
        if (file.Rules is null || file.Rules.Count == 0)
        {
            _logger?.LogWarning(
                "BridgeMvidAuthorization: {path} decrypted but contained no rules — keeping the current policy rather than emptying it. " +
                "If the allowlist really should be empty, delete the file.", _filePath);
            return;
        }

        ReplaceRulesFromFile(file);
        _logger?.LogInformation("BridgeMvidAuthorization: loaded {count} rules from {path}.", file.Rules?.Count ?? 0, _filePath);
    }

    public async Task SaveAsync(CancellationToken ct = default)
    {
        await _saveGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            AllowlistFile snapshot = SnapshotForSave();
            string json = JsonSerializer.Serialize(snapshot, JsonOpts);

            // The snapshot is sealed before the temp file is written, so a sealing failure throws
            // and the existing file is not touched.
            string sealed_ = await SealAsync(json).ConfigureAwait(false);
            if (string.IsNullOrEmpty(sealed_))
                throw new InvalidOperationException("Allowlist could not be sealed (the agent's SKEY returned no ciphertext). The existing allowlist on disk has been left unchanged.");

            // The sealed text goes to a temp file and is then moved over the target, so readers
            // see either the old file or the complete new one.
            string tmp = _filePath + ".tmp";
            await File.WriteAllTextAsync(tmp, sealed_, ct).ConfigureAwait(false);
            // Recorded before the move so that the watcher events the move raises find a match and
            // skip the reload.
            _savedBlob = sealed_;
            File.Move(tmp, _filePath, overwrite: true);
        }
        finally { _saveGate.Release(); }

        // The audit record is added after the save gate is released, so audit writes do not hold
        // up other saves.
        await AppendAuditAsync(new AuditRecord("save", null, null, null, null, null, false, 0, default, 0, "", ""), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the audit file line by line and stops at the first line that fails. It returns the
    /// entries before that line and the sequence number where the chain broke.
    /// </summary>
    public async Task<(IReadOnlyList<BridgeAuditEntry> Entries, AuditIntegrity Integrity)> ReadAuditLogAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_auditFilePath))
            return ([], new AuditIntegrity(true, null, "no audit file"));

        string[] lines = await File.ReadAllLinesAsync(_auditFilePath, ct).ConfigureAwait(false);
        var entries = new List<BridgeAuditEntry>(lines.Length);
        string prevHash = string.Empty;
        long lastSeq = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            string ln = lines[i].Trim();
            if (string.IsNullOrEmpty(ln)) continue;

            string? decrypted = await TryUnsealAuditAsync(ln).ConfigureAwait(false);
            if (decrypted is null) return (entries, new AuditIntegrity(false, lastSeq + 1, $"line {i + 1}: could not decrypt"));

            AuditRecord? rec;
            try { rec = JsonSerializer.Deserialize<AuditRecord>(decrypted, JsonOpts); }
            catch { rec = null; }
            if (rec is null) return (entries, new AuditIntegrity(false, lastSeq + 1, $"line {i + 1}: malformed record"));

            if (rec.PrevHash != prevHash) return (entries, new AuditIntegrity(false, rec.Seq, $"line {i + 1}: prevHash mismatch (expected '{prevHash}', got '{rec.PrevHash}')"));
            if (rec.Seq != lastSeq + 1) return (entries, new AuditIntegrity(false, rec.Seq, $"line {i + 1}: seq gap (expected {lastSeq + 1}, got {rec.Seq})"));

            entries.Add(new BridgeAuditEntry(rec.Seq, rec.At, rec.Op, rec.Mvid, rec.AppHash, rec.Email, rec.Effect, rec.Note, rec.Staged, rec.Pid, rec.AgentName));

            prevHash = ComputeHashHex(ln);
            lastSeq = rec.Seq;
        }

        return (entries, new AuditIntegrity(true, null, "chain verified"));
    }

    /// <summary>
    /// `_auditWriteGate` holds across the whole append so that sequence numbers and hashes follow
    /// the order in which lines reach the file. `_auditGate` guards the two chain fields.
    /// </summary>
    private async Task AppendAuditAsync(AuditRecord template, CancellationToken ct)
    {
        await _auditWriteGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Picks up the existing file's chain on the first append. It runs again while the
            // counter is still zero.
            if (_auditSeq == 0) await InitialiseAuditChainAsync(ct).ConfigureAwait(false);

            AuditRecord record;
            lock (_auditGate)
            {
                _auditSeq++;
                record = template with
                {
                    Seq = _auditSeq,
                    At = DateTimeOffset.UtcNow,
                    Pid = Environment.ProcessId,
                    AgentName = _agent.Name,
                    PrevHash = _auditPrevHashHex
                };
            }

            string json = JsonSerializer.Serialize(record, JsonOpts);
            string sealed_ = await SealAuditAsync(json).ConfigureAwait(false);

            await File.AppendAllTextAsync(_auditFilePath, sealed_ + Environment.NewLine, ct).ConfigureAwait(false);

            // The next record will name the hash of exactly the sealed text just written.
            lock (_auditGate) { _auditPrevHashHex = ComputeHashHex(sealed_); }
        }
        finally { _auditWriteGate.Release(); }
    }

    /// <summary>
    /// More lenient than `ReadAuditLogAsync`: lines that cannot be decrypted are skipped and not
    /// hashed, and it takes the highest sequence number seen. A line that decrypts but has
    /// malformed JSON still becomes the previous hash.
    /// </summary>
    private async Task InitialiseAuditChainAsync(CancellationToken ct)
    {
        if (!File.Exists(_auditFilePath)) { lock (_auditGate) { _auditSeq = 0; _auditPrevHashHex = string.Empty; } return; }

        string[] lines = await File.ReadAllLinesAsync(_auditFilePath, ct).ConfigureAwait(false);
        long seq = 0;
        string lastHash = string.Empty;

        foreach (string ln in lines)
        {
            string t = ln.Trim();
            if (string.IsNullOrEmpty(t)) continue;
            string? decrypted = await TryUnsealAuditAsync(t).ConfigureAwait(false);
            if (decrypted is null) continue;
            try
            {
                AuditRecord? rec = JsonSerializer.Deserialize<AuditRecord>(decrypted, JsonOpts);
                if (rec is null) continue;
                if (rec.Seq > seq) seq = rec.Seq;
            }
            catch { }
            lastHash = ComputeHashHex(t);
        }

        lock (_auditGate) { _auditSeq = seq; _auditPrevHashHex = lastHash; }
    }

    private async Task<string> SealAuditAsync(string plaintext)
    {
        // The audit log is sealed under its own context string, separate from the allowlist's.
        string agreedKey = await _agent.FetchInternalKeyAsync(AuditSkeyContext).ConfigureAwait(false);
        return await _agent.EncryptMessageUsingSharedKeyAsync(_agent.Name, plaintext, agreedKey).ConfigureAwait(false);
    }

    private async Task<string?> TryUnsealAuditAsync(string ciphertext)
    {
        try
        {
            string agreedKey = await _agent.FetchInternalKeyAsync(AuditSkeyContext).ConfigureAwait(false);
            string decrypted = await _agent.DecryptMessageUsingSharedKeyAsync(ciphertext, agreedKey, false).ConfigureAwait(false);
            // Any failure, including an empty result, comes back as null, which callers treat as
            // an undecryptable line.
            return string.IsNullOrEmpty(decrypted) ? null : UnwrapBody(decrypted);
        }
        catch { return null; }
    }

    /// <summary>
    /// Uppercase hex of SHA-512 over the UTF-8 bytes, 128 characters long.
    /// </summary>
    private static string ComputeHashHex(string line)
        => Convert.ToHexString(System.Security.Cryptography.SHA512.HashData(System.Text.Encoding.UTF8.GetBytes(line)));


    /// <summary>
    /// Only "allow" or "deny" is accepted, compared case-sensitively. With autoSave false the
    /// change lives only in memory and is audited as staged until `SaveAsync` runs. A reload
    /// triggered by another writer replaces the rule set and drops staged rules.
    /// </summary>
    public async Task AddRuleAsync(string mvid, string appHash, string email, string effect = "allow", string? note = null, bool autoSave = true, CancellationToken ct = default)
    {
        ValidateEffect(effect);
        string key = RuleKey(mvid, appHash, email);

        lock (_gate)
        {
            // Removing any rule with the same triple first means a change from allow to deny
            // replaces the old rule rather than sitting beside it.
            _enforcer.RemoveFilteredPolicy(0, mvid, appHash, email);
            _enforcer.AddPolicy(mvid, appHash, email, effect);
            _meta[key] = new RuleMeta(mvid, appHash, email, effect, note, DateTimeOffset.UtcNow);
        }

        await AppendAuditAsync(new AuditRecord("add", mvid, appHash, email, effect, note, !autoSave, 0, default, 0, "", ""), ct).ConfigureAwait(false);
        if (autoSave) await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the rule whose three fields match exactly, and audits the removal even when no rule
    /// matched.
    /// </summary>
    public async Task RemoveRuleAsync(string mvid, string appHash, string email, bool autoSave = true, CancellationToken ct = default)
    {
        lock (_gate)
        {
            _enforcer.RemoveFilteredPolicy(0, mvid, appHash, email);
            _meta.TryRemove(RuleKey(mvid, appHash, email), out _);
        }

        await AppendAuditAsync(new AuditRecord("remove", mvid, appHash, email, null, null, !autoSave, 0, default, 0, "", ""), ct).ConfigureAwait(false);
        if (autoSave) await SaveAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without the wildcard allow, only requests matched by a specific allow rule get through.
    /// </summary>
    public Task TightenRemoveWildcardAsync(bool autoSave = true, CancellationToken ct = default)
        => RemoveRuleAsync("*", "*", "*", autoSave, ct);

    /// <summary>
    /// Drops in-memory and staged rules, puts back the wildcard allow, and reloads from disk. A
    /// missing, unreadable or empty-ruled file leaves only the wildcard allow. A file that cannot
    /// be unsealed leaves no rules, so everything is denied.
    /// </summary>
    public async Task RevertAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            _enforcer.ClearPolicy();
            _meta.Clear();
        }
        SeedPermissiveDefault();

        await LoadAsync(ct).ConfigureAwait(false);

        await AppendAuditAsync(new AuditRecord("revert", null, null, null, null, null, false, 0, default, 0, "", ""), ct).ConfigureAwait(false);
    }


    public void StartFileWatcher(Action<int>? onReloaded = null)
    {
        StopFileWatcher();

        string dir = Path.GetDirectoryName(_filePath) ?? Environment.CurrentDirectory;
        string file = Path.GetFileName(_filePath);
        if (!Directory.Exists(dir)) return;

        // Watches only the allowlist file's name in its directory. Creation, size, write time and
        // renames are all included, so the temp-file move used by `SaveAsync` is caught.
        var watcher = new FileSystemWatcher(dir, file)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
        };
        // Renamed events use a different delegate type, so a lambda passes them on to the same
        // handler.
        watcher.Changed += HandleChanged; watcher.Created += HandleChanged; watcher.Renamed += (s, e) => HandleChanged(s, e);
        watcher.EnableRaisingEvents = true;
        _watcher = watcher;
        _logger?.LogInformation("BridgeMvidAuthorization: watching {path} for changes.", _filePath);

        // An async void handler catches its own errors, because an exception escaping here could
        // not be observed.
        async void HandleChanged(object? _, FileSystemEventArgs __)
        {
            lock (_gate) { if (_reloadPending) return; _reloadPending = true; }

            // Waits 250 ms for the writer to finish before reading the file.
            await Task.Delay(250).ConfigureAwait(false);

            try
            {
                // Cleared before the file is read, so a change that arrives during the reload
                // triggers another one.
                lock (_gate) { _reloadPending = false; }
                // Our own save: the file holds what is already in force, and staged rules stay.
                if (File.Exists(_filePath) && await File.ReadAllTextAsync(_filePath).ConfigureAwait(false) == _savedBlob) return;
                await LoadAsync().ConfigureAwait(false);
                int n;
                lock (_gate) { n = _meta.Count; }
                _logger?.LogInformation("BridgeMvidAuthorization: allowlist changed on disk — reloaded, {count} rule(s) now in force.", n);
                // Exceptions from the callback are swallowed so they cannot count as a failed
                // reload.
                try { onReloaded?.Invoke(n); } catch { }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "BridgeMvidAuthorization: allowlist reload failed — keeping the policy in force.");
                lock (_gate) { _reloadPending = false; }
            }
        }
    }

    public void StopFileWatcher()
    {
        // The field is cleared before disposal so a second call finds nothing to stop.
        var w = _watcher;
        _watcher = null;
        if (w is null) return;
        try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
    }


    /// <summary>
    /// Built from `_meta` under the lock and returned as a finished task. The order follows the
    /// dictionary's and is not sorted.
    /// </summary>
    public Task<IReadOnlyList<BridgeRuleEntry>> ListRulesAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            return Task.FromResult<IReadOnlyList<BridgeRuleEntry>>([.. _meta.Values.Select(m => new BridgeRuleEntry(m.Mvid, m.AppHash, m.Email, m.Effect, m.Note, m.AddedAt))]);
        }
    }


    public PolicyDecision Authorize(string mvid, string appHash, string email)
    {
        // Null inputs are matched as empty strings.
        string m = mvid ?? string.Empty;
        string a = appHash ?? string.Empty;
        string e = email ?? string.Empty;

        bool allowed;
        lock (_gate) { allowed = _enforcer.Enforce(m, a, e); }

        if (!allowed)
            return new PolicyDecision(false, "no matching allow rule (or explicit deny)", PolicyTier.App, false);

        return new PolicyDecision(true, string.Empty, PolicyTier.None, false);
    }


    private static IEnforcer BuildEnforcer()
    {
        var model = DefaultModel.CreateFromText(_modelText);
        return new Enforcer(model);
    }

    private void SeedPermissiveDefault()
    {
        lock (_gate)
        {
            _enforcer.AddPolicy("*", "*", "*", "allow");
            _meta[RuleKey("*", "*", "*")] = new RuleMeta("*", "*", "*", "allow", "permissive default (no specific allowlist configured)", DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Clears and refills under one lock, so `Authorize` never sees a half-loaded rule set. Rules
    /// from the file are added without checking their effect.
    /// </summary>
    private void ReplaceRulesFromFile(AllowlistFile file)
    {
        lock (_gate)
        {
            _enforcer.ClearPolicy();
            _meta.Clear();

            if (file.Rules is null) return;

            foreach (StoredRule r in file.Rules)
            {
                _enforcer.AddPolicy(r.Mvid, r.AppHash, r.Email, r.Effect);
                _meta[RuleKey(r.Mvid, r.AppHash, r.Email)] = new RuleMeta(r.Mvid, r.AppHash, r.Email, r.Effect, r.Note, r.AddedAt);
            }
        }
    }

    /// <summary>
    /// Sorting by mvid, app and email gives the same rule set the same order in the JSON each time.
    /// </summary>
    private AllowlistFile SnapshotForSave()
    {
        lock (_gate)
        {
            return new AllowlistFile
            {
                Version = 1,
                Rules = [.. _meta.Values
                    .OrderBy(m => m.Mvid).ThenBy(m => m.AppHash).ThenBy(m => m.Email)
                    .Select(m => new StoredRule
                    {
                        Mvid = m.Mvid, AppHash = m.AppHash, Email = m.Email,
                        Effect = m.Effect, Note = m.Note, AddedAt = m.AddedAt
                    })]
            };
        }
    }

    private async Task<string> SealAsync(string plaintext)
    {
        string agreedKey = await _agent.FetchInternalKeyAsync(SkeyContext).ConfigureAwait(false);
        return await _agent.EncryptMessageUsingSharedKeyAsync(_agent.Name, plaintext, agreedKey).ConfigureAwait(false);
    }

    private async Task<string?> TryUnsealAsync(string ciphertext)
    {
        try
        {
            string agreedKey = await _agent.FetchInternalKeyAsync(SkeyContext).ConfigureAwait(false);
            string decrypted = await _agent.DecryptMessageUsingSharedKeyAsync(ciphertext, agreedKey, false).ConfigureAwait(false);
            return string.IsNullOrEmpty(decrypted) ? null : UnwrapBody(decrypted);
        }
        catch { return null; }
    }

    /// <summary>
    /// A decrypted object with a string BODY property yields that string; for example,
    /// {"BODY":"{...}"} gives the inner text. Anything else, including text that is not JSON, is
    /// returned as it is.
    /// </summary>
    private static string UnwrapBody(string decrypted)
    {
        if (string.IsNullOrEmpty(decrypted)) return decrypted;
        try
        {
            using var doc = JsonDocument.Parse(decrypted);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("BODY", out var body)
                && body.ValueKind == JsonValueKind.String)
            {
                return body.GetString() ?? decrypted;
            }
        }
        catch { }
        return decrypted;
    }

    /// <summary>
    /// Joins the three fields with "|", for example ("m1","*","a@b") gives "m1|*|a@b".
    /// </summary>
    private static string RuleKey(string mvid, string app, string email) => mvid + "|" + app + "|" + email;

    private static void ValidateEffect(string effect)
    {
        if (effect != "allow" && effect != "deny")
            throw new ArgumentException("effect must be \"allow\" or \"deny\".", nameof(effect));
    }

    private sealed class AllowlistFile
    {
        public int Version { get; set; } = 1;
        public List<StoredRule>? Rules { get; set; }
    }

    private sealed class StoredRule
    {
        /// <summary>
        /// Fields missing from a stored rule default to "*" and "allow", so a rule holding only an
        /// mvid allows that mvid for every app and email.
        /// </summary>
        public string Mvid { get; set; } = "*";
        public string AppHash { get; set; } = "*";
        public string Email { get; set; } = "*";
        public string Effect { get; set; } = "allow";
        public string? Note { get; set; }
        /// <summary>
        /// A rule stored without a timestamp takes the time it was loaded.
        /// </summary>
        public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    private sealed record RuleMeta(
        string Mvid,
        string AppHash,
        string Email,
        string Effect,
        string? Note,
        DateTimeOffset AddedAt);
}
