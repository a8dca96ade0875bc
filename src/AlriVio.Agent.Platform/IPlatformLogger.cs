namespace AlriVio.Agent.Platform;

/// <summary>
/// Platform log sink. Category names the subsystem (e.g. "heartbeat", "guard"); the level of each
/// method matches <see cref="LogLevel"/>. An exception, when given, is written with the message.
/// </summary>
public interface IPlatformLogger
{
    void Debug(string category, string message, Exception? ex = null);
    void Info(string category, string message, Exception? ex = null);
    void Warning(string category, string message, Exception? ex = null);
    void Error(string category, string message, Exception? ex = null);
    void Critical(string category, string message, Exception? ex = null);
}
