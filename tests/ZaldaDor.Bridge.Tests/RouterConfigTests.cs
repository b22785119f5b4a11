/*
 * Loads a YAML router file and checks RouterConfig.Resolve, which returns the first upstream whose
 * match glob fits the model and whose shape fits, when one is asked for. Comparisons are
 * case-sensitive. Secrets written as ${NAME} are read from the environment, an unset variable
 * yields an empty secret, and auth defaults to none.
 */
using ZaldaDor.Bridge.Llm.Config;

namespace ZaldaDor.Bridge.Tests;

public class RouterConfigTests
{
    [Fact]
    public void LoadsSecretsFromTheEnvironmentAndResolvesFirstMatchByModelAndShape()
    {
        Environment.SetEnvironmentVariable("ZALDADOR_TEST_UPSTREAM_KEY", "sk-test");
        var path = Path.Combine(TestSupport.TempDir(), "router.yaml");
        File.WriteAllText(path, """
            upstreams:
              - shape: "openai"
                url: "http://127.0.0.1:1/skipped-no-match"
              - match: "claude-*"
                shape: "anthropic"
                url: "http://127.0.0.1:2/v1/messages"
                auth: "x-api-key"
                secret: "${ZALDADOR_TEST_UPSTREAM_KEY}"
                headers:
                  anthropic-version: "2023-06-01"
              - match: "gpt-?o*"
                url: "http://127.0.0.1:3/v1/chat/completions"
                secret: "${ZALDADOR_TEST_UNSET_VARIABLE}"
            """);
        var cfg = RouterConfig.Load(path);

        var claude = cfg.Resolve("claude-sonnet", "anthropic")!;
        Assert.Equal(("sk-test", "2023-06-01"), (claude.Secret, claude.Headers["anthropic-version"]));
        // Without a shape, the same entry object is returned.
        Assert.Same(claude, cfg.Resolve("claude-sonnet"));
        // Null even though the first entry is openai, because an entry with no match pattern is
        // not chosen.
        Assert.Null(cfg.Resolve("claude-sonnet", "openai"));
        // Model and shape compare case-sensitively.
        Assert.Null(cfg.Resolve("Claude-sonnet", "ANTHROPIC"));

        // gpt-?o* needs exactly one character between "gpt-" and "o", so gpt-4o-mini matches and
        // gpt-4 does not.
        var gpt = cfg.Resolve("gpt-4o-mini", "openai")!;
        Assert.Equal(("http://127.0.0.1:3/v1/chat/completions", "", "none"), (gpt.Url, gpt.Secret, gpt.Auth));
        Assert.Null(cfg.Resolve("gpt-4", "openai"));
        Assert.Throws<FileNotFoundException>(() => RouterConfig.Load(path + ".missing"));
    }
}
