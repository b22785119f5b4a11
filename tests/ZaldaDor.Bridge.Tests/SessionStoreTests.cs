/*
 * Tests two stores. AuthSessionStore keys pending pairing sessions by code, ignoring case, and
 * expires them on lookup. AgentSessionStore persists sessions to a file that does not contain the
 * owner's email in plain text, and that only a store enabled with the same client identity can
 * read back.
 */
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.Llm.Auth;

namespace ZaldaDor.Bridge.Tests;

public class SessionStoreTests
{
    static AuthSession Pending(string code, TimeSpan age) => new()
    {
        SessionCode = code, KyberPublic = [1], KyberPrivate = [2], CreatedAt = DateTimeOffset.UtcNow - age,
    };

    [Fact]
    public void AuthSessionsExpireOnLookupAndCodesIgnoreCase()
    {
        var store = new AuthSessionStore();
        // 590 seconds old is still live while 601 is expired, so the lifetime lies between the
        // two.
        Assert.True(store.TryAdd(Pending("AB12cd", TimeSpan.FromSeconds(590))));
        // The same code in a different case counts as a duplicate.
        Assert.False(store.TryAdd(Pending("ab12CD", TimeSpan.Zero)));
        Assert.True(store.TryAdd(Pending("old", TimeSpan.FromSeconds(601))));

        Assert.NotNull(store.Get("ab12cd"));
        Assert.Equal(2, store.Count);
        // Looking up the expired entry removes it, leaving Keys with only the first code in its
        // original casing.
        Assert.Null(store.Get("OLD"));
        Assert.Equal(["AB12cd"], store.Keys);
    }

    /// <summary>
    /// Last seen an hour ago, with Kgt 42, both checked after reload.
    /// </summary>
    static AgentSessionEntry Entry(string code, string email)
        => new(code, email, "login", "ask", 42, DateTimeOffset.UtcNow.AddHours(-1));

    [Fact]
    public async Task PersistedSessionsAreReadBackByASecondInstanceWithoutRemovedOnes()
    {
        var agent = new Client("bridge@zaldador.local");
        var path = Path.Combine(TestSupport.TempDir(), "sessions.he");
        var first = new AgentSessionStore();
        await first.EnablePersistenceAsync(agent, path);
        first.Put(Entry("keep", "Alice@Example.org "));
        first.Put(Entry("drop", "alice@example.org"));
        // Only the owner may remove a session.
        Assert.False(first.RemoveAsOwner("drop", "mallory@example.org"));
        Assert.True(first.RemoveAsOwner("drop", "alice@example.org"));

        // Persistence runs in the background, so a fresh instance is reloaded until it shows the
        // kept session and not the removed one.
        await TestSupport.EventuallyAsync(async () =>
        {
            var second = new AgentSessionStore();
            await second.EnablePersistenceAsync(agent, path);
            return second.Get("keep") is { Kgt: 42, LastSeenUtc: not null } && second.Get("drop") is null;
        });
        Assert.DoesNotContain("alice", File.ReadAllText(path), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(["keep"], first.ListFor("alice@example.org").Select(s => s.Code));

        var stranger = new AgentSessionStore();
        // The same file, read with another client's identity, yields nothing.
        await stranger.EnablePersistenceAsync(new Client("other@zaldador.local"), path);
        Assert.Null(stranger.Get("keep"));
    }
}
