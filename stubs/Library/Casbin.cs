// STAND-IN for the parts of Casbin.NET that BridgeMvidAuthorization calls (Casbin.NET is not
// served here). It evaluates the model text it is given: the request and policy definitions,
// the allow effect with an optional deny override, and a matcher of &&-joined
// globMatch(r.x, p.y) terms, where '*' matches any run of characters and '?' one character.
using Casbin.Model;
using Casbin.Persist;

namespace Casbin.Model
{
    public sealed class DefaultModel
    {
        public required string[] RequestTokens { get; init; }
        public required string[] PolicyTokens { get; init; }
        public required bool DenyOverrides { get; init; }
        /// <summary>Each term pairs a request field index with a policy field index.</summary>
        public required (int Request, int Policy)[] GlobTerms { get; init; }

        public static DefaultModel CreateFromText(string text)
        {
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Contains('='))
                .ToDictionary(l => l[..l.IndexOf('=')].Trim(), l => l[(l.IndexOf('=') + 1)..].Trim());
            string[] Tokens(string key) => lines[key].Split(',').Select(t => t.Trim()).ToArray();
            var r = Tokens("r");
            var p = Tokens("p");
            var terms = lines["m"].Split("&&").Select(term =>
            {
                var t = term.Trim();
                if (!t.StartsWith("globMatch(") || !t.EndsWith(')'))
                    throw new NotSupportedException($"matcher term not supported: {t}");
                var args = t["globMatch(".Length..^1].Split(',').Select(a => a.Trim()).ToArray();
                return (Array.IndexOf(r, args[0]["r.".Length..]), Array.IndexOf(p, args[1]["p.".Length..]));
            }).ToArray();
            return new DefaultModel
            {
                RequestTokens = r,
                PolicyTokens = p,
                DenyOverrides = lines["e"].Replace(" ", "").Contains("!some(where(p.eft==deny))"),
                GlobTerms = terms,
            };
        }
    }
}

namespace Casbin.Persist
{
    /// <summary>The enforcer's in-memory policy rules.</summary>
    public sealed class PolicyStore
    {
        public List<string[]> Rules { get; } = new();
    }
}

namespace Casbin
{
    public interface IEnforcer
    {
        bool AddPolicy(params string[] values);
        bool RemoveFilteredPolicy(int fieldIndex, params string[] fieldValues);
        void ClearPolicy();
        bool Enforce(params string[] request);
    }

    public sealed class Enforcer : IEnforcer
    {
        private readonly DefaultModel _model;
        private readonly PolicyStore _store = new();

        public Enforcer(DefaultModel model) => _model = model;

        public bool AddPolicy(params string[] values)
        {
            if (_store.Rules.Any(r => r.SequenceEqual(values))) return false;
            _store.Rules.Add(values);
            return true;
        }

        /// <summary>Removes the rules whose fields from fieldIndex on equal the values; an empty value matches any.</summary>
        public bool RemoveFilteredPolicy(int fieldIndex, params string[] fieldValues)
            => _store.Rules.RemoveAll(r => fieldValues.Select((v, i) => v == "" || r[fieldIndex + i] == v).All(x => x)) > 0;

        public void ClearPolicy() => _store.Rules.Clear();

        public bool Enforce(params string[] request)
        {
            var eft = Array.IndexOf(_model.PolicyTokens, "eft");
            var matched = _store.Rules
                .Where(rule => _model.GlobTerms.All(t => GlobMatch(request[t.Request], rule[t.Policy])))
                .Select(rule => eft < 0 ? "allow" : rule[eft])
                .ToList();
            return matched.Contains("allow") && !(_model.DenyOverrides && matched.Contains("deny"));
        }

        private static bool GlobMatch(string input, string pattern)
        {
            if (pattern.Length == 0) return input.Length == 0;
            if (pattern[0] == '*')
                return Enumerable.Range(0, input.Length + 1).Any(i => GlobMatch(input[i..], pattern[1..]));
            return input.Length > 0 && (pattern[0] == '?' || pattern[0] == input[0]) && GlobMatch(input[1..], pattern[1..]);
        }
    }
}
