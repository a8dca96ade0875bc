namespace AlriVio.Agent.Platform;

/// <summary>Options of one <see cref="IPatchEngine.InstallAsync"/> call.</summary>
public sealed record PatchInstallOptions;

/// <summary>Outcome of one <see cref="IPatchEngine.InstallAsync"/> call.</summary>
public sealed record PatchInstallResult;

/// <summary>Progress report of a running <see cref="IPatchEngine.InstallAsync"/> call.</summary>
public sealed record PatchProgress;
