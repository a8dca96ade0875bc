using System.Collections.Concurrent;
using System.Security.Cryptography;
using AlriVio.Agent.Common.Guards;
using Xunit;

namespace AlriVio.Agent.Common.Tests;

/// <summary>
/// Guard scoring wired as RansomwareGuard wires it: detectors publish to the bus (canary events go
/// straight to the engine) and each escalation reaches OnResponseNeeded. No response engine is
/// attached, the PIDs are made up and the only folder watched is a fresh temp folder, so nothing is
/// suspended, killed or moved.
/// </summary>
public class GuardTests
{
    private const int FakePid = 1_999_999_901;

    private sealed class FixedPidResolver : IPidResolver
    {
        public bool TryResolvePid(string path, TimeSpan window, out int pid) { pid = FakePid; return true; }
    }

    private static (GuardEventBus Bus, ScoringEngine Engine, BlockingCollection<string> Actions) StartScoring()
    {
        var bus = new GuardEventBus();
        var engine = new ScoringEngine(bus, new GuardConfig(), new GuardEventLog(), Environment.ProcessId);
        var actions = new BlockingCollection<string>();
        engine.OnResponseNeeded = (action, score) => { if (score.Pid == FakePid) actions.Add(action); };
        engine.Start();
        return (bus, engine, actions);
    }

    private static string? Next(BlockingCollection<string> actions) =>
        actions.TryTake(out var a, TimeSpan.FromSeconds(10)) ? a : null;

    [Fact]
    public void Encrypted_document_writes_in_a_watched_folder_escalate_the_writer_to_suspend()
    {
        var dir = Directory.CreateTempSubdirectory("guard-bulk-").FullName;
        var (bus, engine, actions) = StartScoring();
        using var detector = new BulkChangeDetector(bus, new FixedPidResolver());
        try
        {
            detector.Start(new List<string>(), monitorNetworkDrives: false);
            detector.AddWatcher(dir);
            // Random bytes pass the entropy gate; as documents they count as encrypted writes, so five
            // give mass_encryption (5 -> 50 points), which the default thresholds map to suspend.
            for (int i = 0; i < 5; i++)
                File.WriteAllBytes(Path.Combine(dir, $"budget{i}.docx"), RandomNumberGenerator.GetBytes(4096));

            string? action;
            do action = Next(actions); while (action is "log" or "alert");
            Assert.Equal("suspend", action);
        }
        finally
        {
            engine.Dispose();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Bulk_signals_without_ciphertext_stop_at_alert_until_a_canary_hit_unlocks_kill()
    {
        var (bus, engine, actions) = StartScoring();
        try
        {
            GuardEvent Bulk(string type) => new() { Source = "bulk", EventType = type, Pid = FakePid, ProcessName = "tool.exe", IsSigned = false, BaseScore = 3 };
            bus.Publish(Bulk("extension_flood"));
            bus.Publish(Bulk("directory_sweep"));
            // 60 points would be suspend, but with only bulk evidence the attribution gate caps it.
            Assert.Equal("alert", Next(actions));
            Assert.False(actions.TryTake(out _, TimeSpan.FromSeconds(1)));

            engine.ProcessCanaryEvent(new GuardEvent
            {
                Source = "canary", EventType = "file_modified", Pid = FakePid, ProcessName = "tool.exe",
                AffectedFile = "/nonexistent/_0Audit_Intern_Q3_2023.xlsx", BaseScore = 5,
            });
            Assert.Equal("kill", Next(actions));
        }
        finally { engine.Dispose(); bus.Dispose(); }
    }

    [Fact]
    public void A_reused_pid_alerts_again_once_the_earlier_process_evidence_has_expired()
    {
        var (bus, engine, actions) = StartScoring();
        try
        {
            GuardEvent Bulk(string type, DateTime at) => new() { Source = "bulk", EventType = type, Pid = FakePid, ProcessName = "tool.exe", IsSigned = false, BaseScore = 3, Timestamp = at };
            string? action;
            // The earlier process's evidence is stamped just inside the 180 s window, so it expires
            // within a few decay passes.
            var old = DateTime.UtcNow.AddSeconds(-178);
            bus.Publish(Bulk("extension_flood", old));
            bus.Publish(Bulk("directory_sweep", old));
            do action = Next(actions); while (action is "log");
            Assert.Equal("alert", action);
            Thread.Sleep(TimeSpan.FromSeconds(5));

            // A new process that got the same PID does the same.
            bus.Publish(Bulk("extension_flood", DateTime.UtcNow));
            bus.Publish(Bulk("directory_sweep", DateTime.UtcNow));
            do action = Next(actions); while (action is "log");
            Assert.Equal("alert", action);
        }
        finally { engine.Dispose(); bus.Dispose(); }
    }
}
