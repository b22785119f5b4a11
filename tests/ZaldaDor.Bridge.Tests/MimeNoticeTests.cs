/*
 * Checks that MimeNotice.Build writes a header block and body that Parse splits back apart, and
 * that Looks tells such text from plain text. Header lookups in these tests ignore case. A CR LF
 * inside a value is flattened to a space, so it cannot start a new header, and the kind header
 * appears only when a kind is given.
 */
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

public class MimeNoticeTests
{
    [Fact]
    public void BuiltNoticeParsesBackToItsHeadersAndBody()
    {
        var text = MimeNotice.Build("alice@example.org", "bob@example.org", "re: lunch", "line one\nline two",
            kind: "question", sessionId: "s-1", extraHeaders: new Dictionary<string, string> { ["X-Extra"] = "yes" });

        Assert.True(MimeNotice.Looks(text));
        var (headers, body) = MimeNotice.Parse(text);
        Assert.Equal("re: lunch", headers["subject"]);
        Assert.Equal("question", headers[MimeNotice.KindHeader]);
        Assert.Equal("s-1", headers[MimeNotice.SessionHeader]);
        Assert.Equal("yes", headers["X-Extra"]);
        // Build adds its own Message-ID, which here ends in "@example.org>".
        Assert.EndsWith("@example.org>", headers["Message-ID"]);
        Assert.Equal("line one\nline two", body);
    }

    [Fact]
    public void HeaderValuesCannotStartNewHeadersAndPlainTextIsAllBody()
    {
        var text = MimeNotice.Build("a@b", "c@d", "hi\r\nX-Injected: 1", "body");
        var (headers, _) = MimeNotice.Parse(text);
        Assert.False(headers.ContainsKey("X-Injected"));
        Assert.Equal("hi X-Injected: 1", headers["Subject"]);
        Assert.False(headers.ContainsKey(MimeNotice.KindHeader));

        // Text without a header block parses to no headers, with the whole text as body even
        // though it contains a colon; a leading space also keeps Looks false.
        var (none, plain) = MimeNotice.Parse("just a note: no headers");
        Assert.Empty(none);
        Assert.Equal("just a note: no headers", plain);
        Assert.False(MimeNotice.Looks(" From: x"));
    }
}
