namespace AlriVio.Agent.Platform;

/// <summary>
/// Izvor frejmova ekrana: lista ekrana, pojedinacni capture i stream.
/// </summary>
public interface IScreenCaptureEngine
{
    Task<IReadOnlyList<DisplayInfo>> ListDisplaysAsync(CancellationToken ct);
    /// <summary>
    /// The displayId should come from ListDisplaysAsync. StartStream and
    /// IInputInjector.MoveMouseAsync take the same id.
    /// </summary>
    Task<CapturedFrame> CaptureOnceAsync(string displayId, CancellationToken ct);

    /// <summary>Pokrece stream frejmova za zadati ekran.</summary>
    IScreenCaptureStream StartStream(string displayId, ScreenStreamOptions options);
}

/// <summary>Streaming counterpart — <see cref="IAsyncEnumerable{T}"/> frejmova.</summary>
public interface IScreenCaptureStream : IAsyncDisposable
{
    /// <summary>
    /// Disposing the stream ends it. Cancelling ct stops the enumeration of frames.
    /// </summary>
    IAsyncEnumerable<CapturedFrame> FramesAsync(CancellationToken ct);
}
