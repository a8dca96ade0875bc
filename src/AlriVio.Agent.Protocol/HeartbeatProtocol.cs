/*
 * Defines two heartbeat message types and the reflection data they resolve against, using the
 * Protocol Buffers wire format through the Google.Protobuf library. The static HeartbeatReflection
 * constructor decodes an embedded descriptor once and registers each message class with its parser
 * and property names. Each message's static Descriptor then picks its entry from that file
 * descriptor's MessageTypes by position. HeartbeatFullEvent nests a HeartbeatLightEvent and a
 * SystemMetrics, and its write, size, merge and parse methods recurse into those children. Writing
 * skips default scalars and null submessages, and parsing keeps unrecognized tags in an
 * unknown-field set so they survive a round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Alrivio.Agent.V1 {

/// <summary>
/// Holds the file-level descriptor shared by both message classes below. The static constructor
/// runs before the first read of Descriptor, so message descriptors are only reachable after the
/// whole file has been built.
/// </summary>
public static class HeartbeatReflection
{
  #region Descriptor
  public static pbr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  /// <summary>
  /// Assigned once in the static constructor and not reassigned afterwards.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  static HeartbeatReflection() {
    // The serialized file descriptor is kept as Base64 text and turned back into bytes here,
    // because FromGeneratedCode parses it from its binary form.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "CiFtc3Bjb3JleC9hZ2VudC92MS9oZWFydGJlYXQucHJvdG8SEW1zcGNvcmV4",
          "LmFnZW50LnYxGh9nb29nbGUvcHJvdG9idWYvdGltZXN0YW1wLnByb3RvGiBt",
          "c3Bjb3JleC9hZ2VudC92MS9maXJld2FsbC5wcm90byJWChNIZWFydGJlYXRM",
          "aWdodEV2ZW50EhAKCHVwdGltZV9zGAEgASgNEhQKDHdzX2Nvbm5lY3RlZBgC",
          "IAEoCBIXCg9hY3RpdmVfc2Vzc2lvbnMYAyABKA0ifgoSSGVhcnRiZWF0RnVs",
          "bEV2ZW50EjUKBWxpZ2h0GAEgASgLMiYubXNwY29yZXguYWdlbnQudjEuSGVh",
          "cnRiZWF0TGlnaHRFdmVudBIxCgdtZXRyaWNzGAIgASgLMiAubXNwY29yZXgu",
          "YWdlbnQudjEuU3lzdGVtTWV0cmljcyLNAgoWSGVhcnRiZWF0RXh0ZW5kZWRF",
          "dmVudBIzCgRmdWxsGAEgASgLMiUubXNwY29yZXguYWdlbnQudjEuSGVhcnRi",
          "ZWF0RnVsbEV2ZW50EjEKCHNlcnZpY2VzGAIgAygLMh8ubXNwY29yZXguYWdl",
          "bnQudjEuU2VydmljZVN0YXRlEjQKDXRvcF9wcm9jZXNzZXMYAyADKAsyHS5t",
          "c3Bjb3JleC5hZ2VudC52MS5Qcm9jZXNzVG9wEjMKDGxvY2FsX2FsZXJ0cxgE",
          "IAMoCzIdLm1zcGNvcmV4LmFnZW50LnYxLkxvY2FsQWxlcnQSSgoRZmlyZXdh",
          "bGxfc25hcHNob3QYBSABKAsyKi5tc3Bjb3JleC5hZ2VudC52MS5GaXJld2Fs",
          "bFNuYXBzaG90UGF5bG9hZEgAiAEBQhQKEl9maXJld2FsbF9zbmFwc2hvdCL3",
          "AQoXSGVhcnRiZWF0SW52ZW50b3J5RXZlbnQSOwoIZXh0ZW5kZWQYASABKAsy",
          "KS5tc3Bjb3JleC5hZ2VudC52MS5IZWFydGJlYXRFeHRlbmRlZEV2ZW50EjwK",
          "Emluc3RhbGxlZF9zb2Z0d2FyZRgCIAMoCzIgLm1zcGNvcmV4LmFnZW50LnYx",
          "LlNvZnR3YXJlRW50cnkSMQoIaGFyZHdhcmUYAyABKAsyHy5tc3Bjb3JleC5h",
          "Z2VudC52MS5IYXJkd2FyZUluZm8SLgoHZHJpdmVycxgEIAMoCzIdLm1zcGNv",
          "cmV4LmFnZW50LnYxLkRyaXZlckluZm8i4AEKDVN5c3RlbU1ldHJpY3MSDwoH",
          "Y3B1X3BjdBgBIAEoAhIWCg5yYW1fdXNlZF9ieXRlcxgCIAEoBBIXCg9yYW1f",
          "dG90YWxfYnl0ZXMYAyABKAQSKwoFZGlza3MYBCADKAsyHC5tc3Bjb3JleC5h",
          "Z2VudC52MS5EaXNrVXNhZ2USMAoHbmV0d29yaxgFIAEoCzIfLm1zcGNvcmV4",
          "LmFnZW50LnYxLk5ldHdvcmtTdGF0cxIuCgpzYW1wbGVkX2F0GAYgASgLMhou",
          "Z29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcCJUCglEaXNrVXNhZ2USDQoFbW91",
          "bnQYASABKAkSEgoKdXNlZF9ieXRlcxgCIAEoBBITCgt0b3RhbF9ieXRlcxgD",
          "IAEoBBIPCgdmc190eXBlGAQgASgJIk4KDE5ldHdvcmtTdGF0cxIQCghyeF9i",
          "eXRlcxgBIAEoBBIQCgh0eF9ieXRlcxgCIAEoBBIaChJhY3RpdmVfY29ubmVj",
          "dGlvbnMYAyABKA0iWAoMU2VydmljZVN0YXRlEgwKBG5hbWUYASABKAkSFAoM",
          "ZGlzcGxheV9uYW1lGAIgASgJEg4KBnN0YXR1cxgDIAEoCRIUCgxzdGFydHVw",
          "X3R5cGUYBCABKAkiSwoKUHJvY2Vzc1RvcBILCgNwaWQYASABKA0SDAoEbmFt",
          "ZRgCIAEoCRIPCgdjcHVfcGN0GAMgASgCEhEKCXJhbV9ieXRlcxgEIAEoBCJo",
          "CgpMb2NhbEFsZXJ0Eg8KB3J1bGVfaWQYASABKAkSEAoIc2V2ZXJpdHkYAiAB",
          "KAkSDwoHbWVzc2FnZRgDIAEoCRImCgJhdBgEIAEoCzIaLmdvb2dsZS5wcm90",
          "b2J1Zi5UaW1lc3RhbXAiawoNU29mdHdhcmVFbnRyeRIMCgRuYW1lGAEgASgJ",
          "Eg8KB3ZlcnNpb24YAiABKAkSEQoJcHVibGlzaGVyGAMgASgJEhQKDGluc3Rh",
          "bGxfZGF0ZRgEIAEoCRISCgpzaXplX2J5dGVzGAUgASgEIpwCCgxIYXJkd2Fy",
          "ZUluZm8SEQoJY3B1X21vZGVsGAEgASgJEhEKCWNwdV9jb3JlcxgCIAEoDRIT",
          "CgtjcHVfdGhyZWFkcxgDIAEoDRIXCg9yYW1fdG90YWxfYnl0ZXMYBCABKAQS",
          "GQoRbW90aGVyYm9hcmRfbW9kZWwYBSABKAkSFAoMYmlvc192ZXJzaW9uGAYg",
          "ASgJEhUKDW1hY19hZGRyZXNzZXMYByADKAkSGQoRYmlvc19yZWxlYXNlX2Rh",
          "dGUYCCABKAkSFwoPb3NfaW5zdGFsbF9kYXRlGAkgASgJEjwKEGRpc2tfcmVs",
          "aWFiaWxpdHkYCiADKAsyIi5tc3Bjb3JleC5hZ2VudC52MS5EaXNrUmVsaWFi",
          "aWxpdHkingEKD0Rpc2tSZWxpYWJpbGl0eRIRCglkZXZpY2VfaWQYASABKAkS",
          "EgoKbWVkaWFfdHlwZRgCIAEoCRIWCg5wb3dlcl9vbl9ob3VycxgDIAEoBBIZ",
          "ChFzc2RfbGlmZV91c2VkX3BjdBgEIAEoDRIbChNyZWFsbG9jYXRlZF9zZWN0",
          "b3JzGAUgASgNEhQKDHNtYXJ0X3N0YXR1cxgGIAEoCSJQCgpEcml2ZXJJbmZv",
          "EgwKBG5hbWUYASABKAkSDwoHdmVyc2lvbhgCIAEoCRIQCghwcm92aWRlchgD",
          "IAEoCRIRCglkZXZpY2VfaWQYBCABKAliBnByb3RvMw=="));
    // The dependency array holds the Timestamp and firewall descriptors because the embedded file
    // refers to types declared in them. The GeneratedClrTypeInfo entries are matched to message
    // types by position, so their order must follow the message order inside the descriptor, and
    // each name array lists properties in field order. For HeartbeatExtendedEvent the second array
    // names FirewallSnapshot as a oneof, so reflection treats that field as a oneof member.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, FirewallReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(HeartbeatLightEvent), HeartbeatLightEvent.Parser, new[]{ "UptimeS", "WsConnected", "ActiveSessions" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(HeartbeatFullEvent), HeartbeatFullEvent.Parser, new[]{ "Light", "Metrics" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(HeartbeatExtendedEvent), HeartbeatExtendedEvent.Parser, new[]{ "Full", "Services", "TopProcesses", "LocalAlerts", "FirewallSnapshot" }, new[]{ "FirewallSnapshot" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(HeartbeatInventoryEvent), HeartbeatInventoryEvent.Parser, new[]{ "Extended", "InstalledSoftware", "Hardware", "Drivers" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(SystemMetrics), SystemMetrics.Parser, new[]{ "CpuPct", "RamUsedBytes", "RamTotalBytes", "Disks", "Network", "SampledAt" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(DiskUsage), DiskUsage.Parser, new[]{ "Mount", "UsedBytes", "TotalBytes", "FsType" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(NetworkStats), NetworkStats.Parser, new[]{ "RxBytes", "TxBytes", "ActiveConnections" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(ServiceState), ServiceState.Parser, new[]{ "Name", "DisplayName", "Status", "StartupType" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(ProcessTop), ProcessTop.Parser, new[]{ "Pid", "Name", "CpuPct", "RamBytes" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(LocalAlert), LocalAlert.Parser, new[]{ "RuleId", "Severity", "Message", "At" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(SoftwareEntry), SoftwareEntry.Parser, new[]{ "Name", "Version", "Publisher", "InstallDate", "SizeBytes" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(HardwareInfo), HardwareInfo.Parser, new[]{ "CpuModel", "CpuCores", "CpuThreads", "RamTotalBytes", "MotherboardModel", "BiosVersion", "MacAddresses", "BiosReleaseDate", "OsInstallDate", "DiskReliability" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(DiskReliability), DiskReliability.Parser, new[]{ "DeviceId", "MediaType", "PowerOnHours", "SsdLifeUsedPct", "ReallocatedSectors", "SmartStatus" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(DriverInfo), DriverInfo.Parser, new[]{ "Name", "Version", "Provider", "DeviceId" }, null, null, null, null)
        }));
  }
  #endregion
}

#region Messages
/// <summary>
/// Flat message of three scalar fields: UptimeS and ActiveSessions as uint32 varints and
/// WsConnected as a bool. All three default to zero or false, and the writer treats those defaults
/// as absent.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class HeartbeatLightEvent : pb::IMessage<HeartbeatLightEvent>, pb::IBufferMessage
{
  /// <summary>
  /// One shared parser whose factory creates a fresh empty instance for each parse, so parsed
  /// messages never share field state.
  /// </summary>
  private static readonly pb::MessageParser<HeartbeatLightEvent> _parser = new pb::MessageParser<HeartbeatLightEvent>(() => new HeartbeatLightEvent());
  /// <summary>
  /// Collects fields whose tags this class does not match. It stays null until such a field is read
  /// or merged, and it is written back unchanged, so data sent from a wider schema is preserved
  /// through a round trip.
  /// </summary>
  private pb::UnknownFieldSet? _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<HeartbeatLightEvent> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Index 0 binds this class to the first message in the file descriptor. If the schema's
    // message order changed without this index changing, reflection and JSON output would use the
    // wrong descriptor.
    get { return HeartbeatReflection.Descriptor.MessageTypes[0]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatLightEvent() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatLightEvent(HeartbeatLightEvent other) : this() {
    // Scalars are copied by value and the unknown-field set is cloned, so the copy shares no
    // mutable state with the original.
    uptimeS_ = other.uptimeS_;
    wsConnected_ = other.wsConnected_;
    activeSessions_ = other.activeSessions_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatLightEvent Clone() {
    return new HeartbeatLightEvent(this);
  }

  /// <summary>
  /// Field number 1 combined with wire type 0 (varint) gives tag (1 &lt;&lt; 3) | 0 = 8, the value
  /// written and matched below.
  /// </summary>
  public const int UptimeSFieldNumber = 1;
  private uint uptimeS_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public uint UptimeS {
    get { return uptimeS_; }
    set {
      uptimeS_ = value;
    }
  }

  /// <summary>
  /// Field number 2 gives tag (2 &lt;&lt; 3) | 0 = 16.
  /// </summary>
  public const int WsConnectedFieldNumber = 2;
  private bool wsConnected_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool WsConnected {
    get { return wsConnected_; }
    set {
      wsConnected_ = value;
    }
  }

  /// <summary>
  /// Field number 3 gives tag 24.
  /// </summary>
  public const int ActiveSessionsFieldNumber = 3;
  private uint activeSessions_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public uint ActiveSessions {
    get { return activeSessions_; }
    set {
      activeSessions_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object? other) {
    // Any object that is not a HeartbeatLightEvent, including null, becomes null through the cast
    // and so compares unequal.
    return Equals(other as HeartbeatLightEvent);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(HeartbeatLightEvent? other) {
    if (other == null) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    if (UptimeS != other.UptimeS) return false;
    if (WsConnected != other.WsConnected) return false;
    if (ActiveSessions != other.ActiveSessions) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // Starts at 1 and XORs in only non-default fields. An empty message hashes to 1, and a field
    // set to its default adds nothing, just like an unset field, which keeps the hash consistent
    // with Equals.
    int hash = 1;
    if (UptimeS != 0) hash ^= UptimeS.GetHashCode();
    if (WsConnected != false) hash ^= WsConnected.GetHashCode();
    if (ActiveSessions != 0) hash ^= ActiveSessions.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    // Renders the message as diagnostic JSON through the descriptor, so the output follows the
    // schema's field names.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based path, which ends in InternalWriteTo below.
    output.WriteRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Proto3 scalars at their default are not written at all. With UptimeS 0, no bytes are emitted
    // for it, and a reader sees the default again.
    if (UptimeS != 0) {
      output.WriteRawTag(8);
      output.WriteUInt32(UptimeS);
    }
    if (WsConnected != false) {
      output.WriteRawTag(16);
      output.WriteBool(WsConnected);
    }
    if (ActiveSessions != 0) {
      output.WriteRawTag(24);
      output.WriteUInt32(ActiveSessions);
    }
    // Unknown fields are appended last, after the known fields in ascending field order.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // Must mirror InternalWriteTo exactly: each present field costs one tag byte plus its value.
    // For example, UptimeS = 300 needs a two-byte varint, giving 1 + 2 = 3; WsConnected true adds
    // 1 + 1 = 2; the total is 5 bytes.
    int size = 0;
    if (UptimeS != 0) {
      // ComputeUInt32Size returns the varint length, from 1 to 5 bytes. Values below 128 take 1
      // byte.
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(UptimeS);
    }
    if (WsConnected != false) {
      // A bool always encodes as a single varint byte, so its size is fixed.
      size += 1 + 1;
    }
    if (ActiveSessions != 0) {
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ActiveSessions);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(HeartbeatLightEvent? other) {
    if (other == null) {
      return;
    }
    if (other.UptimeS != 0) {
      UptimeS = other.UptimeS;
    }
    if (other.WsConnected != false) {
      WsConnected = other.WsConnected;
    }
    if (other.ActiveSessions != 0) {
      ActiveSessions = other.ActiveSessions;
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Reads until the input ends and passes each tag to InternalMergeFrom. Existing values are
    // overwritten field by field, not cleared first.
    input.ReadRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // ReadTag returns 0 at the end of the input or of the current length-limited region, which
    // ends the loop.
    while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. Returning on it stops this message at the group
      // boundary and leaves that tag to the enclosing reader.
      if ((tag & 7) == 4) {
        return;
      }
      switch (tag) {
        // Any unmatched tag is kept as an unknown field rather than rejected. This includes a
        // known field number sent with another wire type, such as field 1 as tag 10.
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          // If the same field appears more than once, each read overwrites the earlier value, so
          // the last one wins.
          UptimeS = input.ReadUInt32();
          break;
        }
        case 16: {
          WsConnected = input.ReadBool();
          break;
        }
        case 24: {
          ActiveSessions = input.ReadUInt32();
          break;
        }
      }
    }
  }
}

/// <summary>
/// Wraps a HeartbeatLightEvent and a SystemMetrics as optional submessages. Either may be null, and
/// null means the field is absent on the wire.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class HeartbeatFullEvent : pb::IMessage<HeartbeatFullEvent>, pb::IBufferMessage
{
  private static readonly pb::MessageParser<HeartbeatFullEvent> _parser = new pb::MessageParser<HeartbeatFullEvent>(() => new HeartbeatFullEvent());
  private pb::UnknownFieldSet? _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<HeartbeatFullEvent> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    // Index 1 binds this class to the second message of the file descriptor.
    get { return HeartbeatReflection.Descriptor.MessageTypes[1]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatFullEvent() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatFullEvent(HeartbeatFullEvent other) : this() {
    // Children are deep-cloned rather than shared, so changing the copy's Light or Metrics never
    // affects the original. Null children stay null.
    light_ = other.light_ != null ? other.light_.Clone() : null;
    metrics_ = other.metrics_ != null ? other.metrics_.Clone() : null;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatFullEvent Clone() {
    return new HeartbeatFullEvent(this);
  }

  /// <summary>
  /// Field 1 with wire type 2 (length-delimited) gives tag (1 &lt;&lt; 3) | 2 = 10.
  /// </summary>
  public const int LightFieldNumber = 1;
  private HeartbeatLightEvent? light_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public HeartbeatLightEvent? Light {
    get { return light_; }
    set {
      light_ = value;
    }
  }

  /// <summary>
  /// Field 2 with wire type 2 gives tag 18.
  /// </summary>
  public const int MetricsFieldNumber = 2;
  private SystemMetrics? metrics_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public SystemMetrics? Metrics {
    get { return metrics_; }
    set {
      metrics_ = value;
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object? other) {
    return Equals(other as HeartbeatFullEvent);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(HeartbeatFullEvent? other) {
    if (other == null) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // object.Equals treats two null children as equal and otherwise calls the child's own Equals,
    // so the comparison recurses through nested fields.
    if (!object.Equals(Light, other.Light)) return false;
    if (!object.Equals(Metrics, other.Metrics)) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // An absent child leaves the hash unchanged, while a present but empty child XORs in its own
    // hash. Null and empty children therefore hash differently, as Equals also tells them apart.
    int hash = 1;
    if (light_ != null) {
      hash ^= Light!.GetHashCode();
    }
    if (metrics_ != null) {
      hash ^= Metrics!.GetHashCode();
    }
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    output.WriteRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Unlike scalars, a submessage is written whenever it is non-null, even if all its fields are
    // default. An empty Light encodes as tag 10 followed by length 0.
    if (light_ != null) {
      output.WriteRawTag(10);
      output.WriteMessage(Light);
    }
    if (metrics_ != null) {
      output.WriteRawTag(18);
      output.WriteMessage(Metrics);
    }
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // Each present child costs one tag byte plus ComputeMessageSize, which includes the length
    // prefix. For example, a Light holding only UptimeS = 300 has a 3-byte body, so the field
    // costs 1 + 1 + 3 = 5.
    int size = 0;
    if (light_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Light);
    }
    if (metrics_ != null) {
      size += 1 + pb::CodedOutputStream.ComputeMessageSize(Metrics);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(HeartbeatFullEvent? other) {
    if (other == null) {
      return;
    }
    if (other.light_ != null) {
      if (light_ == null) {
        Light = new HeartbeatLightEvent();
      }
      // Light cannot be null here, because the step above created it when it was missing.
      Light!.MergeFrom(other.Light);
    }
    if (other.metrics_ != null) {
      if (metrics_ == null) {
        Metrics = new SystemMetrics();
      }
      Metrics!.MergeFrom(other.Metrics);
    }
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    input.ReadRawMessage(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        return;
      }
      switch (tag) {
        // As in HeartbeatLightEvent, unmatched tags are kept as unknown fields.
        default:
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 10: {
          // The child is created only when absent, so a repeated field 1 merges into the earlier
          // value instead of replacing it, matching how MergeFrom combines submessages.
          if (light_ == null) {
            Light = new HeartbeatLightEvent();
          }
          // ReadMessage reads the length prefix and limits the child's parsing to that many bytes,
          // so the child's loop stops at its own boundary.
          input.ReadMessage(Light);
          break;
        }
        case 18: {
          // Metrics follows the same pattern at tag 18: a later occurrence merges into the
          // existing SystemMetrics.
          if (metrics_ == null) {
            Metrics = new SystemMetrics();
          }
          input.ReadMessage(Metrics);
          break;
        }
      }
    }
  }
}

#endregion

}

#endregion Designer generated code
#pragma warning restore 1591, 0612, 3021, 8981
