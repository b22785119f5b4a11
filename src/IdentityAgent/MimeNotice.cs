using System.Text;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// MIME-style text encoding for the leave_message flow.
///
/// Why MIME? We need a well-known text format with `From:`, `To:`, `Subject:` headers,
/// giving a structured place to flag "this came from another agent, NOT from the local user".
///
/// Format:
///     From: &lt;sender&gt;
///     To: &lt;recipient&gt;
///     Subject: &lt;subject&gt;
///     Date: Wed, 20 May 2026 22:33:00 +0000
///     Message-ID: &lt;&lt;guid&gt;@&lt;sender domain&gt;&gt;
///     MIME-Version: 1.0
///     Content-Type: text/plain; charset=utf-8
///
///     &lt;body&gt;
/// </summary>
public static class MimeNotice
{
    /// <summary>
    /// `X-ZaldaDor-Kind` carries the message kind so receivers can flag the message
    /// contents correctly. Omitted when no kind is given.
    /// </summary>
    public const string KindHeader = "X-ZaldaDor-Kind";

    /// <summary>`X-ZaldaDor-Session` is an optional id used to thread a Q&amp;A round-trip.</summary>
    public const string SessionHeader = "X-ZaldaDor-Session";

    /// <summary>
    /// Headers with null or empty values are left out, so kind, sessionId and extra headers only
    /// appear when given. A null body becomes empty.
    /// </summary>
    public static string Build(string from, string to, string subject, string body,
        string? kind = null, string? sessionId = null, IReadOnlyDictionary<string,string>? extraHeaders = null)
    {
        var sb = new StringBuilder();
        AppendHeader(sb, "From", from);
        AppendHeader(sb, "To", to);
        AppendHeader(sb, "Subject", subject);
        // The invariant culture keeps day and month names in English. The literal +0000 is correct
        // because the time is UTC.
        AppendHeader(sb, "Date", DateTimeOffset.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss +0000",
            System.Globalization.CultureInfo.InvariantCulture));
        AppendHeader(sb, "Message-ID", $"<{Guid.NewGuid():N}@{(from.Contains('@') ? from[(from.IndexOf('@')+1)..] : from)}>");
        AppendHeader(sb, "MIME-Version", "1.0");
        AppendHeader(sb, "Content-Type", "text/plain; charset=utf-8");
        AppendHeader(sb, KindHeader, kind);
        AppendHeader(sb, SessionHeader, sessionId);
        if (extraHeaders is not null)
            foreach (var kv in extraHeaders) AppendHeader(sb, kv.Key, kv.Value);
        // This blank line ends the header block. Parse splits on the first CRLFCRLF it finds.
        sb.Append("\r\n");
        sb.Append(body ?? "");
        return sb.ToString();
    }

    /// <summary>
    /// Split a MIME envelope into its headers and body. If the text doesn't look like MIME
    /// (no header block separator present), returns empty headers + the original text as body.
    /// </summary>
    public static (IReadOnlyDictionary<string,string> Headers, string Body) Parse(string text)
    {
        var headers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return (headers, "");
        // CRLF is tried before a bare LF, so text using either line ending still parses.
        var sepIdx = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var sepLen = 4;
        if (sepIdx < 0)
        {
            sepIdx = text.IndexOf("\n\n", StringComparison.Ordinal);
            sepLen = 2;
        }
        if (sepIdx < 0) return (headers, text);
        var hdrBlock = text[..sepIdx].Replace("\r\n", "\n");
        foreach (var line in hdrBlock.Split('\n'))
        {
            // Only the first colon splits a line, so "Subject: re: hi" keeps the value "re: hi".
            // Lines with no name before a colon are skipped.
            var c = line.IndexOf(':');
            if (c <= 0) continue;
            var name = line[..c].Trim();
            var value = line[(c+1)..].Trim();
            // A repeated header keeps its last value. Names match case-insensitively.
            if (name.Length > 0) headers[name] = value;
        }
        // The body is returned exactly as it appears after the separator.
        return (headers, text[(sepIdx + sepLen)..]);
    }

    public static bool Looks(string text)
    {
        // Cheap heuristic: starts with "From:" or "MIME-Version:".
        if (string.IsNullOrEmpty(text)) return false;
        // Any leading whitespace makes this false.
        return text.StartsWith("From:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("MIME-Version:", StringComparison.OrdinalIgnoreCase);
    }

    private static void AppendHeader(StringBuilder sb, string name, string? value)
    {
        // The empty check happens before cleaning, so a value made only of CR and LF is still
        // written as an empty header.
        if (string.IsNullOrEmpty(value)) return;
        // Strip CR/LF from values to stop header injection.
        sb.Append(Clean(name)).Append(": ").Append(Clean(value)).Append("\r\n");
    }

    /// <summary>
    /// CR is removed and LF becomes a space, so no value or name can start a new header line.
    /// </summary>
    private static string Clean(string s) => s.Replace("\r", "").Replace("\n", " ").Trim();
}
