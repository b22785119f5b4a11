using System.Collections.Concurrent;
using System.Text.Json;
using ZaldaDor.AskClientLibrary;

namespace ZaldaDor.Bridge.Llm.Auth;

/// <summary>
/// One paired client as it lives in the agent's session table. Saved to
/// disk by <see cref="AgentSessionStore"/> when persistence is enabled, so
/// the agent survives a restart without re-pairing.
/// </summary>
/// <param name="LastSeenUtc">
/// Null in files written before this field existed — loading adopts
/// <see cref="CreatedAtUtc"/> for such rows.
/// </param>
internal sealed record AgentSessionEntry(
    string   SessionCode,
    string   Email,
    string   Logintoken,
    string   Agent2SessionAsk,
    long     Kgt,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastSeenUtc = null)
{
    /// <summary>
    /// The instant the pairing is judged against for eviction:
    /// <see cref="LastSeenUtc"/> when present, otherwise the creation time.
    /// </summary>
    public DateTimeOffset EffectiveLastSeen =>
        LastSeenUtc ?? CreatedAtUtc;
}

/// <summary>
/// In-memory index of paired sessions, keyed by session code, with optional
/// encrypted-at-rest persistence.
/// </summary>
/// <remarks>
/// <para>Bootstrap order:</para>
/// <list type="number">
///   <item>Construct the store in-memory.</item>
///   <item>To persist, call <see cref="EnablePersistenceAsync"/> with the
///         agent client and the file path. This loads existing rows.</item>
///   <item>Subsequent <see cref="Put"/> and <see cref="Remove"/> calls
///         write through to disk automatically.</item>
/// </list>
/// <para>If persistence is never enabled, the store stays purely in-memory
/// and clients re-pair after every agent restart.</para>
/// </remarks>
internal sealed class AgentSessionStore
{
    /// <summary>
    /// Uses the default comparer, so session codes here are case-sensitive. AuthSessionStore
    /// ignores case.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentSessionEntry> _bySessionCode = new();

    /// <summary>
    /// When an activity touch in <see cref="Get"/> last triggered a save.
    /// </summary>
    private DateTimeOffset _lastActivityPersist = DateTimeOffset.MinValue;
    /// <summary>
    /// This one timestamp is shared by all sessions. Activity touches from any session cause at
    /// most one save per five minutes in total.
    /// </summary>
    private static readonly TimeSpan ActivityPersistInterval = TimeSpan.FromMinutes(5);

    // ── Encrypted persistence (optional) ────────────────────────────────
    //
    // Set by EnablePersistenceAsync. Every Put/Remove afterwards rewrites
    // the file with the merged state.
    private Client?    _agent;
    private string?    _path;
    /// <summary>Domain-separated context for the sessions-file key.</summary>
    private const  string SkeyContext = "zaldador.identityagent.sessions.v1";
    private const  int    LockWaitSeconds = 10;

    // ── Tombstones ──
    //
    // Session codes removed by this instance. Every save merges the file
    // on disk into its output; the tombstones drop the removed rows from
    // that merge so another writer's copy doesn't bring them back.
    private readonly ConcurrentDictionary<string, byte> _removed = new();

    public void Put(AgentSessionEntry entry)
    {
        _bySessionCode[entry.SessionCode] = entry;
        // Fire-and-forget; a no-op until persistence is enabled.
        _ = SaveIfEnabledAsync();
    }

    public AgentSessionEntry? Get(string sessionCode)
    {
        if (!_bySessionCode.TryGetValue(sessionCode, out var entry))
            return null;

        // Touch LastSeenUtc at most once a minute, and save that touch at
        // most once per ActivityPersistInterval, so per-request validation
        // doesn't rewrite the file on every call.
        var observedNow = DateTimeOffset.UtcNow;
        if (observedNow - entry.EffectiveLastSeen > TimeSpan.FromMinutes(1))
        {
            // Records are immutable, so the touch replaces the stored value, unless the row was
            // removed or replaced meanwhile. The `entry` returned below is the value read before
            // the touch.
            _bySessionCode.TryUpdate(sessionCode, entry with { LastSeenUtc = observedNow }, entry);

            if (observedNow - _lastActivityPersist > ActivityPersistInterval)
            {
                _lastActivityPersist = observedNow;
                _ = SaveIfEnabledAsync();
            }
        }

        return entry;
    }

    public bool Remove(string sessionCode)
    {
        var removed = _bySessionCode.TryRemove(sessionCode, out _);
        if (removed)
        {
            // Tombstone BEFORE the save so this instance's own save suppresses
            // the disk row it removes.
            _removed[sessionCode] = 1;
        }
        // Skip the save when nothing was removed, so unknown codes don't
        // rewrite the file once per request.
        if (removed) _ = SaveIfEnabledAsync();
        return removed;
    }

    /// <summary>
    /// Stored owner email of a session, or "" when the code is unknown.
    /// </summary>
    public string OwnerOf(string? sessionCode)
        => _bySessionCode.TryGetValue(sessionCode ?? "", out var e) ? e.Email : "";

    /// <summary>
    /// Owner-gated removal: remove the row only if it is recorded under the
    /// claimed email (trimmed, case-insensitive). Unknown code and foreign
    /// owner both return false.
    /// </summary>
    public bool RemoveAsOwner(string sessionCode, string claimant)
    {
        if (!_bySessionCode.TryGetValue(sessionCode ?? "", out var entry)) return false;
        // Both sides are trimmed and compared ignoring case. A null claimant is treated as "",
        // which matches only an empty stored email.
        if (!string.Equals(entry.Email.Trim(), (claimant ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // Goes through Remove so the code is tombstoned and the file rewritten.
        return Remove(sessionCode!);
    }

    /// <summary>
    /// Owner-gated eviction with the same ownership check as
    /// <see cref="RemoveAsOwner"/>, dropping the row from memory only
    /// (no tombstone, no save).
    /// </summary>
    public bool EvictAsOwner(string sessionCode, string claimant)
    {
        if (!_bySessionCode.TryGetValue(sessionCode ?? "", out var entry)) return false;
        if (!string.Equals(entry.Email.Trim(), (claimant ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        // Memory only. The row stays in the file and is not tombstoned. The next save merges it
        // back from disk, and the adopt loop in SaveIfEnabledAsync restores it here.
        return _bySessionCode.TryRemove(sessionCode!, out _);
    }

    /// <summary>
    /// Every session owned by the given email (trimmed, case-insensitive),
    /// with its creation and effective last-seen times.
    /// </summary>
    public IReadOnlyList<(string Code, DateTimeOffset Utc, DateTimeOffset LastSeenUtc)> ListFor(string email)
    {
        var results = new List<(string, DateTimeOffset, DateTimeOffset)>();
        // Enumerating a ConcurrentDictionary does not throw if it changes concurrently. Rows added
        // or removed during the loop may or may not appear.
        foreach (var kv in _bySessionCode)
        {
            if (string.Equals(kv.Value.Email.Trim(), (email ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                results.Add((kv.Key, kv.Value.CreatedAtUtc, kv.Value.EffectiveLastSeen));
            }
        }
        return results;
    }

    /// <summary>
    /// Idle eviction for one session: remove it iff its effective last-seen
    /// time is at least <paramref name="idleFor"/> in the past. Returns false
    /// when unknown or still fresh.
    /// </summary>
    public bool RemoveIfIdle(string sessionCode, TimeSpan idleFor)
    {
        if (!_bySessionCode.TryGetValue(sessionCode, out var entry)) return false;
        // An age exactly equal to idleFor counts as idle. With idleFor of 30 minutes, a row last
        // seen 30:00 ago is removed.
        if (DateTimeOffset.UtcNow - entry.EffectiveLastSeen < idleFor) return false;
        // Removal through Remove tombstones the code and saves.
        return Remove(sessionCode);
    }

    /// <summary>
    /// Enable encrypted on-disk persistence. Call once during bootstrap,
    /// before the first <see cref="Put"/>/<see cref="Remove"/>.
    ///
    /// Loads any existing state. If the on-disk file fails to decrypt
    /// (key rotation, agent skey changed, file corruption), the in-memory
    /// state stays empty and the next save overwrites the bad file.
    /// </summary>
    public async Task EnablePersistenceAsync(Client agent, string filePath, CancellationToken ct = default)
    {
        _agent = agent ?? throw new ArgumentNullException(nameof(agent));
        _path  = filePath ?? throw new ArgumentNullException(nameof(filePath));
        // Loading adds to whatever is already in memory. A file row overwrites an in-memory row
        // with the same code.
        await LoadAsync(ct).ConfigureAwait(false);
    }

    // ── File format ─────────────────────────────────────────────────────
    //
    //   File = the agent's shared-key encryption of JSON( List<AgentSessionEntry> ),
    //          keyed by FetchInternalKeyAsync(SkeyContext).
    //
    // Load failures (decrypt failure, JSON parse failure) collapse to "start
    // empty". Save failures are written to the console so an operator
    // notices when the disk side is going wrong; the in-memory state stays
    // authoritative.

    private async Task LoadAsync(CancellationToken ct)
    {
        if (_agent is null || _path is null) return;
        if (!File.Exists(_path)) return;

        try
        {
            var fileText = await File.ReadAllTextAsync(_path, ct).ConfigureAwait(false);
            // An empty or whitespace-only file counts as "no rows", not as a decrypt failure.
            if (string.IsNullOrWhiteSpace(fileText)) return;

            var skey = await _agent.FetchInternalKeyAsync(SkeyContext).ConfigureAwait(false);
            var json = ExtractBody(await _agent
                .DecryptMessageUsingSharedKeyAsync(fileText, skey, false)
                .ConfigureAwait(false));
            var entries = JsonSerializer.Deserialize<List<AgentSessionEntry>>(json);

            var loaded = 0;
            var migrated = 0;
            foreach (var e in entries ?? new List<AgentSessionEntry>())
            {
                // Files written before LastSeenUtc existed: adopt the
                // creation time as last-seen.
                AgentSessionEntry loadedEntry;
                if (e.LastSeenUtc is null)
                {
                    loadedEntry = e with { LastSeenUtc = e.CreatedAtUtc };
                    migrated++;
                }
                else
                {
                    loadedEntry = e;
                }
                // If the file holds a code twice, the later row wins.
                _bySessionCode[loadedEntry.SessionCode] = loadedEntry;
                loaded++;
            }
            Console.WriteLine($"[AgentSessionStore] loaded {loaded} persisted session(s) from {_path}"
                + (migrated > 0 ? $" ({migrated} pre-LastSeenUtc entr{(migrated == 1 ? "y" : "ies")} adopted CreatedAtUtc)" : ""));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AgentSessionStore] load failed ({ex.GetType().Name}: {ex.Message}) — starting empty.");
        }
    }

    /// <summary>
    /// Serialize + encrypt + write the current state, merged with the file
    /// on disk. Atomic via write-to-temp + replace-original.
    /// </summary>
    private async Task SaveIfEnabledAsync()
    {
        if (_agent is null || _path is null) return;

        // Hold an exclusive lock on a sidecar `.lock` file for the duration
        // of read+merge+write. The lock is released even on exception so a
        // failed writer doesn't block the next one.
        //
        // Wait up to LockWaitSeconds; if someone else holds it that long,
        // drop this save — the next change saves again.
        var lockPath = _path + ".lock";
        FileStream? lockFs = null;
        // The deadline is 10 s, polled every 100 ms, which gives roughly a hundred attempts before
        // the save is dropped.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(LockWaitSeconds);
        while (lockFs is null)
        {
            try
            {
                // FileShare.None makes this open the cross-process mutex. OpenOrCreate leaves the
                // .lock file in place after release; it is never deleted.
                lockFs = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException)
            {
                // Only IOException is retried. Any other exception from opening the lock leaves
                // this method without saving.
                if (DateTimeOffset.UtcNow > deadline)
                {
                    Console.WriteLine($"[AgentSessionStore] save skipped: {lockPath} busy for {LockWaitSeconds}s");
                    return;
                }
                await Task.Delay(100).ConfigureAwait(false);
            }
        }

        try
        {
            var skey = await _agent.FetchInternalKeyAsync(SkeyContext).ConfigureAwait(false);

            // Merge with whatever is currently on disk so this save doesn't
            // erase rows another writer persisted. Our own rows win, and our
            // tombstones drop the rows this instance removed.
            var merged = new Dictionary<string, AgentSessionEntry>(StringComparer.Ordinal);
            if (File.Exists(_path))
            {
                try
                {
                    var existingText = await File.ReadAllTextAsync(_path).ConfigureAwait(false);
                    var existingJson = ExtractBody(await _agent
                        .DecryptMessageUsingSharedKeyAsync(existingText, skey, false)
                        .ConfigureAwait(false));
                    var existing = JsonSerializer.Deserialize<List<AgentSessionEntry>>(existingJson);
                    if (existing is not null)
                    {
                        foreach (var e in existing)
                        {
                            merged[e.SessionCode] = e;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The file is then overwritten with this instance's rows alone. Rows that only
                    // another writer held are lost from disk.
                    Console.WriteLine($"[AgentSessionStore] could not merge existing file ({ex.GetType().Name}) - writing own state only");
                }
            }

            // Order matters. Disk rows go in first, our rows overwrite them, and tombstones are
            // applied last. Any other order would let a stale disk copy win or bring back a
            // removed row.
            foreach (var kv in _bySessionCode)
            {
                merged[kv.Key] = kv.Value;
            }
            // _removed is never cleared. A tombstoned code stays excluded from every later save by
            // this instance.
            foreach (var code in _removed.Keys)
            {
                merged.Remove(code);
            }

            var json = JsonSerializer.Serialize(merged.Values.ToList());
            var cipher = await _agent.EncryptMessageUsingSharedKeyAsync(_agent.Name, json, skey).ConfigureAwait(false);

            // Write to a UNIQUE temp file and atomically replace the original.
            var tmpPath = $"{_path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            await File.WriteAllTextAsync(tmpPath, cipher).ConfigureAwait(false);
            // Readers see either the old file or the complete new one, never a partial write.
            File.Move(tmpPath, _path, overwrite: true);

            // Adopt locally whatever the merge added from disk but this
            // instance doesn't hold yet, so subsequent saves keep it.
            foreach (var (key, entry) in merged)
            {
                // TryAdd never overwrites a row already in memory. Codes tombstoned while this save
                // ran are skipped, so a removed row is not re-adopted.
                if (!_removed.ContainsKey(key)) _bySessionCode.TryAdd(key, entry);
            }

            Console.WriteLine($"[AgentSessionStore] persisted {merged.Count} session(s) to {_path}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AgentSessionStore] save failed ({ex.GetType().Name}: {ex.Message}).");
        }
        finally
        {
            // lockFs is non-null here: the wait loop exits only once the stream is open, and
            // otherwise returns before the try.
            try { lockFs.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Returns the string "BODY" or "body" property of a JSON envelope. Text that is not JSON,
    /// lacks both properties, or has a non-string body is returned unchanged; GetString throws in
    /// the last case, and the catch handles it.
    /// </summary>
    private static string ExtractBody(string envelope)
    {
        try
        {
            using var doc = JsonDocument.Parse(envelope);
            if (doc.RootElement.TryGetProperty("BODY", out var bodyEl) ||
                doc.RootElement.TryGetProperty("body", out bodyEl))
                return bodyEl.GetString() ?? envelope;
        }
        catch { /* not envelope format — fall through */ }
        return envelope;
    }
}
