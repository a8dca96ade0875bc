namespace AlriVio.Agent.Common.Platform;

/// <summary>
/// Tiny abstraction over the filesystem operations the agent host uses.
/// </summary>
public interface IFileSystem
{
    /// <summary>
    /// These are the only filesystem calls the host uses, so any substitute must cover exactly
    /// these three.
    /// </summary>
    bool FileExists(string path);

    byte[] ReadAllBytes(string path);

    /// <summary>
    /// Replaces the whole file content with the given bytes.
    /// </summary>
    void WriteAllBytes(string path, byte[] bytes);
}
