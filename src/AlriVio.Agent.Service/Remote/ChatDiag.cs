using AlriVio.Agent.Common;

namespace AlriVio.Agent.Service.Remote;

/// <summary>Trace marks along the remote-session chat bridge path (helper spawn → tray notice), in the agent log.</summary>
internal static class ChatDiag
{
    public static void Mark(string tag, string sessionId, string detail)
        => Logger.Instance.Agent($"[ChatDiag] {tag} session={sessionId} {detail}");
}
