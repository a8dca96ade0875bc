namespace AlriVio.Agent.Platform;

/// <summary>Snimanje ekrana u MP4 sa pts sidecar datotekom.</summary>
public interface IScreenRecorder
{
    /// <summary>
    /// Check this before calling StartAsync.
    /// </summary>
    bool IsAvailable { get; }

    Task<IScreenRecordingSession> StartAsync(ScreenRecordingOptions options, CancellationToken ct);
}

/// <summary>Jedna aktivna sesija snimanja.</summary>
public interface IScreenRecordingSession : IAsyncDisposable
{
    string SessionId { get; }
    string Mp4Path { get; }
    string PtsSidecarPath { get; }
    bool IsRecording { get; }

    /// <summary>
    /// Stops the session and returns its result. Mp4Path and PtsSidecarPath are exposed before the
    /// stop.
    /// </summary>
    Task<RecordingResult> StopAsync(CancellationToken ct);
}

/// <summary>Kodek i preset kompresije snimka.</summary>
public enum RecordingCompression
{
    H264_Veryfast = 0,
    H264_Fast = 1,
    H264_Medium = 2,
    H265_Veryfast = 3,
}
