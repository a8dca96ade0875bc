/*
 * Turns one support ticket snapshot from IPC into a display card model: FromSnapshot copies the
 * ticket's id, sequence and status and asks StatusTextMapper for three text rows, while the brush
 * and cursor properties derive the card's look from Status. Brushes are looked up in the current
 * application's resources on every read, so nothing is cached, and a brush is null when there is
 * no current application or the resource found is not a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AlriVio.Agent.Common.Ipc;
using AlriVio.Agent.Tray.Support;

namespace AlriVio.Agent.Tray.Views.Tabs;

public class TicketCardVm
{
    public string TicketId { get; set; } = "";
    public int TicketSeq { get; set; }
    /// <summary>
    /// Matched against the literals "on_hold", "resolved" and "new"; any other value, including the
    /// empty default, gets the success styling and the Hand cursor.
    /// </summary>
    public string Status { get; set; } = "";
    /// <summary>
    /// The three rows are filled only by FromSnapshot, so a card built another way keeps empty
    /// strings.
    /// </summary>
    public string Row1 { get; set; } = "";
    public string Row2 { get; set; } = "";
    public string Row3 { get; set; } = "";

    /// <summary>카드 배경 — v0.59.12. resolved 는 <c>BgSecondary</c> 톤으로 카드 죽이기, on_hold 는 amber dim.</summary>
    public IBrush? BackgroundBrush =>
        Status switch
        {
            "on_hold"  => Application.Current?.FindResource("WarningDimBrush") as IBrush
                          ?? Application.Current?.FindResource("SuccessDimBrush") as IBrush,
            "resolved" => Application.Current?.FindResource("BgSecondary") as IBrush,
            _          => Application.Current?.FindResource("SuccessDimBrush") as IBrush,
        };

    /// <summary>카드 border — 상태별 accent. active=success, on_hold=warning, resolved=subtle.</summary>
    public IBrush? BorderBrushBound =>
        Status switch
        {
            "on_hold"  => Application.Current?.FindResource("WarningBrush") as IBrush
                          ?? Application.Current?.FindResource("SuccessBrush") as IBrush,
            "resolved" => Application.Current?.FindResource("BorderSubtleBrush") as IBrush,
            _          => Application.Current?.FindResource("SuccessBrush") as IBrush,
        };

    /// <summary>카드 좌측 3px accent 색.</summary>
    public IBrush? AccentBrushBound =>
        Status switch
        {
            "on_hold"  => Application.Current?.FindResource("WarningBrush") as IBrush
                          ?? Application.Current?.FindResource("SuccessBrush") as IBrush,
            "resolved" => Application.Current?.FindResource("TextSecondary") as IBrush,
            _          => Application.Current?.FindResource("SuccessBrush") as IBrush,
        };

    /// <summary>Hover feedback — new 상태 카드만 Arrow, 나머지는 Hand. VM 자체에서 계산.</summary>
    public Cursor CardCursor => Status == "new" ? new Cursor(StandardCursorType.Arrow) : new Cursor(StandardCursorType.Hand);

    /// <summary>
    /// The mapper receives the assignee name for Row1, the sequence for Row2 and the hold reason
    /// name for Row3, each together with the status, so it decides per status what each row says.
    /// </summary>
    public static TicketCardVm FromSnapshot(SupportTicketEntry t) => new()
    {
        TicketId   = t.TicketId,
        TicketSeq  = t.TicketSeq,
        Status     = t.Status,
        Row1 = StatusTextMapper.Row1(t.Status, t.AssigneeName),
        Row2 = StatusTextMapper.Row2(t.Status, t.TicketSeq),
        Row3 = StatusTextMapper.Row3(t.Status, t.HoldReasonName),
    };
}
