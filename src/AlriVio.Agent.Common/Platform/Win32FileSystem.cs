/*
 * Implements IFileSystem by forwarding each call straight to System.IO.File, with no added error
 * handling.
 */
namespace AlriVio.Agent.Common.Platform;

public sealed class Win32FileSystem : IFileSystem
{
    public bool FileExists(string path) => File.Exists(path);
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public void WriteAllBytes(string path, byte[] bytes) => File.WriteAllBytes(path, bytes);
}
