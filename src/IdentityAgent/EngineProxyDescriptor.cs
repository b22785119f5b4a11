using System.Collections.Generic;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Protocol adapter shape for an external AI engine CLI.
///
/// Shapes:
///   - OpenAiCompat: subprocess argv with %BASEURL% / %KEY% / %MODEL%
///     placeholders.
///   - AnthropicCompat: HTTP POST to Anthropic API.
///   - GoogleSdk: file-based handoff.
/// </summary>
public sealed record EngineProxyDescriptor(
    string Shape,
    string? BaseUrlEnv = null,
    string? KeyEnv = null,
    string? ModelEnv = null,
    string? Model = null,
    IReadOnlyList<string>? ArgsTemplate = null);
