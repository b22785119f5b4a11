/*
 * Turns one InvokeRequest into one child-process run. The recipe supplies the executable and
 * arguments, and the environment is rebuilt from scratch. Stdout and stderr are captured, and the
 * exit code decides between a reply parsed by the recipe and an error result.
 */
using System.Collections;
using System.Diagnostics;

namespace ZaldaDor.Bridge.IdentityAgent;

/// <summary>
/// Runs a tool as a process, one process per message, as its <see cref="ProcessRecipe"/> says.
/// The environment is this process's plus <see cref="ProcessRecipe.Env"/>, then filtered by
/// <see cref="ProcessRecipe.EnvStrip"/>.
/// </summary>
public sealed class ProcessAgentConnector : IAgentConnector
{
    private readonly ProcessRecipe _recipe;

    public ProcessAgentConnector(ProcessRecipe recipe) => _recipe = recipe;

    public string Name => _recipe.Name;
    public SessionOwnership Ownership => _recipe.Ownership;

    public async Task<InvokeResult> InvokeAsync(InvokeRequest req, CancellationToken ct)
    {
        var (file, args) = _recipe.Build(req);
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        args.ForEach(psi.ArgumentList.Add);

        var env = new Dictionary<string, string>();
        foreach (DictionaryEntry e in Environment.GetEnvironmentVariables()) env[(string)e.Key] = (string?)e.Value ?? "";
        foreach (var (k, v) in _recipe.Env) env[k] = v;
        _recipe.EnvStrip.Apply(env);
        // ProcessStartInfo.Environment starts as a copy of the current environment, so clearing it
        // first is what keeps variables removed by EnvStrip from reaching the child.
        psi.Environment.Clear();
        foreach (var (k, v) in env) psi.Environment[k] = v;

        try
        {
            using var p = Process.Start(psi)!;
            // Both streams are drained while waiting for exit; otherwise a child that fills a pipe
            // buffer would block and never exit.
            var stdout = p.StandardOutput.ReadToEndAsync(ct);
            var stderr = p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            if (p.ExitCode != 0)
                return new InvokeResult(false, "", Error: $"{Name} exited with {p.ExitCode}: {(await stderr).Trim()}");
            var output = await stdout;
            return new InvokeResult(true, _recipe.ParseReply(output), _recipe.ParseSessionId?.Invoke(output));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new InvokeResult(false, "", Error: $"{Name} could not run: {ex.Message}");
        }
    }
}
