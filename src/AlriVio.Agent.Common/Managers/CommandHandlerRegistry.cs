/*
 * Routes incoming commands by mapping each command-envelope case to exactly one handler. It also
 * merges every registered handler's capability strings into one set without duplicates. Lookups
 * for an unregistered case return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrivio.Agent.V1;

namespace AlriVio.Agent.Common.Managers;

/// <summary>
/// Registry of ICommandHandler implementations keyed by the CommandEnvelope
/// oneof case. Used to route an incoming command to its handler.
/// </summary>
public sealed class CommandHandlerRegistry
{
    private readonly Dictionary<CommandEnvelope.CommandOneofCase, ICommandHandler> _handlers = new();
    private readonly HashSet<string> _capabilities = new();

    public void Register(ICommandHandler handler)
    {
        // The duplicate check throws before anything is stored, so a rejected handler adds no
        // capabilities.
        if (_handlers.ContainsKey(handler.Case))
            throw new InvalidOperationException($"CommandHandlerRegistry: case {handler.Case} already registered");
        _handlers[handler.Case] = handler;
        foreach (var cap in handler.Capabilities)
            _capabilities.Add(cap);
    }

    public IReadOnlyCollection<string> Capabilities => _capabilities;

    public ICommandHandler? GetHandler(CommandEnvelope.CommandOneofCase commandCase)
        => _handlers.TryGetValue(commandCase, out var h) ? h : null;

    /// <summary>
    /// Case names come from the enum's ToString.
    /// </summary>
    public IEnumerable<string> RegisteredCases => _handlers.Keys.Select(k => k.ToString());
}
