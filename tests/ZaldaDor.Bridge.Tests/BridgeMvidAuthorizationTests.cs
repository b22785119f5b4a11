/*
 * Checks BridgeMvidAuthorization, which decides access by mvid, app and email patterns. The tests
 * cover deny rules beating allow rules, saving to a file that a new instance with the same client
 * identity can load, and a hash-chained audit log that notices reordered lines and stays one chain
 * under concurrent changes. They also check a file watcher that reloads rules saved by another
 * instance without dropping unsaved rules of its own.
 */
using ZaldaDor.AskClientLibrary;
using ZaldaDor.Bridge.Authorization;

namespace ZaldaDor.Bridge.Tests;

public class BridgeMvidAuthorizationTests
{
    static readonly Client Agent = new("bridge@zaldador.local");

    [Fact]
    public async Task DenyRulesRefuseAndSavedRulesLoadIntoANewInstance()
    {
        var path = Path.Combine(TestSupport.TempDir(), "allow.he");
        var authz = new BridgeMvidAuthorization(Agent, path);
        // A fresh instance allows any caller until the open wildcard is removed.
        Assert.True(authz.Authorize("any", "any", "any").Allowed);

        await authz.AddRuleAsync("mvid-1", "*", "*@evil.org", "deny", "blocked domain");
        await authz.TightenRemoveWildcardAsync();
        await authz.AddRuleAsync("mvid-?", "app*", "*");

        // The deny rule for *@evil.org beats the mvid-? / app* allow rule for the same caller, and
        // the result reports tier App.
        var denied = authz.Authorize("mvid-1", "app-x", "eve@evil.org");
        Assert.Equal((false, PolicyTier.App), (denied.Allowed, denied.Tier));
        Assert.True(authz.Authorize("mvid-1", "app-x", "bob@good.org").Allowed);
        // '?' stands for one character, so mvid-12 matches no rule once the wildcard is gone.
        Assert.False(authz.Authorize("mvid-12", "app-x", "bob@good.org").Allowed);
        // The saved rule file does not hold the mvid as plain text.
        Assert.DoesNotContain("mvid-1", File.ReadAllText(path));

        var reloaded = new BridgeMvidAuthorization(Agent, path);
        await reloaded.LoadAsync();
        Assert.False(reloaded.Authorize("mvid-1", "app-x", "eve@evil.org").Allowed);
        Assert.True(reloaded.Authorize("mvid-2", "app-y", "bob@good.org").Allowed);
        Assert.False(reloaded.Authorize("other", "app-y", "bob@good.org").Allowed);
        // The ordinal sort puts "mvid-1" before "mvid-?" because '1' (0x31) sorts below '?'
        // (0x3F), so the deny rule's email comes first.
        Assert.Equal(["*@evil.org", "*"], (await reloaded.ListRulesAsync()).OrderBy(r => r.Mvid, StringComparer.Ordinal).Select(r => r.Email));

        var stranger = new BridgeMvidAuthorization(new Client("someone-else@zaldador.local"), path);
        await stranger.LoadAsync();
        // A fresh instance would allow this caller; after loading a file saved under another
        // identity, this one denies it.
        Assert.False(stranger.Authorize("other", "app-y", "bob@good.org").Allowed);
    }

    [Fact]
    public async Task AuditChainVerifiesAndBreaksOnAnyChangedLine()
    {
        var path = Path.Combine(TestSupport.TempDir(), "allow.he");
        var authz = new BridgeMvidAuthorization(Agent, path);
        // With autoSave false only the explicit SaveAsync writes, so the log is add, remove, save
        // with seq 1, 2, 3.
        await authz.AddRuleAsync("m", "a", "e", autoSave: false);
        await authz.RemoveRuleAsync("m", "a", "e", autoSave: false);
        await authz.SaveAsync();

        var (entries, integrity) = await authz.ReadAuditLogAsync();
        Assert.True(integrity.IsValid, integrity.Reason);
        Assert.Equal(["add", "remove", "save"], entries.Select(e => e.Op));
        Assert.Equal([1L, 2, 3], entries.Select(e => e.Seq));

        var lines = File.ReadAllLines(authz.AuditFilePath);
        (lines[0], lines[1]) = (lines[1], lines[0]);
        File.WriteAllLines(authz.AuditFilePath, lines);
        var (_, broken) = await new BridgeMvidAuthorization(Agent, path).ReadAuditLogAsync();
        Assert.False(broken.IsValid);
        Assert.Equal(2, broken.FirstBrokenSeq);
    }

    [Fact]
    public async Task ConcurrentRuleChangesKeepOneAuditChain()
    {
        var authz = new BridgeMvidAuthorization(Agent, Path.Combine(TestSupport.TempDir(), "allow.he"));
        // Twenty adds run at once and must still form one valid chain of exactly 20 entries.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(i => authz.AddRuleAsync($"m{i}", "a", "e", autoSave: false)));

        var (entries, integrity) = await authz.ReadAuditLogAsync();
        Assert.True(integrity.IsValid, integrity.Reason);
        Assert.Equal(20, entries.Count);
    }

    [Fact]
    public async Task WatcherReloadsRulesSavedByAnotherWriter()
    {
        var path = Path.Combine(TestSupport.TempDir(), "allow.he");
        var watched = new BridgeMvidAuthorization(Agent, path);
        var reloaded = new TaskCompletionSource<int>();
        watched.StartFileWatcher(n => reloaded.TrySetResult(n));

        var writer = new BridgeMvidAuthorization(Agent, path);
        await writer.TightenRemoveWildcardAsync(autoSave: false);
        await writer.AddRuleAsync("only", "*", "*");

        // The writer removed the wildcard and saved one rule, so the reload callback reports 1.
        Assert.Equal(1, await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(watched.Authorize("other", "a", "e").Allowed);

        await watched.AddRuleAsync("saved", "*", "*");
        await watched.AddRuleAsync("staged", "*", "*", autoSave: false);
        await Task.Delay(1000);
        // A rule staged without saving is still in effect a second after the instance's own save,
        // so its watcher does not reload it away.
        Assert.True(watched.Authorize("staged", "a", "e").Allowed);
        watched.StopFileWatcher();
    }
}
