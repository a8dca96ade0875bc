using AlriVio.Agent.Common;
using AlriVio.Agent.Common.Ipc;
using AlriVio.BackupEngine.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace AlriVio.BackupEngine.Database;

public sealed class SqlServerDumper
{
    private readonly DatabaseCredentials _creds;
    private readonly Logger _log = Logger.Instance;

    public SqlServerDumper(DatabaseCredentials creds)
    {
        _creds = creds;
    }

    /// <summary>
    /// Dump a SQL Server database using BACKUP DATABASE TO DISK, then return the .bak file as a stream.
    /// </summary>
    public async Task<Stream> DumpDatabaseAsync(string databaseName, string tempDir, CancellationToken ct)
    {
        // The minute-resolution timestamp means two dumps of the same database within one minute
        // target the same file, and WITH FORMAT overwrites it.
        var backupPath = Path.Combine(tempDir, $"dbdump-{databaseName}-{DateTime.UtcNow:yyyyMMddHHmm}.bak");
        var connString = BuildConnectionString();
        _log.Agent($"[SqlServer] Backing up {databaseName} to {backupPath}");

        await using var conn = new SqlConnection(connString);
        await conn.OpenAsync(ct);

        // The database name cannot be passed as a parameter, so it is bracket-quoted with any ']'
        // doubled; only the disk path goes through a parameter.
        var sql = $"BACKUP DATABASE [{databaseName?.Replace("]", "]]")}] TO DISK = @path WITH FORMAT, COMPRESSION";
        await using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@path", backupPath);
        // Large databases can take far longer than the default command timeout of 30 seconds; this
        // allows up to 7200 seconds.
        cmd.CommandTimeout = 7200; // 2 hours
        await cmd.ExecuteNonQueryAsync(ct);

        _log.Agent($"[SqlServer] Backup complete: {backupPath} ({new FileInfo(backupPath).Length / 1048576}MB)");

        // The caller owns the returned stream and the .bak file; neither is closed or deleted
        // here.
        return File.OpenRead(backupPath);
    }

    /// <summary>
    /// List user databases excluding system databases.
    /// </summary>
    public async Task<List<string>> ListDatabasesAsync(CancellationToken ct)
    {
        var connString = BuildConnectionString();
        await using var conn = new SqlConnection(connString);
        await conn.OpenAsync(ct);

        // database_id values 1 to 4 are the system databases; offline or restoring databases are
        // skipped because they cannot be backed up.
        await using var cmd = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE'", conn);
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var databases = new List<string>();
        while (await reader.ReadAsync(ct))
            databases.Add(reader.GetString(0));

        return databases;
    }

    /// <summary>
    /// The SQL Server instances installed on this machine (registry), as the engine's READY reports
    /// them in "databases"; null where they cannot be read.
    /// </summary>
    public static List<DiscoveredDatabaseDto>? DiscoverInstances()
    {
        const string Root = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        try
        {
            using var names = Registry.LocalMachine.OpenSubKey($@"{Root}\Instance Names\SQL");
            return names?.GetValueNames().Select(instance =>
            {
                // Each instance name maps to its id (MSSQL16.SQLEXPRESS), the key of its settings.
                var id = names.GetValue(instance) as string;
                using var setup = Registry.LocalMachine.OpenSubKey($@"{Root}\{id}\Setup");
                using var tcp = Registry.LocalMachine.OpenSubKey($@"{Root}\{id}\MSSQLServer\SuperSocketNetLib\Tcp\IPAll");
                var port = (tcp?.GetValue("TcpPort") as string) is { Length: > 0 } fixedPort ? fixedPort : tcp?.GetValue("TcpDynamicPorts") as string;
                return new DiscoveredDatabaseDto
                {
                    Engine = "sqlserver",
                    Version = setup?.GetValue("Version") as string ?? "",
                    Instances = [instance],
                    Port = int.TryParse(port, out var p) ? p : null
                };
            }).ToList() ?? [];
        }
        catch (Exception ex)
        {
            Logger.Instance.Debug($"[SqlServer] No instance list: {ex.Message}");
            return null;
        }
    }

    private string BuildConnectionString()
    {
        // For "localhost" the first listed instance is used as a named instance; any other host is
        // used as given. A null Username selects Windows integrated authentication. Only a server on
        // this machine (with or without ",port" or "\instance") keeps an unvalidated certificate.
        var server = _creds.Host?.Split(',', '\\')[0].ToLowerInvariant();
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = _creds.Host == "localhost" && _creds.Instances?.Count > 0
                ? $"localhost\\{_creds.Instances[0]}"
                : _creds.Host,
            IntegratedSecurity = _creds.Username == null,
            TrustServerCertificate = server is "localhost" or "." or "(local)" or "127.0.0.1" or "::1"
                || server == Environment.MachineName.ToLowerInvariant(),
        };

        if (_creds.Username != null)
        {
            builder.UserID = _creds.Username;
            builder.Password = _creds.Password;
        }

        return builder.ConnectionString;
    }
}
