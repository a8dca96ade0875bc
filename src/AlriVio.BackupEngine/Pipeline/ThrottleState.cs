namespace AlriVio.BackupEngine.Pipeline;

/// <summary>Pause gate and per-block delay shared by the pipeline stages (tray pause/resume).</summary>
public sealed class ThrottleState
{
    private TaskCompletionSource? _paused;

    public int InterBlockDelayMs { get; set; }

    public bool IsPaused => Volatile.Read(ref _paused) != null;

    public void Pause() =>
        Interlocked.CompareExchange(ref _paused, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), null);

    public void Resume() => Interlocked.Exchange(ref _paused, null)?.TrySetResult();

    /// <summary>Completes at once unless paused; then completes on Resume.</summary>
    public Task WaitIfPausedAsync(CancellationToken ct) =>
        Volatile.Read(ref _paused)?.Task.WaitAsync(ct) ?? Task.CompletedTask;
}
