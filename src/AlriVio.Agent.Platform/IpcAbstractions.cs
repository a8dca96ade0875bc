namespace AlriVio.Agent.Platform;

/// <summary>
/// Jedna ziva IPC konekcija izmedju UI plugina i Daemon-a.
/// </summary>
public interface IIpcConnection : IAsyncDisposable
{
    /// <summary>
    /// Identitet peer-a (uid procesa na drugoj strani socket-a), ako je poznat.
    /// </summary>
    int? PeerUid { get; }

    /// <summary>Salje celu poruku.</summary>
    Task SendAsync(ReadOnlyMemory<byte> line, CancellationToken ct);

    /// <summary>Vraca sledecu poruku, ili null ako je peer zatvorio stream.</summary>
    Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken ct);
}

/// <summary>
/// Aktivni listener na lokalnoj IPC tacki; staje sa <see cref="IAsyncDisposable.DisposeAsync"/>.
/// </summary>
public interface IIpcListener : IAsyncDisposable
{
    /// <summary>Ceka dok peer ne dodje, zatim vraca konekciju.</summary>
    Task<IIpcConnection> AcceptAsync(CancellationToken ct);
}

/// <summary>Fabrika za lokalni IPC transport.</summary>
public interface IIpcTransportFactory
{
    /// <summary>Otvara listener na kanalu sa zadatim imenom.</summary>
    IIpcListener CreateListener(string channelName);

    /// <summary>Otvara konekciju ka kanalu sa zadatim imenom.</summary>
    Task<IIpcConnection> ConnectAsync(string channelName, CancellationToken ct = default);
}
