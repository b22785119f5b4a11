/*
 * Keeps one GUID for the process. It reads the GUID from agent.uuid in a working directory, or
 * creates one and writes it there, and then caches it. Each new GUID adds a tab-separated line to
 * agent.uuid.history, and the GUID also names the audit log file.
 */
using System;
using System.IO;

namespace ZaldaDor.Bridge.Identity;

public static class AgentUuid
{
    private const string UuidFileName    = "agent.uuid";
    private const string HistoryFileName = "agent.uuid.history";
    private static readonly object _gate = new();
    /// <summary>
    /// Once set, every call returns this value and ignores workingDirectory until
    /// ResetCacheForTesting clears it.
    /// </summary>
    private static string? _cached;

    public static string GetOrCreate(string? workingDirectory = null)
    {
        if (_cached is not null) return _cached;
        lock (_gate)
        {
            // Checked again under the lock so that threads racing past the first check write only
            // one GUID.
            if (_cached is not null) return _cached;

            var dir      = workingDirectory ?? Environment.CurrentDirectory;
            var uuidPath = Path.Combine(dir, UuidFileName);

            if (File.Exists(uuidPath))
            {
                var existing = File.ReadAllText(uuidPath).Trim();
                // If the file's text is not a GUID, the code falls through and overwrites the file
                // with a fresh one.
                if (Guid.TryParse(existing, out _))
                {
                    _cached = existing;
                    return _cached;
                }
            }

            var fresh       = Guid.NewGuid().ToString();
            var historyPath = Path.Combine(dir, HistoryFileName);
            // A history file without a valid agent.uuid means the id was removed or damaged, so
            // the new line is logged as a rotation.
            var reason      = File.Exists(historyPath) ? "manual-rotation" : "first-generation";

            // Parse the previous entry for the audit trail.
            var previous = "";
            if (reason == "manual-rotation")
            {
                try
                {
                    var lines = File.ReadAllLines(historyPath);
                    if (lines.Length > 0)
                    {
                        var last = lines[^1].Split('\t');
                        // Split always yields at least one field, so previous is the GUID that the
                        // last history line recorded.
                        if (last.Length >= 1) previous = last[0];
                    }
                }
                catch { /* corrupt history → don't block boot */ }
            }

            File.WriteAllText(uuidPath, fresh);
            // Fields are the GUID, a UTC round-trip timestamp and the reason; a rotation adds
            // previous=<old GUID>.
            var entry = $"{fresh}\t{DateTime.UtcNow:O}\t{reason}";
            if (!string.IsNullOrEmpty(previous)) entry += $"\tprevious={previous}";
            File.AppendAllText(historyPath, entry + Environment.NewLine);

            _cached = fresh;
            return _cached;
        }
    }

    public static string AuditLogFileName(string? workingDirectory = null)
    {
        var uuid = GetOrCreate(workingDirectory);
        // The GUID may come from the cache, so it can belong to a different directory than the one
        // this path is joined to.
        return Path.Combine(workingDirectory ?? Environment.CurrentDirectory, uuid + ".audit.log");
    }

    public static void ResetCacheForTesting()
    {
        lock (_gate) { _cached = null; }
    }
}
