namespace AlriVio.Agent.Platform;

/// <summary>
/// Poziva skriptu i vraca <see cref="ScriptResult"/> na kraju.
/// </summary>
public interface IScriptExecutor
{
    /// <summary>
    /// The task completes only when the script has finished, and the whole result arrives at once.
    /// </summary>
    Task<ScriptResult> RunAsync(ScriptRequest request, CancellationToken ct);
}
