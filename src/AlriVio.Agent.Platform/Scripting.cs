using System;
using System.Collections.Generic;

namespace AlriVio.Agent.Platform;

/// <summary>
/// A script to run, with its language, source text, timeout,
/// working directory and environment.
/// </summary>
public sealed record ScriptRequest(
    string JobId,
    ScriptLanguage Language,
    string Source,
    TimeSpan Timeout,
    string? WorkingDirectory,
    IReadOnlyDictionary<string, string>? Environment,
    bool RunAsSystem);

/// <summary>
/// Output of one script run. TimedOut marks a run stopped at the request's Timeout, so ExitCode may
/// not come from the script itself then.
/// </summary>
public sealed record ScriptResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    TimeSpan Duration,
    bool TimedOut);
