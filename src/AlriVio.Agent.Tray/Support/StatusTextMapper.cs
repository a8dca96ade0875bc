namespace AlriVio.Agent.Tray.Support;

/// <summary>
/// The three text rows of a support ticket card, by ticket status: "new" (waiting for a
/// technician), "on_hold", "resolved", and any other status as in progress.
/// </summary>
public static class StatusTextMapper
{
    public static string Row1(string status, string? assigneeName) => status switch
    {
        "new" => "Request received",
        "resolved" => "Resolved",
        "on_hold" => "On hold",
        _ => string.IsNullOrWhiteSpace(assigneeName) ? "A technician is working on it" : $"{assigneeName} is working on it",
    };

    public static string Row2(string status, int ticketSeq) => status switch
    {
        "new" => "Waiting for a technician",
        _ => $"Ticket #{ticketSeq}",
    };

    public static string Row3(string status, string? holdReasonName) => status switch
    {
        "new" => "You will be notified when it is taken",
        "on_hold" => string.IsNullOrWhiteSpace(holdReasonName) ? "Waiting" : holdReasonName,
        "resolved" => "Click to review it in the portal",
        _ => "Click to follow it in the portal",
    };
}
