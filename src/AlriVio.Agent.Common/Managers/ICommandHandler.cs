using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Handles one command case and advertises the capabilities it provides.
/// </summary>
public interface ICommandHandler
{
    /// <summary>
    /// The envelope oneof case this handler answers; only one handler should claim a given case.
    /// </summary>
    CommandEnvelope.CommandOneofCase Case { get; }

    /// <summary>
    /// Capability names this handler advertises, gathered from every registered handler.
    /// </summary>
    IReadOnlyCollection<string> Capabilities { get; }

    Task<HandlerOutcome> HandleAsync(CommandEnvelope envelope, CancellationToken ct);
}
