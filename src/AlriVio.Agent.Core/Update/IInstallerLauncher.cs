using System.Threading;
using System.Threading.Tasks;

namespace AlriVio.Agent.Core.Update;

/// <summary>
/// Launches a verified installer as a detached process so the running agent
/// can exit and let the installer replace its binaries, then restart the
/// service. The launcher must not block on the installer — by definition
/// the installer will be terminating our process.
/// </summary>
public interface IInstallerLauncher
{
    /// <summary>
    /// The result should report whether the launch started, not how the install ended, because the
    /// installer ends this process.
    /// </summary>
    Task<bool> LaunchAsync(string installerPath, UpdateManifest manifest, CancellationToken ct);
}
