using System;

namespace AlriVio.Agent.Platform;

/// <summary>
/// Options for a screen recording session written to an output directory.
/// </summary>
public sealed record ScreenRecordingOptions(
    string SessionId,
    string OutputDirectory,
    string? DisplayId = null,
    int Fps = 30,
    int? Width = null,
    int? Height = null,
    bool CaptureCursor = true,
    RecordingCompression Compression = RecordingCompression.H264_Veryfast,
    int? MaxDurationSeconds = null);

/// <summary>
/// Outcome of one recording session, matched to its options by SessionId. Success with a null Error
/// is the normal case; the size and count fields still carry whatever was produced when Success is
/// false.
/// </summary>
public sealed record RecordingResult(
    string SessionId,
    string Mp4Path,
    string PtsSidecarPath,
    TimeSpan Duration,
    long FrameCount,
    long Mp4Bytes,
    bool Success,
    string? Error);
