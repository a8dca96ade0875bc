/*
 * Converts a consent-history record received over IPC into a display row, substituting fallback
 * text for blank fields, localizing the approve/deny decision, and choosing a check or cross glyph
 * with a matching theme brush. The time column combines the local start time with the session
 * length.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Media;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.I18n;

namespace AlriVio.Agent.Tray.Views.Tabs;

public class ConsentHistoryItem
{
    public string OperatorName { get; set; } = "";
    public string SessionType { get; set; } = "";
    public string Decision { get; set; } = "";
    public string RelativeTime { get; set; } = "";
    public string Glyph { get; set; } = "✓";
    public IBrush? ColorBrush { get; set; }

    /// <summary>
    /// ColorBrush is null when the host cannot resolve the resource key or the resource is not a
    /// brush.
    /// </summary>
    public static ConsentHistoryItem FromIpcItem(ConsentHistoryItemPayload p, UserControl resourceHost) => new()
    {
        OperatorName = string.IsNullOrEmpty(p.OperatorName) ? "—" : p.OperatorName,
        SessionType = string.IsNullOrEmpty(p.SessionType) ? "desktop" : p.SessionType,
        Decision = T.Get(p.Approved ? "privacy.session_approved" : "privacy.session_denied"),
        RelativeTime = FormatStartedAndDuration(p.CreatedAt, p.EndedAt),
        Glyph = p.Approved ? "✓" : "✗",
        ColorBrush = resourceHost.FindResource(p.Approved ? "SuccessBrush" : "ErrorBrush") as IBrush,
    };

    /// <summary>Start date/time and session duration, e.g. "28.04.2026  /  00:25".</summary>
    private static string FormatStartedAndDuration(string? startedIso, string? endedIso)
    {
        if (string.IsNullOrEmpty(startedIso)) return "—";
        // RoundtripKind keeps UTC or offset information so ToLocalTime converts correctly, and an
        // unparseable start value is shown unchanged.
        if (!DateTime.TryParse(startedIso, null, DateTimeStyles.RoundtripKind, out var started))
            return startedIso;
        var startedLocal = started.ToLocalTime();
        var dateStr = startedLocal.ToString("dd.MM.yyyy  /  HH:mm");

        string durationStr;
        // A missing end time means the session is still running.
        if (string.IsNullOrEmpty(endedIso))
        {
            durationStr = T.Get("privacy.session_in_progress");
        }
        else if (DateTime.TryParse(endedIso, null, DateTimeStyles.RoundtripKind, out var ended))
        {
            var diff = ended - started;
            // An end before the start clamps to zero rather than showing negative values.
            if (diff.TotalSeconds < 0) diff = TimeSpan.Zero;
            // Hours come from TotalHours so lengths past a day keep counting: 26 h 5 min gives
            // "26:05", not "02:05".
            int hours = (int)Math.Floor(diff.TotalHours);
            int minutes = diff.Minutes;
            durationStr = $"{hours:00}:{minutes:00}";
        }
        else
        {
            durationStr = "—";
        }

        return T.Get("privacy.session_format", ("date", dateStr), ("duration", durationStr));
    }
}
