using Alrivio.Agent.V1;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace AlriVio.Agent.Protocol.Tests;

public class ProtocolTests
{
    [Fact]
    public void EnvelopeDescriptorBuildsWithAllDependencies()
    {
        // Resolving the envelope file descriptor also resolves every file it imports, so 24 has to
        // track the number of imports the envelope file declares.
        var file = EnvelopeReflection.Descriptor;
        Assert.Equal(24, file.Dependencies.Count);
        // Each lookup reaches a message type defined in an imported file, and fails if that import
        // did not resolve to the expected generated type.
        Assert.Equal(typeof(CmdLocalUsersOp), CommandEnvelope.Descriptor.FindFieldByNumber(1700).MessageType.ClrType);
        Assert.Equal(typeof(FirewallSnapshotPayload),
            HeartbeatExtendedEvent.Descriptor.FindFieldByNumber(5).MessageType.ClrType);
        Assert.Equal(typeof(BackupFileEntry), BackupFileListResultEvent.Descriptor.FindFieldByNumber(6).MessageType.ClrType);
    }

    [Fact]
    public void CommandEnvelopeRoundTripsAndPrints()
    {
        var envelope = new CommandEnvelope
        {
            Id = "cmd-1",
            IssuedAt = Timestamp.FromDateTime(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc)),
            Uninstall = new UninstallCommand { Reason = "retired", WipeData = true },
        };

        var parsed = CommandEnvelope.Parser.ParseFrom(envelope.ToByteArray());

        Assert.Equal(CommandEnvelope.CommandOneofCase.Uninstall, parsed.CommandCase);
        Assert.Equal("retired", parsed.Uninstall.Reason);
        Assert.True(parsed.Uninstall.WipeData);
        // ToString prints JSON with lowerCamelCase field names ("wipeData"), and this exact
        // spacing follows the formatter's layout.
        Assert.Contains("\"uninstall\": { \"reason\": \"retired\", \"wipeData\": true }", parsed.ToString());
    }

    [Fact]
    public void AgentEventWithTelemetryRoundTripsAndPrints()
    {
        var evt = new AgentEvent
        {
            AgentId = "agent-1",
            Telemetry = new TelemetryEvent { Kind = TelemetryKind.AgentLog, PayloadJson = "{\"a\":1}" },
        };

        var parsed = AgentEvent.Parser.ParseFrom(evt.ToByteArray());

        Assert.Equal(AgentEvent.EventOneofCase.Telemetry, parsed.EventCase);
        Assert.Equal(TelemetryKind.AgentLog, parsed.Telemetry.Kind);
        // Enums print by their proto value name, not by the C# member name.
        Assert.Contains("\"kind\": \"TELEMETRY_KIND_AGENT_LOG\"", parsed.ToString());
    }

    [Fact]
    public void AiScanEventPrintsThroughItsPinnedDescriptor()
    {
        var evt = new AiScanCompletedEvent { ScanId = "s1", Speed = ScanCard.Types.Severity.Red, Usage = new AiUsage { Model = "m" } };

        var text = AiScanCompletedEvent.Parser.ParseFrom(evt.ToByteArray()).ToString();

        // The nested enum and the nested message both have to print from the parsed copy, not only
        // from the object that was built.
        Assert.Contains("\"speed\": \"RED\"", text);
        Assert.Contains("\"model\": \"m\"", text);
    }
}
