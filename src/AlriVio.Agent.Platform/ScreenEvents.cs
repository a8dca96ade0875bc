/*
 * Immutable records for a display's properties, a captured JPEG frame with its size and UTC
 * capture time, and screen-stream settings.
 */
using System;

namespace AlriVio.Agent.Platform;

public sealed record DisplayInfo(
    string Id,
    int Width,
    int Height,
    int RefreshHz,
    double ScaleFactor,
    bool IsPrimary,
    string? Name);

public sealed record CapturedFrame(
    DateTime CapturedAtUtc,
    int Width,
    int Height,
    ReadOnlyMemory<byte> JpegData);

public sealed record ScreenStreamOptions(
    int Fps,
    int QualityPct,
    bool IncludeCursor);
