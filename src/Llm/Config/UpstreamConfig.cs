using YamlDotNet.Serialization;

namespace ZaldaDor.Bridge.Llm.Config;

/// <summary>
/// YAML schema for the bridge's upstream routing. Mirrors the spec:
/// <code>
/// upstreams:
///   - match: "gemma-*"
///     shape: "ollama"
///     url: "http://10.255.254.3:11434"
///     auth: "none"
///   - match: "claude-*"
///     shape: "anthropic"
///     url: "https://api.anthropic.com"
///     auth: "api-key"
///     secret: "${ANTHROPIC_API_KEY}"
/// </code>
/// </summary>
public sealed class RouterConfig
{
    public List<UpstreamEntry> Upstreams { get; set; } = new();

    /// <summary>Loads router config from disk, resolving ${ENV} secret placeholders.</summary>
    public static RouterConfig Load(string yamlPath)
    {
        if (!File.Exists(yamlPath))
            throw new FileNotFoundException($"Router config not found: {yamlPath}");

        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.LowerCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        var yaml = File.ReadAllText(yamlPath);
        // An empty YAML file deserializes to null. Falling back to an empty config means Resolve
        // returns null for every model instead of throwing.
        var cfg = deserializer.Deserialize<RouterConfig>(yaml) ?? new RouterConfig();

        foreach (var entry in cfg.Upstreams)
        {
            // Secrets are resolved once, here. An environment variable changed after load is not
            // picked up until Load runs again.
            entry.Secret = ResolveEnv(entry.Secret);
        }
        return cfg;
    }

    /// <summary>
    /// Resolve which upstream a given model id (and optionally request shape)
    /// should be routed to. First match wins; entries with no match pattern
    /// are skipped.
    /// </summary>
    public UpstreamEntry? Resolve(string model, string shape = "")
    {
        foreach (var up in Upstreams)
        {
            if (string.IsNullOrEmpty(up.Match)) continue;
            // The shape gate applies only when both the entry and the caller give a shape,
            // compared ignoring case. If either side is empty, the entry accepts any shape.
            if (!string.IsNullOrEmpty(up.Shape)
                && !string.IsNullOrEmpty(shape)
                && !string.Equals(up.Shape, shape, StringComparison.OrdinalIgnoreCase))
                continue;

            if (GlobMatch(model, up.Match))
                return up;
        }
        return null;
    }

    private static string ResolveEnv(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // ${VAR} → env var; otherwise return as-is.
        if (value.StartsWith("${") && value.EndsWith("}"))
        {
            // Strips the "${" prefix and "}" suffix (three characters in all), so
            // "${ANTHROPIC_API_KEY}" yields the name ANTHROPIC_API_KEY. An unset variable resolves
            // to "", not to the placeholder text.
            var name = value.Substring(2, value.Length - 3);
            return Environment.GetEnvironmentVariable(name) ?? string.Empty;
        }
        return value;
    }

    /// <summary>
    /// Tiny glob matcher: supports '*' (any chars) and '?' (single char).
    /// Used for matching model ids like 'gemma-*' against request model names.
    /// </summary>
    private static bool GlobMatch(string input, string pattern)
    {
        // starS/starP remember the most recent '*' so that a later mismatch can backtrack.
        // Characters compare exactly, so matching is case-sensitive.
        int s = 0, p = 0, starS = -1, starP = -1;
        while (s < input.Length)
        {
            if (p < pattern.Length && (pattern[p] == input[s] || pattern[p] == '?'))
            {
                s++; p++;
                continue;
            }
            if (p < pattern.Length && pattern[p] == '*')
            {
                starS = s; starP = p;
                p++;
                continue;
            }
            if (starP != -1)
            {
                // Backtrack: the last '*' absorbs one more input character, and matching resumes
                // just after it.
                p = starP + 1; starS++; s = starS;
                continue;
            }
            return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}

/// <summary>One row of the YAML upstreams: list.</summary>
public sealed class UpstreamEntry
{
    /// <summary>Glob pattern matched against the incoming model id.</summary>
    public string Match { get; set; } = string.Empty;

    /// <summary>
    /// Optional shape gate: "ollama", "openai", "anthropic", or "" (auto —
    /// match against any request shape).
    /// </summary>
    public string Shape { get; set; } = string.Empty;

    /// <summary>Absolute base URL of the upstream endpoint.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>Authentication mode for the upstream, e.g. "none" or "api-key".</summary>
    public string Auth { get; set; } = "none";

    /// <summary>
    /// Secret used with <see cref="Auth"/>.
    /// Resolved from ${ENV_VAR} placeholders at config-load time.
    /// </summary>
    public string Secret { get; set; } = string.Empty;

    /// <summary>Optional extra headers (key=value) to forward.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();
}
