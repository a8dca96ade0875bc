namespace AlriVio.Agent.Common.Guards;

/// <summary>
/// A process's name, image path and signature verdict.
/// </summary>
public readonly record struct ProcInfo(string Name, string Path, bool? IsSigned);
