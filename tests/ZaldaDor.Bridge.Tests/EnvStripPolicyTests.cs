/*
 * Checks EnvStripPolicy.Apply, which removes variables from a dictionary in place. By default
 * names that look like credentials are removed, Keep exempts names regardless of case, and Strip
 * adds names; with Pattern off, only the Strip names go.
 */
using ZaldaDor.Bridge.IdentityAgent;

namespace ZaldaDor.Bridge.Tests;

public class EnvStripPolicyTests
{
    [Fact]
    public void CredentialsAreStrippedUnlessKept()
    {
        var env = new Dictionary<string, string>
        {
            ["PATH"] = "/bin", ["ZALDADOR_ASK_SECRET"] = "s", ["OPENAI_API_KEY"] = "k", ["gh_token"] = "t",
            ["DB_PASSWORD"] = "p", ["AWS_CREDENTIALS"] = "c", ["HOME"] = "/root", ["MY_SECRET_OK"] = "kept", ["LANG"] = "C",
        };
        new EnvStripPolicy { Keep = { "my_secret_ok" }, Strip = { "LANG" } }.Apply(env);
        // Order() sorts the keys so the assert does not depend on dictionary order.
        Assert.Equal(["HOME", "MY_SECRET_OK", "PATH"], env.Keys.Order());
    }

    [Fact]
    public void WithoutThePatternOnlyNamedKeysGo()
    {
        var env = new Dictionary<string, string> { ["API_KEY"] = "k", ["LANG"] = "C" };
        new EnvStripPolicy { Pattern = false, Strip = { "lang" } }.Apply(env);
        Assert.Equal(["API_KEY"], env.Keys);
    }
}
