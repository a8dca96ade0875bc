/*
 * Defines AgentEvent, a Google.Protobuf message that carries one payload out of thirty event kinds
 * inside a common envelope of id, timestamp, schema version, tenant, agent and trace fields. The
 * payload is held in a single object field, and a case enum records its type, so at most one kind
 * is set at a time and setting one replaces the other. Serialization runs from WriteTo into
 * InternalWriteTo, and CalculateSize must predict exactly the bytes that method writes; parsing
 * runs from Parser or MergeFrom(CodedInputStream) into InternalMergeFrom, which switches on the
 * raw tag. Fields with tags not known here are kept in an unknown-field set and written back out.
 * The copy constructor, Equals, GetHashCode and both MergeFrom overloads each handle the envelope
 * fields first and then the active payload.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Alrivio.Agent.V1 {

  #region Messages
  /// <summary>
  /// The debugger shows an instance through ToString, which renders the message as diagnostic JSON;
  /// the nq specifier drops the surrounding quotes. The class is sealed and implements
  /// IBufferMessage, so the span-based write and parse paths below are the ones the library
  /// actually calls.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AgentEvent : pb::IMessage<AgentEvent>
      , pb::IBufferMessage
  {
    /// <summary>
    /// A single shared parser whose factory creates an empty AgentEvent for each parse. Callers use
    /// it through Parser, for example Parser.ParseFrom(bytes), which builds a fresh instance and
    /// fills it through InternalMergeFrom. The parser holds no per-message state, so one static
    /// instance serves every caller.
    /// </summary>
    private static readonly pb::MessageParser<AgentEvent> _parser = new pb::MessageParser<AgentEvent>(() => new AgentEvent());
    /// <summary>
    /// Holds every field read from the wire whose tag none of the cases in InternalMergeFrom
    /// recognise. It stays null until such a field turns up, and each method that touches it checks
    /// for null first. Because InternalWriteTo writes it back and CalculateSize counts it, a
    /// message parsed here and sent on keeps fields added by a newer schema.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    /// <summary>
    /// Static entry point for parsing; it returns the same parser instance on every call.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AgentEvent> Parser { get { return _parser; } }

    /// <summary>
    /// Returns the reflection descriptor for this message type, looked up by position in the
    /// message list of the EnvelopeReflection file descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 2 is a position in that file's list of message types, so this lookup only stays
      // correct while the declaration order of messages in that file keeps AgentEvent in third
      // place.
      get { return global::Alrivio.Agent.V1.EnvelopeReflection.Descriptor.MessageTypes[2]; }
    }

    /// <summary>
    /// Explicit interface member, so code that only holds an IMessage, such as the JSON formatter
    /// behind ToString, reaches the same static descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// A new instance starts with all four strings empty, At null, SchemaVersion 0, no payload
    /// (EventCase None) and no unknown fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentEvent() {
    }

    /// <summary>
    /// Copy constructor used by Clone; it produces a copy that shares no mutable message object
    /// with the source, so later changes to either side do not reach the other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentEvent(AgentEvent other) : this() {
      // Strings are immutable in .NET, so copying the references is enough for the four string
      // fields; SchemaVersion is a value type.
      id_ = other.id_;
      // The timestamp is a mutable message, so it is cloned rather than shared, and a null At
      // stays null in the copy.
      at_ = other.at_ != null ? other.at_.Clone() : null;
      schemaVersion_ = other.schemaVersion_;
      tenantId_ = other.tenantId_;
      agentId_ = other.agentId_;
      traceId_ = other.traceId_;
      // Only the active payload is cloned. Each case goes through the matching setter, which also
      // sets eventCase_, so the copy ends up with the same case as the source. When the source
      // case is None no branch matches, and the copy keeps its payload empty from the default
      // constructor.
      switch (other.EventCase) {
        case EventOneofCase.HeartbeatLight:
          HeartbeatLight = other.HeartbeatLight.Clone();
          break;
        case EventOneofCase.HeartbeatFull:
          HeartbeatFull = other.HeartbeatFull.Clone();
          break;
        case EventOneofCase.HeartbeatExtended:
          HeartbeatExtended = other.HeartbeatExtended.Clone();
          break;
        case EventOneofCase.HeartbeatInventory:
          HeartbeatInventory = other.HeartbeatInventory.Clone();
          break;
        case EventOneofCase.Telemetry:
          Telemetry = other.Telemetry.Clone();
          break;
        case EventOneofCase.UpdateStatus:
          UpdateStatus = other.UpdateStatus.Clone();
          break;
        case EventOneofCase.AgentConnected:
          AgentConnected = other.AgentConnected.Clone();
          break;
        case EventOneofCase.AgentDisconnecting:
          AgentDisconnecting = other.AgentDisconnecting.Clone();
          break;
        case EventOneofCase.RemoteSession:
          RemoteSession = other.RemoteSession.Clone();
          break;
        case EventOneofCase.TerminalOutput:
          TerminalOutput = other.TerminalOutput.Clone();
          break;
        case EventOneofCase.TerminalExit:
          TerminalExit = other.TerminalExit.Clone();
          break;
        case EventOneofCase.TerminalCastUpload:
          TerminalCastUpload = other.TerminalCastUpload.Clone();
          break;
        case EventOneofCase.PatchReport:
          PatchReport = other.PatchReport.Clone();
          break;
        case EventOneofCase.BackupStatus:
          BackupStatus = other.BackupStatus.Clone();
          break;
        case EventOneofCase.BackupJobProgress:
          BackupJobProgress = other.BackupJobProgress.Clone();
          break;
        case EventOneofCase.BackupComplete:
          BackupComplete = other.BackupComplete.Clone();
          break;
        case EventOneofCase.BackupJobComplete:
          BackupJobComplete = other.BackupJobComplete.Clone();
          break;
        case EventOneofCase.BackupJobFailed:
          BackupJobFailed = other.BackupJobFailed.Clone();
          break;
        case EventOneofCase.BackupAnomaly:
          BackupAnomaly = other.BackupAnomaly.Clone();
          break;
        case EventOneofCase.BackupFileListResult:
          BackupFileListResult = other.BackupFileListResult.Clone();
          break;
        case EventOneofCase.BackupVerifyResult:
          BackupVerifyResult = other.BackupVerifyResult.Clone();
          break;
        case EventOneofCase.ScriptProgress:
          ScriptProgress = other.ScriptProgress.Clone();
          break;
        case EventOneofCase.JournalLine:
          JournalLine = other.JournalLine.Clone();
          break;
        case EventOneofCase.RansomwareSignal:
          RansomwareSignal = other.RansomwareSignal.Clone();
          break;
        case EventOneofCase.FimEvent:
          FimEvent = other.FimEvent.Clone();
          break;
        case EventOneofCase.AgentFirewallReverted:
          AgentFirewallReverted = other.AgentFirewallReverted.Clone();
          break;
        case EventOneofCase.RecoveryIsoBuildProgress:
          RecoveryIsoBuildProgress = other.RecoveryIsoBuildProgress.Clone();
          break;
        case EventOneofCase.RecoveryIsoBuildComplete:
          RecoveryIsoBuildComplete = other.RecoveryIsoBuildComplete.Clone();
          break;
        case EventOneofCase.ComplianceReport:
          ComplianceReport = other.ComplianceReport.Clone();
          break;
        case EventOneofCase.ComplianceProgress:
          ComplianceProgress = other.ComplianceProgress.Clone();
          break;
      }

      // Copies the unknown fields as well, so a cloned message serializes to the same bytes as its
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns a copy through the copy constructor above; a new payload kind must be added to that
    /// constructor's switch, or Clone silently drops it.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentEvent Clone() {
      return new AgentEvent(this);
    }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 1;
    /// <summary>
    /// Strings start as empty rather than null. That default is what InternalWriteTo,
    /// CalculateSize, GetHashCode and MergeFrom test with Length != 0 to decide whether the field
    /// is present.
    /// </summary>
    private string id_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Id {
      get { return id_; }
      set {
        // ProtoPreconditions.CheckNotNull throws ArgumentNullException on null, so Id can never
        // hold null; assign an empty string to clear it.
        id_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "at" field.</summary>
    public const int AtFieldNumber = 2;
    /// <summary>
    /// Unlike the strings, the timestamp uses null to mean "not set". Every method below checks at_
    /// against null before reading, writing or merging it.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Timestamp at_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp At {
      get { return at_; }
      set {
        // Accepts null with no check, which clears the timestamp so that it is neither written nor
        // counted in the size.
        at_ = value;
      }
    }

    /// <summary>Field number for the "schema_version" field.</summary>
    public const int SchemaVersionFieldNumber = 3;
    /// <summary>
    /// Zero is the default and is treated as absent: InternalWriteTo skips it and MergeFrom does
    /// not copy it, so a schema version of 0 cannot overwrite a non-zero value during a merge.
    /// </summary>
    private uint schemaVersion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint SchemaVersion {
      get { return schemaVersion_; }
      set {
        schemaVersion_ = value;
      }
    }

    /// <summary>Field number for the "tenant_id" field.</summary>
    public const int TenantIdFieldNumber = 4;
    /// <summary>
    /// Same empty-string default and null check as Id; an empty TenantId is not written to the
    /// wire.
    /// </summary>
    private string tenantId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string TenantId {
      get { return tenantId_; }
      set {
        tenantId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "agent_id" field.</summary>
    public const int AgentIdFieldNumber = 5;
    /// <summary>
    /// Same empty-string default and null check as Id; an empty AgentId is not written to the wire.
    /// </summary>
    private string agentId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AgentId {
      get { return agentId_; }
      set {
        agentId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "trace_id" field.</summary>
    public const int TraceIdFieldNumber = 6;
    /// <summary>
    /// Same empty-string default and null check as Id; an empty TraceId is not written to the wire.
    /// </summary>
    private string traceId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string TraceId {
      get { return traceId_; }
      set {
        traceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "heartbeat_light" field.</summary>
    public const int HeartbeatLightFieldNumber = 100;
    /// <summary>
    /// First member of the payload oneof. Each payload property reads and writes the shared event_
    /// field, so setting one of them replaces whatever payload was there before.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.HeartbeatLightEvent HeartbeatLight {
      // The getter returns null unless this is the active case. Reading HeartbeatLight while
      // Telemetry is set therefore gives null rather than throwing an invalid cast, and Equals and
      // MergeFrom rely on that.
      get { return eventCase_ == EventOneofCase.HeartbeatLight ? (global::Alrivio.Agent.V1.HeartbeatLightEvent) event_ : null; }
      set {
        // The value is stored without a copy, so the caller's object becomes the payload and later
        // changes to it show up in this message.
        event_ = value;
        // Assigning null sets the case to None and clears event_ whatever the current case is.
        // HeartbeatLight = null on a message holding a Telemetry payload therefore erases that
        // payload too.
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.HeartbeatLight;
      }
    }

    /// <summary>Field number for the "heartbeat_full" field.</summary>
    public const int HeartbeatFullFieldNumber = 101;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.HeartbeatFullEvent HeartbeatFull {
      get { return eventCase_ == EventOneofCase.HeartbeatFull ? (global::Alrivio.Agent.V1.HeartbeatFullEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.HeartbeatFull;
      }
    }

    /// <summary>Field number for the "heartbeat_extended" field.</summary>
    public const int HeartbeatExtendedFieldNumber = 102;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.HeartbeatExtendedEvent HeartbeatExtended {
      get { return eventCase_ == EventOneofCase.HeartbeatExtended ? (global::Alrivio.Agent.V1.HeartbeatExtendedEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.HeartbeatExtended;
      }
    }

    /// <summary>Field number for the "heartbeat_inventory" field.</summary>
    public const int HeartbeatInventoryFieldNumber = 103;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.HeartbeatInventoryEvent HeartbeatInventory {
      get { return eventCase_ == EventOneofCase.HeartbeatInventory ? (global::Alrivio.Agent.V1.HeartbeatInventoryEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.HeartbeatInventory;
      }
    }

    /// <summary>Field number for the "telemetry" field.</summary>
    public const int TelemetryFieldNumber = 200;
    /// <summary>
    /// Same pattern as the heartbeat payloads: the getter casts event_ only when eventCase_ is
    /// Telemetry, and the setter overwrites both fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.TelemetryEvent Telemetry {
      get { return eventCase_ == EventOneofCase.Telemetry ? (global::Alrivio.Agent.V1.TelemetryEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.Telemetry;
      }
    }

    /// <summary>Field number for the "update_status" field.</summary>
    public const int UpdateStatusFieldNumber = 300;
    /// <summary>
    /// The field numbers in this message are grouped by hundreds (100–103, 200, 300–302, 400,
    /// 500–502, and so on). Each payload's field number also serves as its EventOneofCase value and
    /// drives its wire tag below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.UpdateStatusEvent UpdateStatus {
      get { return eventCase_ == EventOneofCase.UpdateStatus ? (global::Alrivio.Agent.V1.UpdateStatusEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.UpdateStatus;
      }
    }

    /// <summary>Field number for the "agent_connected" field.</summary>
    public const int AgentConnectedFieldNumber = 301;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.AgentConnectedEvent AgentConnected {
      get { return eventCase_ == EventOneofCase.AgentConnected ? (global::Alrivio.Agent.V1.AgentConnectedEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.AgentConnected;
      }
    }

    /// <summary>Field number for the "agent_disconnecting" field.</summary>
    public const int AgentDisconnectingFieldNumber = 302;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.AgentDisconnectingEvent AgentDisconnecting {
      get { return eventCase_ == EventOneofCase.AgentDisconnecting ? (global::Alrivio.Agent.V1.AgentDisconnectingEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.AgentDisconnecting;
      }
    }

    /// <summary>Field number for the "remote_session" field.</summary>
    public const int RemoteSessionFieldNumber = 400;
    /// <summary>
    /// The getter returns the stored object cast to RemoteSessionEvent only while that case is
    /// active; assigning null here clears any active payload, as for every setter in the group.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.RemoteSessionEvent RemoteSession {
      get { return eventCase_ == EventOneofCase.RemoteSession ? (global::Alrivio.Agent.V1.RemoteSessionEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.RemoteSession;
      }
    }

    /// <summary>Field number for the "terminal_output" field.</summary>
    public const int TerminalOutputFieldNumber = 500;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.TerminalOutputEvent TerminalOutput {
      get { return eventCase_ == EventOneofCase.TerminalOutput ? (global::Alrivio.Agent.V1.TerminalOutputEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.TerminalOutput;
      }
    }

    /// <summary>Field number for the "terminal_exit" field.</summary>
    public const int TerminalExitFieldNumber = 501;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.TerminalExitEvent TerminalExit {
      get { return eventCase_ == EventOneofCase.TerminalExit ? (global::Alrivio.Agent.V1.TerminalExitEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.TerminalExit;
      }
    }

    /// <summary>Field number for the "terminal_cast_upload" field.</summary>
    public const int TerminalCastUploadFieldNumber = 502;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.TerminalCastUploadEvent TerminalCastUpload {
      get { return eventCase_ == EventOneofCase.TerminalCastUpload ? (global::Alrivio.Agent.V1.TerminalCastUploadEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.TerminalCastUpload;
      }
    }

    /// <summary>Field number for the "patch_report" field.</summary>
    public const int PatchReportFieldNumber = 600;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.PatchReportEvent PatchReport {
      get { return eventCase_ == EventOneofCase.PatchReport ? (global::Alrivio.Agent.V1.PatchReportEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.PatchReport;
      }
    }

    /// <summary>Field number for the "backup_status" field.</summary>
    public const int BackupStatusFieldNumber = 700;
    /// <summary>
    /// The backup payloads take field numbers 700 through 707. The fields read back from the wire
    /// as tags 5602 through 5658, since each field number is multiplied by 8 and 2 is added for the
    /// length-delimited wire type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupStatusEvent BackupStatus {
      get { return eventCase_ == EventOneofCase.BackupStatus ? (global::Alrivio.Agent.V1.BackupStatusEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupStatus;
      }
    }

    /// <summary>Field number for the "backup_job_progress" field.</summary>
    public const int BackupJobProgressFieldNumber = 701;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupJobProgressEvent BackupJobProgress {
      get { return eventCase_ == EventOneofCase.BackupJobProgress ? (global::Alrivio.Agent.V1.BackupJobProgressEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupJobProgress;
      }
    }

    /// <summary>Field number for the "backup_complete" field.</summary>
    public const int BackupCompleteFieldNumber = 702;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupCompleteEvent BackupComplete {
      get { return eventCase_ == EventOneofCase.BackupComplete ? (global::Alrivio.Agent.V1.BackupCompleteEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupComplete;
      }
    }

    /// <summary>Field number for the "backup_job_complete" field.</summary>
    public const int BackupJobCompleteFieldNumber = 703;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupJobCompleteEvent BackupJobComplete {
      get { return eventCase_ == EventOneofCase.BackupJobComplete ? (global::Alrivio.Agent.V1.BackupJobCompleteEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupJobComplete;
      }
    }

    /// <summary>Field number for the "backup_job_failed" field.</summary>
    public const int BackupJobFailedFieldNumber = 704;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupJobFailedEvent BackupJobFailed {
      get { return eventCase_ == EventOneofCase.BackupJobFailed ? (global::Alrivio.Agent.V1.BackupJobFailedEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupJobFailed;
      }
    }

    /// <summary>Field number for the "backup_anomaly" field.</summary>
    public const int BackupAnomalyFieldNumber = 705;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupAnomalyEvent BackupAnomaly {
      get { return eventCase_ == EventOneofCase.BackupAnomaly ? (global::Alrivio.Agent.V1.BackupAnomalyEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupAnomaly;
      }
    }

    /// <summary>Field number for the "backup_file_list_result" field.</summary>
    public const int BackupFileListResultFieldNumber = 706;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupFileListResultEvent BackupFileListResult {
      get { return eventCase_ == EventOneofCase.BackupFileListResult ? (global::Alrivio.Agent.V1.BackupFileListResultEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupFileListResult;
      }
    }

    /// <summary>Field number for the "backup_verify_result" field.</summary>
    public const int BackupVerifyResultFieldNumber = 707;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.BackupVerifyResultEvent BackupVerifyResult {
      get { return eventCase_ == EventOneofCase.BackupVerifyResult ? (global::Alrivio.Agent.V1.BackupVerifyResultEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.BackupVerifyResult;
      }
    }

    /// <summary>Field number for the "script_progress" field.</summary>
    public const int ScriptProgressFieldNumber = 800;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ScriptProgressEvent ScriptProgress {
      get { return eventCase_ == EventOneofCase.ScriptProgress ? (global::Alrivio.Agent.V1.ScriptProgressEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.ScriptProgress;
      }
    }

    /// <summary>Field number for the "journal_line" field.</summary>
    public const int JournalLineFieldNumber = 900;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.JournalLineEvent JournalLine {
      get { return eventCase_ == EventOneofCase.JournalLine ? (global::Alrivio.Agent.V1.JournalLineEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.JournalLine;
      }
    }

    /// <summary>Field number for the "ransomware_signal" field.</summary>
    public const int RansomwareSignalFieldNumber = 901;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.RansomwareSignalEvent RansomwareSignal {
      get { return eventCase_ == EventOneofCase.RansomwareSignal ? (global::Alrivio.Agent.V1.RansomwareSignalEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.RansomwareSignal;
      }
    }

    /// <summary>Field number for the "fim_event" field.</summary>
    public const int FimEventFieldNumber = 902;
    /// <summary>
    /// Here the property name and the payload type share the name FimEvent, which is why the cast
    /// and the constructor use the fully qualified type name.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.FimEvent FimEvent {
      get { return eventCase_ == EventOneofCase.FimEvent ? (global::Alrivio.Agent.V1.FimEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.FimEvent;
      }
    }

    /// <summary>Field number for the "agent_firewall_reverted" field.</summary>
    public const int AgentFirewallRevertedFieldNumber = 1000;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.AgentFirewallRevertedEvent AgentFirewallReverted {
      get { return eventCase_ == EventOneofCase.AgentFirewallReverted ? (global::Alrivio.Agent.V1.AgentFirewallRevertedEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.AgentFirewallReverted;
      }
    }

    /// <summary>Field number for the "recovery_iso_build_progress" field.</summary>
    public const int RecoveryIsoBuildProgressFieldNumber = 1100;
    /// <summary>
    /// As with FimEvent, the property RecoveryIsoBuildProgress has the same name as its payload
    /// type, so the type is always written with its full namespace.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.RecoveryIsoBuildProgress RecoveryIsoBuildProgress {
      get { return eventCase_ == EventOneofCase.RecoveryIsoBuildProgress ? (global::Alrivio.Agent.V1.RecoveryIsoBuildProgress) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.RecoveryIsoBuildProgress;
      }
    }

    /// <summary>Field number for the "recovery_iso_build_complete" field.</summary>
    public const int RecoveryIsoBuildCompleteFieldNumber = 1101;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.RecoveryIsoBuildComplete RecoveryIsoBuildComplete {
      get { return eventCase_ == EventOneofCase.RecoveryIsoBuildComplete ? (global::Alrivio.Agent.V1.RecoveryIsoBuildComplete) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.RecoveryIsoBuildComplete;
      }
    }

    /// <summary>Field number for the "compliance_report" field.</summary>
    public const int ComplianceReportFieldNumber = 1800;
    /// <summary>
    /// ComplianceReport and ComplianceProgress take the highest field numbers, 1800 and 1801. Their
    /// tags, 14402 and 14410, still fit in two varint bytes because they are below 16384.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ComplianceReportEvent ComplianceReport {
      get { return eventCase_ == EventOneofCase.ComplianceReport ? (global::Alrivio.Agent.V1.ComplianceReportEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.ComplianceReport;
      }
    }

    /// <summary>Field number for the "compliance_progress" field.</summary>
    public const int ComplianceProgressFieldNumber = 1801;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ComplianceProgressEvent ComplianceProgress {
      get { return eventCase_ == EventOneofCase.ComplianceProgress ? (global::Alrivio.Agent.V1.ComplianceProgressEvent) event_ : null; }
      set {
        event_ = value;
        eventCase_ = value == null ? EventOneofCase.None : EventOneofCase.ComplianceProgress;
      }
    }

    /// <summary>
    /// Holds the single active payload, or null. The invariant kept by the setters, ClearEvent and
    /// the parse code is that event_ is null exactly when eventCase_ is None, and otherwise has the
    /// type named by eventCase_.
    /// </summary>
    private object event_;
    /// <summary>Enum of possible cases for the "event" oneof.</summary>
    public enum EventOneofCase {
      /// <summary>
      /// None is 0, so the default of a freshly created enum field already means "no payload", and
      /// XOR-ing it into the hash in GetHashCode changes nothing.
      /// </summary>
      None = 0,
      /// <summary>
      /// Each enum value equals the field number of its payload; HeartbeatLight is 100, the same as
      /// HeartbeatLightFieldNumber. Keep these in step when adding a case, because the value is
      /// also mixed into the hash.
      /// </summary>
      HeartbeatLight = 100,
      HeartbeatFull = 101,
      HeartbeatExtended = 102,
      HeartbeatInventory = 103,
      Telemetry = 200,
      UpdateStatus = 300,
      AgentConnected = 301,
      AgentDisconnecting = 302,
      RemoteSession = 400,
      TerminalOutput = 500,
      TerminalExit = 501,
      TerminalCastUpload = 502,
      PatchReport = 600,
      BackupStatus = 700,
      BackupJobProgress = 701,
      BackupComplete = 702,
      BackupJobComplete = 703,
      BackupJobFailed = 704,
      BackupAnomaly = 705,
      BackupFileListResult = 706,
      BackupVerifyResult = 707,
      ScriptProgress = 800,
      JournalLine = 900,
      RansomwareSignal = 901,
      FimEvent = 902,
      AgentFirewallReverted = 1000,
      RecoveryIsoBuildProgress = 1100,
      RecoveryIsoBuildComplete = 1101,
      ComplianceReport = 1800,
      ComplianceProgress = 1801,
    }
    /// <summary>
    /// Records which payload property owns event_; the payload getters compare against it before
    /// casting.
    /// </summary>
    private EventOneofCase eventCase_ = EventOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventOneofCase EventCase {
      // Read-only, so code outside the class can change the case only through a payload setter or
      // ClearEvent, which keeps the case and the stored object in step.
      get { return eventCase_; }
    }

    /// <summary>
    /// Drops the payload and resets the case in one call. The envelope fields and unknown fields
    /// are left as they are.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearEvent() {
      eventCase_ = EventOneofCase.None;
      event_ = null;
    }

    /// <summary>
    /// Delegates to the typed overload; the as cast turns a null or an object of another type into
    /// null, so the result is false.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as AgentEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AgentEvent other) {
      // A null argument is never equal, while the identity check that follows lets a message
      // compare equal to itself without walking any fields.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings are compared by value with the == operator, so two separately built messages with
      // the same Id text are equal on this field.
      if (Id != other.Id) return false;
      // object.Equals handles the case where one or both timestamps are null before it calls
      // Timestamp's own equality.
      if (!object.Equals(At, other.At)) return false;
      if (SchemaVersion != other.SchemaVersion) return false;
      if (TenantId != other.TenantId) return false;
      if (AgentId != other.AgentId) return false;
      if (TraceId != other.TraceId) return false;
      // Each payload comparison goes through the getter, which yields null for an inactive case.
      // For two messages with the same active case, only that case's line compares real objects
      // and the rest compare null to null.
      if (!object.Equals(HeartbeatLight, other.HeartbeatLight)) return false;
      if (!object.Equals(HeartbeatFull, other.HeartbeatFull)) return false;
      if (!object.Equals(HeartbeatExtended, other.HeartbeatExtended)) return false;
      if (!object.Equals(HeartbeatInventory, other.HeartbeatInventory)) return false;
      if (!object.Equals(Telemetry, other.Telemetry)) return false;
      if (!object.Equals(UpdateStatus, other.UpdateStatus)) return false;
      if (!object.Equals(AgentConnected, other.AgentConnected)) return false;
      if (!object.Equals(AgentDisconnecting, other.AgentDisconnecting)) return false;
      if (!object.Equals(RemoteSession, other.RemoteSession)) return false;
      if (!object.Equals(TerminalOutput, other.TerminalOutput)) return false;
      if (!object.Equals(TerminalExit, other.TerminalExit)) return false;
      if (!object.Equals(TerminalCastUpload, other.TerminalCastUpload)) return false;
      if (!object.Equals(PatchReport, other.PatchReport)) return false;
      if (!object.Equals(BackupStatus, other.BackupStatus)) return false;
      if (!object.Equals(BackupJobProgress, other.BackupJobProgress)) return false;
      if (!object.Equals(BackupComplete, other.BackupComplete)) return false;
      if (!object.Equals(BackupJobComplete, other.BackupJobComplete)) return false;
      if (!object.Equals(BackupJobFailed, other.BackupJobFailed)) return false;
      if (!object.Equals(BackupAnomaly, other.BackupAnomaly)) return false;
      if (!object.Equals(BackupFileListResult, other.BackupFileListResult)) return false;
      if (!object.Equals(BackupVerifyResult, other.BackupVerifyResult)) return false;
      if (!object.Equals(ScriptProgress, other.ScriptProgress)) return false;
      if (!object.Equals(JournalLine, other.JournalLine)) return false;
      if (!object.Equals(RansomwareSignal, other.RansomwareSignal)) return false;
      if (!object.Equals(FimEvent, other.FimEvent)) return false;
      if (!object.Equals(AgentFirewallReverted, other.AgentFirewallReverted)) return false;
      if (!object.Equals(RecoveryIsoBuildProgress, other.RecoveryIsoBuildProgress)) return false;
      if (!object.Equals(RecoveryIsoBuildComplete, other.RecoveryIsoBuildComplete)) return false;
      if (!object.Equals(ComplianceReport, other.ComplianceReport)) return false;
      if (!object.Equals(ComplianceProgress, other.ComplianceProgress)) return false;
      // The case must also match. Together with the payload comparisons above, this means two
      // messages with different payload kinds are never equal, even if both payloads are empty.
      if (EventCase != other.EventCase) return false;
      // Unknown fields take part in equality, so two messages that differ only in unrecognised
      // wire fields are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Builds the hash by XOR-ing in each present field, matching the fields Equals compares, so
    /// equal messages give equal hashes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Seed of 1. An empty message with no unknown fields hashes to exactly 1, because every
      // other term is skipped and the None case adds 0.
      int hash = 1;
      // Fields are mixed in only when they differ from their default, the same presence rule
      // InternalWriteTo uses. An empty Id and an unset Id therefore hash the same.
      if (Id.Length != 0) hash ^= Id.GetHashCode();
      if (at_ != null) hash ^= At.GetHashCode();
      if (SchemaVersion != 0) hash ^= SchemaVersion.GetHashCode();
      if (TenantId.Length != 0) hash ^= TenantId.GetHashCode();
      if (AgentId.Length != 0) hash ^= AgentId.GetHashCode();
      if (TraceId.Length != 0) hash ^= TraceId.GetHashCode();
      // At most one of these thirty lines applies, because eventCase_ holds a single value; the
      // active payload's own hash is XOR-ed in.
      if (eventCase_ == EventOneofCase.HeartbeatLight) hash ^= HeartbeatLight.GetHashCode();
      if (eventCase_ == EventOneofCase.HeartbeatFull) hash ^= HeartbeatFull.GetHashCode();
      if (eventCase_ == EventOneofCase.HeartbeatExtended) hash ^= HeartbeatExtended.GetHashCode();
      if (eventCase_ == EventOneofCase.HeartbeatInventory) hash ^= HeartbeatInventory.GetHashCode();
      if (eventCase_ == EventOneofCase.Telemetry) hash ^= Telemetry.GetHashCode();
      if (eventCase_ == EventOneofCase.UpdateStatus) hash ^= UpdateStatus.GetHashCode();
      if (eventCase_ == EventOneofCase.AgentConnected) hash ^= AgentConnected.GetHashCode();
      if (eventCase_ == EventOneofCase.AgentDisconnecting) hash ^= AgentDisconnecting.GetHashCode();
      if (eventCase_ == EventOneofCase.RemoteSession) hash ^= RemoteSession.GetHashCode();
      if (eventCase_ == EventOneofCase.TerminalOutput) hash ^= TerminalOutput.GetHashCode();
      if (eventCase_ == EventOneofCase.TerminalExit) hash ^= TerminalExit.GetHashCode();
      if (eventCase_ == EventOneofCase.TerminalCastUpload) hash ^= TerminalCastUpload.GetHashCode();
      if (eventCase_ == EventOneofCase.PatchReport) hash ^= PatchReport.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupStatus) hash ^= BackupStatus.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupJobProgress) hash ^= BackupJobProgress.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupComplete) hash ^= BackupComplete.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupJobComplete) hash ^= BackupJobComplete.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupJobFailed) hash ^= BackupJobFailed.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupAnomaly) hash ^= BackupAnomaly.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupFileListResult) hash ^= BackupFileListResult.GetHashCode();
      if (eventCase_ == EventOneofCase.BackupVerifyResult) hash ^= BackupVerifyResult.GetHashCode();
      if (eventCase_ == EventOneofCase.ScriptProgress) hash ^= ScriptProgress.GetHashCode();
      if (eventCase_ == EventOneofCase.JournalLine) hash ^= JournalLine.GetHashCode();
      if (eventCase_ == EventOneofCase.RansomwareSignal) hash ^= RansomwareSignal.GetHashCode();
      if (eventCase_ == EventOneofCase.FimEvent) hash ^= FimEvent.GetHashCode();
      if (eventCase_ == EventOneofCase.AgentFirewallReverted) hash ^= AgentFirewallReverted.GetHashCode();
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildProgress) hash ^= RecoveryIsoBuildProgress.GetHashCode();
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildComplete) hash ^= RecoveryIsoBuildComplete.GetHashCode();
      if (eventCase_ == EventOneofCase.ComplianceReport) hash ^= ComplianceReport.GetHashCode();
      if (eventCase_ == EventOneofCase.ComplianceProgress) hash ^= ComplianceProgress.GetHashCode();
      // Mixes in the case number as well, so the same payload content under two different cases is
      // less likely to hash alike. HeartbeatLight adds 100 here and Telemetry 200.
      hash ^= (int) eventCase_;
      // Unknown fields count only when some were read; a message that never saw an unknown field
      // keeps the null set and skips this step.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON through the diagnostic formatter. It is for debugging and
      // logs, and the debugger display attribute on the class uses it.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the buffer-based path, which ends up in InternalWriteTo below; the two
      // write methods must stay in sync with CalculateSize.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, and only when they differ from their
      // default. The first tag byte 10 is field 1 times 8 plus wire type 2 for a length-delimited
      // string.
      if (Id.Length != 0) {
        // One-byte tags cover field numbers 1 through 15. For the six envelope fields they are 10,
        // 18, 24, 34, 42 and 50; 24 uses wire type 0 because SchemaVersion is a varint.
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      // The timestamp is written as an embedded message under tag 18 whenever it is non-null, even
      // if its seconds and nanos are both zero.
      if (at_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(At);
      }
      if (SchemaVersion != 0) {
        output.WriteRawTag(24);
        output.WriteUInt32(SchemaVersion);
      }
      if (TenantId.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(TenantId);
      }
      if (AgentId.Length != 0) {
        output.WriteRawTag(42);
        output.WriteString(AgentId);
      }
      if (TraceId.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(TraceId);
      }
      if (eventCase_ == EventOneofCase.HeartbeatLight) {
        // Field 100 with wire type 2 gives tag 802, which needs two varint bytes: 802 mod 128 is
        // 34, plus the continuation bit 128 gives 162, and 802 divided by 128 is 6. That is the
        // pair (162, 6) written here.
        output.WriteRawTag(162, 6);
        output.WriteMessage(HeartbeatLight);
      }
      if (eventCase_ == EventOneofCase.HeartbeatFull) {
        output.WriteRawTag(170, 6);
        output.WriteMessage(HeartbeatFull);
      }
      if (eventCase_ == EventOneofCase.HeartbeatExtended) {
        output.WriteRawTag(178, 6);
        output.WriteMessage(HeartbeatExtended);
      }
      if (eventCase_ == EventOneofCase.HeartbeatInventory) {
        output.WriteRawTag(186, 6);
        output.WriteMessage(HeartbeatInventory);
      }
      if (eventCase_ == EventOneofCase.Telemetry) {
        // Field 200 gives tag 1602; 1602 mod 128 is 66, which becomes 194 with the continuation
        // bit, and 1602 divided by 128 is 12, giving the bytes (194, 12).
        output.WriteRawTag(194, 12);
        output.WriteMessage(Telemetry);
      }
      if (eventCase_ == EventOneofCase.UpdateStatus) {
        output.WriteRawTag(226, 18);
        output.WriteMessage(UpdateStatus);
      }
      if (eventCase_ == EventOneofCase.AgentConnected) {
        output.WriteRawTag(234, 18);
        output.WriteMessage(AgentConnected);
      }
      if (eventCase_ == EventOneofCase.AgentDisconnecting) {
        output.WriteRawTag(242, 18);
        output.WriteMessage(AgentDisconnecting);
      }
      if (eventCase_ == EventOneofCase.RemoteSession) {
        // Field 400 gives tag 3202; 3202 mod 128 is 2, which becomes 130 with the continuation
        // bit, and 3202 divided by 128 is 25, giving (130, 25).
        output.WriteRawTag(130, 25);
        output.WriteMessage(RemoteSession);
      }
      if (eventCase_ == EventOneofCase.TerminalOutput) {
        output.WriteRawTag(162, 31);
        output.WriteMessage(TerminalOutput);
      }
      if (eventCase_ == EventOneofCase.TerminalExit) {
        output.WriteRawTag(170, 31);
        output.WriteMessage(TerminalExit);
      }
      if (eventCase_ == EventOneofCase.TerminalCastUpload) {
        output.WriteRawTag(178, 31);
        output.WriteMessage(TerminalCastUpload);
      }
      if (eventCase_ == EventOneofCase.PatchReport) {
        output.WriteRawTag(194, 37);
        output.WriteMessage(PatchReport);
      }
      if (eventCase_ == EventOneofCase.BackupStatus) {
        output.WriteRawTag(226, 43);
        output.WriteMessage(BackupStatus);
      }
      if (eventCase_ == EventOneofCase.BackupJobProgress) {
        output.WriteRawTag(234, 43);
        output.WriteMessage(BackupJobProgress);
      }
      if (eventCase_ == EventOneofCase.BackupComplete) {
        output.WriteRawTag(242, 43);
        output.WriteMessage(BackupComplete);
      }
      if (eventCase_ == EventOneofCase.BackupJobComplete) {
        output.WriteRawTag(250, 43);
        output.WriteMessage(BackupJobComplete);
      }
      if (eventCase_ == EventOneofCase.BackupJobFailed) {
        output.WriteRawTag(130, 44);
        output.WriteMessage(BackupJobFailed);
      }
      if (eventCase_ == EventOneofCase.BackupAnomaly) {
        output.WriteRawTag(138, 44);
        output.WriteMessage(BackupAnomaly);
      }
      if (eventCase_ == EventOneofCase.BackupFileListResult) {
        output.WriteRawTag(146, 44);
        output.WriteMessage(BackupFileListResult);
      }
      if (eventCase_ == EventOneofCase.BackupVerifyResult) {
        output.WriteRawTag(154, 44);
        output.WriteMessage(BackupVerifyResult);
      }
      if (eventCase_ == EventOneofCase.ScriptProgress) {
        output.WriteRawTag(130, 50);
        output.WriteMessage(ScriptProgress);
      }
      if (eventCase_ == EventOneofCase.JournalLine) {
        output.WriteRawTag(162, 56);
        output.WriteMessage(JournalLine);
      }
      if (eventCase_ == EventOneofCase.RansomwareSignal) {
        output.WriteRawTag(170, 56);
        output.WriteMessage(RansomwareSignal);
      }
      if (eventCase_ == EventOneofCase.FimEvent) {
        output.WriteRawTag(178, 56);
        output.WriteMessage(FimEvent);
      }
      if (eventCase_ == EventOneofCase.AgentFirewallReverted) {
        output.WriteRawTag(194, 62);
        output.WriteMessage(AgentFirewallReverted);
      }
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildProgress) {
        output.WriteRawTag(226, 68);
        output.WriteMessage(RecoveryIsoBuildProgress);
      }
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildComplete) {
        output.WriteRawTag(234, 68);
        output.WriteMessage(RecoveryIsoBuildComplete);
      }
      if (eventCase_ == EventOneofCase.ComplianceReport) {
        // Field 1800 gives tag 14402, the largest two-byte range used here: 14402 mod 128 is 66,
        // written as 194, and 14402 divided by 128 is 112, giving (194, 112).
        output.WriteRawTag(194, 112);
        output.WriteMessage(ComplianceReport);
      }
      if (eventCase_ == EventOneofCase.ComplianceProgress) {
        output.WriteRawTag(202, 112);
        output.WriteMessage(ComplianceProgress);
      }
      // Unknown fields are written last, after every known field, so a parsed and re-sent message
      // keeps them but not necessarily in their original position.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Returns the exact number of bytes InternalWriteTo will produce; the library relies on it for
    /// length prefixes and buffer sizing, so every branch here must mirror one there.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Id.Length != 0) {
        // The 1 is the one-byte tag. ComputeStringSize adds the length prefix and the UTF-8 bytes,
        // so an Id of "abc" costs 1 + 1 + 3 = 5 bytes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
      }
      if (at_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(At);
      }
      if (SchemaVersion != 0) {
        // A SchemaVersion of 1 costs 2 bytes: one for tag 24 and one for the varint value. Values
        // of 128 and above need more varint bytes.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(SchemaVersion);
      }
      if (TenantId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TenantId);
      }
      if (AgentId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AgentId);
      }
      if (TraceId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(TraceId);
      }
      if (eventCase_ == EventOneofCase.HeartbeatLight) {
        // Payload tags are all two bytes, because their values, 802 up to 14410, lie between 128
        // and 16383. An empty HeartbeatLight therefore costs 2 + 1 (a zero length prefix) = 3
        // bytes.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(HeartbeatLight);
      }
      if (eventCase_ == EventOneofCase.HeartbeatFull) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(HeartbeatFull);
      }
      if (eventCase_ == EventOneofCase.HeartbeatExtended) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(HeartbeatExtended);
      }
      if (eventCase_ == EventOneofCase.HeartbeatInventory) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(HeartbeatInventory);
      }
      if (eventCase_ == EventOneofCase.Telemetry) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Telemetry);
      }
      if (eventCase_ == EventOneofCase.UpdateStatus) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(UpdateStatus);
      }
      if (eventCase_ == EventOneofCase.AgentConnected) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AgentConnected);
      }
      if (eventCase_ == EventOneofCase.AgentDisconnecting) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AgentDisconnecting);
      }
      if (eventCase_ == EventOneofCase.RemoteSession) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RemoteSession);
      }
      if (eventCase_ == EventOneofCase.TerminalOutput) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TerminalOutput);
      }
      if (eventCase_ == EventOneofCase.TerminalExit) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TerminalExit);
      }
      if (eventCase_ == EventOneofCase.TerminalCastUpload) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(TerminalCastUpload);
      }
      if (eventCase_ == EventOneofCase.PatchReport) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PatchReport);
      }
      if (eventCase_ == EventOneofCase.BackupStatus) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupStatus);
      }
      if (eventCase_ == EventOneofCase.BackupJobProgress) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupJobProgress);
      }
      if (eventCase_ == EventOneofCase.BackupComplete) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupComplete);
      }
      if (eventCase_ == EventOneofCase.BackupJobComplete) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupJobComplete);
      }
      if (eventCase_ == EventOneofCase.BackupJobFailed) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupJobFailed);
      }
      if (eventCase_ == EventOneofCase.BackupAnomaly) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupAnomaly);
      }
      if (eventCase_ == EventOneofCase.BackupFileListResult) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupFileListResult);
      }
      if (eventCase_ == EventOneofCase.BackupVerifyResult) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BackupVerifyResult);
      }
      if (eventCase_ == EventOneofCase.ScriptProgress) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ScriptProgress);
      }
      if (eventCase_ == EventOneofCase.JournalLine) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(JournalLine);
      }
      if (eventCase_ == EventOneofCase.RansomwareSignal) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RansomwareSignal);
      }
      if (eventCase_ == EventOneofCase.FimEvent) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(FimEvent);
      }
      if (eventCase_ == EventOneofCase.AgentFirewallReverted) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AgentFirewallReverted);
      }
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildProgress) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RecoveryIsoBuildProgress);
      }
      if (eventCase_ == EventOneofCase.RecoveryIsoBuildComplete) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RecoveryIsoBuildComplete);
      }
      if (eventCase_ == EventOneofCase.ComplianceReport) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ComplianceReport);
      }
      if (eventCase_ == EventOneofCase.ComplianceProgress) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ComplianceProgress);
      }
      if (_unknownFields != null) {
        // Adds the byte count of the preserved unknown fields, matching the final write step in
        // InternalWriteTo.
        size += _unknownFields.CalculateSize();
      }
      // Summing the branches for an event with Id "abc", SchemaVersion 1 and an empty
      // HeartbeatLight gives 5 + 2 + 3 = 10 bytes.
      return size;
    }

    /// <summary>
    /// Merges another message into this one following protobuf merge rules: present scalars
    /// overwrite, embedded messages merge field by field, and unknown fields accumulate. The
    /// argument is not modified.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AgentEvent other) {
      // Merging from null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only non-empty strings and non-zero numbers are copied, so a merge can set or overwrite
      // these fields but can never clear them back to their defaults.
      if (other.Id.Length != 0) {
        Id = other.Id;
      }
      // The other side's timestamp is merged into this one rather than assigned, so the two
      // messages do not end up sharing one Timestamp object.
      if (other.at_ != null) {
        // Creates an empty timestamp first when this message has none, so the merge below always
        // has a target.
        if (at_ == null) {
          At = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        At.MergeFrom(other.At);
      }
      if (other.SchemaVersion != 0) {
        SchemaVersion = other.SchemaVersion;
      }
      if (other.TenantId.Length != 0) {
        TenantId = other.TenantId;
      }
      if (other.AgentId.Length != 0) {
        AgentId = other.AgentId;
      }
      if (other.TraceId.Length != 0) {
        TraceId = other.TraceId;
      }
      // Only the other message's active payload is merged. If the other side has no payload, this
      // message's payload is left untouched.
      switch (other.EventCase) {
        case EventOneofCase.HeartbeatLight:
          // The getter returns null both when no payload is set and when a different kind is set.
          // In either case a new empty object is installed, which replaces any other active
          // payload; only a matching case merges into the existing object.
          if (HeartbeatLight == null) {
            HeartbeatLight = new global::Alrivio.Agent.V1.HeartbeatLightEvent();
          }
          // Merging into the object this message owns copies the other side's fields, so the two
          // messages still share no payload object afterwards.
          HeartbeatLight.MergeFrom(other.HeartbeatLight);
          break;
        case EventOneofCase.HeartbeatFull:
          if (HeartbeatFull == null) {
            HeartbeatFull = new global::Alrivio.Agent.V1.HeartbeatFullEvent();
          }
          HeartbeatFull.MergeFrom(other.HeartbeatFull);
          break;
        case EventOneofCase.HeartbeatExtended:
          if (HeartbeatExtended == null) {
            HeartbeatExtended = new global::Alrivio.Agent.V1.HeartbeatExtendedEvent();
          }
          HeartbeatExtended.MergeFrom(other.HeartbeatExtended);
          break;
        case EventOneofCase.HeartbeatInventory:
          if (HeartbeatInventory == null) {
            HeartbeatInventory = new global::Alrivio.Agent.V1.HeartbeatInventoryEvent();
          }
          HeartbeatInventory.MergeFrom(other.HeartbeatInventory);
          break;
        case EventOneofCase.Telemetry:
          if (Telemetry == null) {
            Telemetry = new global::Alrivio.Agent.V1.TelemetryEvent();
          }
          Telemetry.MergeFrom(other.Telemetry);
          break;
        case EventOneofCase.UpdateStatus:
          if (UpdateStatus == null) {
            UpdateStatus = new global::Alrivio.Agent.V1.UpdateStatusEvent();
          }
          UpdateStatus.MergeFrom(other.UpdateStatus);
          break;
        case EventOneofCase.AgentConnected:
          if (AgentConnected == null) {
            AgentConnected = new global::Alrivio.Agent.V1.AgentConnectedEvent();
          }
          AgentConnected.MergeFrom(other.AgentConnected);
          break;
        case EventOneofCase.AgentDisconnecting:
          if (AgentDisconnecting == null) {
            AgentDisconnecting = new global::Alrivio.Agent.V1.AgentDisconnectingEvent();
          }
          AgentDisconnecting.MergeFrom(other.AgentDisconnecting);
          break;
        case EventOneofCase.RemoteSession:
          if (RemoteSession == null) {
            RemoteSession = new global::Alrivio.Agent.V1.RemoteSessionEvent();
          }
          RemoteSession.MergeFrom(other.RemoteSession);
          break;
        case EventOneofCase.TerminalOutput:
          if (TerminalOutput == null) {
            TerminalOutput = new global::Alrivio.Agent.V1.TerminalOutputEvent();
          }
          TerminalOutput.MergeFrom(other.TerminalOutput);
          break;
        case EventOneofCase.TerminalExit:
          if (TerminalExit == null) {
            TerminalExit = new global::Alrivio.Agent.V1.TerminalExitEvent();
          }
          TerminalExit.MergeFrom(other.TerminalExit);
          break;
        case EventOneofCase.TerminalCastUpload:
          if (TerminalCastUpload == null) {
            TerminalCastUpload = new global::Alrivio.Agent.V1.TerminalCastUploadEvent();
          }
          TerminalCastUpload.MergeFrom(other.TerminalCastUpload);
          break;
        case EventOneofCase.PatchReport:
          if (PatchReport == null) {
            PatchReport = new global::Alrivio.Agent.V1.PatchReportEvent();
          }
          PatchReport.MergeFrom(other.PatchReport);
          break;
        case EventOneofCase.BackupStatus:
          if (BackupStatus == null) {
            BackupStatus = new global::Alrivio.Agent.V1.BackupStatusEvent();
          }
          BackupStatus.MergeFrom(other.BackupStatus);
          break;
        case EventOneofCase.BackupJobProgress:
          if (BackupJobProgress == null) {
            BackupJobProgress = new global::Alrivio.Agent.V1.BackupJobProgressEvent();
          }
          BackupJobProgress.MergeFrom(other.BackupJobProgress);
          break;
        case EventOneofCase.BackupComplete:
          if (BackupComplete == null) {
            BackupComplete = new global::Alrivio.Agent.V1.BackupCompleteEvent();
          }
          BackupComplete.MergeFrom(other.BackupComplete);
          break;
        case EventOneofCase.BackupJobComplete:
          if (BackupJobComplete == null) {
            BackupJobComplete = new global::Alrivio.Agent.V1.BackupJobCompleteEvent();
          }
          BackupJobComplete.MergeFrom(other.BackupJobComplete);
          break;
        case EventOneofCase.BackupJobFailed:
          if (BackupJobFailed == null) {
            BackupJobFailed = new global::Alrivio.Agent.V1.BackupJobFailedEvent();
          }
          BackupJobFailed.MergeFrom(other.BackupJobFailed);
          break;
        case EventOneofCase.BackupAnomaly:
          if (BackupAnomaly == null) {
            BackupAnomaly = new global::Alrivio.Agent.V1.BackupAnomalyEvent();
          }
          BackupAnomaly.MergeFrom(other.BackupAnomaly);
          break;
        case EventOneofCase.BackupFileListResult:
          if (BackupFileListResult == null) {
            BackupFileListResult = new global::Alrivio.Agent.V1.BackupFileListResultEvent();
          }
          BackupFileListResult.MergeFrom(other.BackupFileListResult);
          break;
        case EventOneofCase.BackupVerifyResult:
          if (BackupVerifyResult == null) {
            BackupVerifyResult = new global::Alrivio.Agent.V1.BackupVerifyResultEvent();
          }
          BackupVerifyResult.MergeFrom(other.BackupVerifyResult);
          break;
        case EventOneofCase.ScriptProgress:
          if (ScriptProgress == null) {
            ScriptProgress = new global::Alrivio.Agent.V1.ScriptProgressEvent();
          }
          ScriptProgress.MergeFrom(other.ScriptProgress);
          break;
        case EventOneofCase.JournalLine:
          if (JournalLine == null) {
            JournalLine = new global::Alrivio.Agent.V1.JournalLineEvent();
          }
          JournalLine.MergeFrom(other.JournalLine);
          break;
        case EventOneofCase.RansomwareSignal:
          if (RansomwareSignal == null) {
            RansomwareSignal = new global::Alrivio.Agent.V1.RansomwareSignalEvent();
          }
          RansomwareSignal.MergeFrom(other.RansomwareSignal);
          break;
        case EventOneofCase.FimEvent:
          if (FimEvent == null) {
            FimEvent = new global::Alrivio.Agent.V1.FimEvent();
          }
          FimEvent.MergeFrom(other.FimEvent);
          break;
        case EventOneofCase.AgentFirewallReverted:
          if (AgentFirewallReverted == null) {
            AgentFirewallReverted = new global::Alrivio.Agent.V1.AgentFirewallRevertedEvent();
          }
          AgentFirewallReverted.MergeFrom(other.AgentFirewallReverted);
          break;
        case EventOneofCase.RecoveryIsoBuildProgress:
          if (RecoveryIsoBuildProgress == null) {
            RecoveryIsoBuildProgress = new global::Alrivio.Agent.V1.RecoveryIsoBuildProgress();
          }
          RecoveryIsoBuildProgress.MergeFrom(other.RecoveryIsoBuildProgress);
          break;
        case EventOneofCase.RecoveryIsoBuildComplete:
          if (RecoveryIsoBuildComplete == null) {
            RecoveryIsoBuildComplete = new global::Alrivio.Agent.V1.RecoveryIsoBuildComplete();
          }
          RecoveryIsoBuildComplete.MergeFrom(other.RecoveryIsoBuildComplete);
          break;
        case EventOneofCase.ComplianceReport:
          if (ComplianceReport == null) {
            ComplianceReport = new global::Alrivio.Agent.V1.ComplianceReportEvent();
          }
          ComplianceReport.MergeFrom(other.ComplianceReport);
          break;
        case EventOneofCase.ComplianceProgress:
          if (ComplianceProgress == null) {
            ComplianceProgress = new global::Alrivio.Agent.V1.ComplianceProgressEvent();
          }
          ComplianceProgress.MergeFrom(other.ComplianceProgress);
          break;
      }

      // Appends the other message's unknown fields to this one's, creating the set if this message
      // had none.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Reads from a coded stream by delegating to the buffer-based parser below; the bytes are
    /// merged into the current contents rather than replacing them.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until the end of the input and folds each field into this instance. A field that
    /// appears twice follows protobuf merge semantics: the last scalar wins and embedded messages
    /// merge.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the current input or message limit, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are the wire type, and 4 marks the end of a group. Tag 12, for
      // instance, is field 1 with wire type 4. Returning here leaves that tag for the enclosing
      // reader to handle.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // The switch matches the full tag (field number times 8 plus wire type), not just the field
      // number. A known field number arriving with an unexpected wire type therefore falls to
      // default and is kept as an unknown field rather than misread.
      switch (tag) {
          default:
            // Any tag not listed below, including future payload kinds, is stored in the
            // unknown-field set so it survives a later write.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated Id on the wire simply overwrites the earlier value, so the last
            // occurrence wins.
            Id = input.ReadString();
            break;
          }
          case 18: {
            // An existing timestamp is kept and ReadMessage merges into it, so two occurrences of
            // field 2 combine rather than the second replacing the first.
            if (at_ == null) {
              At = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(At);
            break;
          }
          case 24: {
            // Tag 24 is field 3 read as a varint; values above the uint range are the library's
            // concern, not this switch's.
            SchemaVersion = input.ReadUInt32();
            break;
          }
          case 34: {
            TenantId = input.ReadString();
            break;
          }
          case 42: {
            AgentId = input.ReadString();
            break;
          }
          case 50: {
            TraceId = input.ReadString();
            break;
          }
          case 802: {
            // The payload is parsed into a fresh object and only then assigned, so the case
            // changes only after the sub-message has been read.
            global::Alrivio.Agent.V1.HeartbeatLightEvent subBuilder = new global::Alrivio.Agent.V1.HeartbeatLightEvent();
            // When the same payload kind is already active, its contents are copied into the new
            // object first, so a second occurrence of tag 802 merges with the first as protobuf
            // requires for embedded messages.
            if (eventCase_ == EventOneofCase.HeartbeatLight) {
              subBuilder.MergeFrom(HeartbeatLight);
            }
            // ReadMessage reads a length prefix and parses exactly that many bytes into the
            // payload object.
            input.ReadMessage(subBuilder);
            // The setter makes this the active case. If a different payload was parsed earlier in
            // the same input, it is discarded, so the last payload kind on the wire wins.
            HeartbeatLight = subBuilder;
            break;
          }
          case 810: {
            global::Alrivio.Agent.V1.HeartbeatFullEvent subBuilder = new global::Alrivio.Agent.V1.HeartbeatFullEvent();
            if (eventCase_ == EventOneofCase.HeartbeatFull) {
              subBuilder.MergeFrom(HeartbeatFull);
            }
            input.ReadMessage(subBuilder);
            HeartbeatFull = subBuilder;
            break;
          }
          case 818: {
            global::Alrivio.Agent.V1.HeartbeatExtendedEvent subBuilder = new global::Alrivio.Agent.V1.HeartbeatExtendedEvent();
            if (eventCase_ == EventOneofCase.HeartbeatExtended) {
              subBuilder.MergeFrom(HeartbeatExtended);
            }
            input.ReadMessage(subBuilder);
            HeartbeatExtended = subBuilder;
            break;
          }
          case 826: {
            global::Alrivio.Agent.V1.HeartbeatInventoryEvent subBuilder = new global::Alrivio.Agent.V1.HeartbeatInventoryEvent();
            if (eventCase_ == EventOneofCase.HeartbeatInventory) {
              subBuilder.MergeFrom(HeartbeatInventory);
            }
            input.ReadMessage(subBuilder);
            HeartbeatInventory = subBuilder;
            break;
          }
          // Tag 1602 is field 200 (Telemetry) with wire type 2; it follows the same fresh-object,
          // merge-if-same-case, then assign sequence as the heartbeat cases.
          case 1602: {
            global::Alrivio.Agent.V1.TelemetryEvent subBuilder = new global::Alrivio.Agent.V1.TelemetryEvent();
            if (eventCase_ == EventOneofCase.Telemetry) {
              subBuilder.MergeFrom(Telemetry);
            }
            input.ReadMessage(subBuilder);
            Telemetry = subBuilder;
            break;
          }
          case 2402: {
            global::Alrivio.Agent.V1.UpdateStatusEvent subBuilder = new global::Alrivio.Agent.V1.UpdateStatusEvent();
            if (eventCase_ == EventOneofCase.UpdateStatus) {
              subBuilder.MergeFrom(UpdateStatus);
            }
            input.ReadMessage(subBuilder);
            UpdateStatus = subBuilder;
            break;
          }
          case 2410: {
            global::Alrivio.Agent.V1.AgentConnectedEvent subBuilder = new global::Alrivio.Agent.V1.AgentConnectedEvent();
            if (eventCase_ == EventOneofCase.AgentConnected) {
              subBuilder.MergeFrom(AgentConnected);
            }
            input.ReadMessage(subBuilder);
            AgentConnected = subBuilder;
            break;
          }
          case 2418: {
            global::Alrivio.Agent.V1.AgentDisconnectingEvent subBuilder = new global::Alrivio.Agent.V1.AgentDisconnectingEvent();
            if (eventCase_ == EventOneofCase.AgentDisconnecting) {
              subBuilder.MergeFrom(AgentDisconnecting);
            }
            input.ReadMessage(subBuilder);
            AgentDisconnecting = subBuilder;
            break;
          }
          case 3202: {
            global::Alrivio.Agent.V1.RemoteSessionEvent subBuilder = new global::Alrivio.Agent.V1.RemoteSessionEvent();
            if (eventCase_ == EventOneofCase.RemoteSession) {
              subBuilder.MergeFrom(RemoteSession);
            }
            input.ReadMessage(subBuilder);
            RemoteSession = subBuilder;
            break;
          }
          case 4002: {
            global::Alrivio.Agent.V1.TerminalOutputEvent subBuilder = new global::Alrivio.Agent.V1.TerminalOutputEvent();
            if (eventCase_ == EventOneofCase.TerminalOutput) {
              subBuilder.MergeFrom(TerminalOutput);
            }
            input.ReadMessage(subBuilder);
            TerminalOutput = subBuilder;
            break;
          }
          case 4010: {
            global::Alrivio.Agent.V1.TerminalExitEvent subBuilder = new global::Alrivio.Agent.V1.TerminalExitEvent();
            if (eventCase_ == EventOneofCase.TerminalExit) {
              subBuilder.MergeFrom(TerminalExit);
            }
            input.ReadMessage(subBuilder);
            TerminalExit = subBuilder;
            break;
          }
          case 4018: {
            global::Alrivio.Agent.V1.TerminalCastUploadEvent subBuilder = new global::Alrivio.Agent.V1.TerminalCastUploadEvent();
            if (eventCase_ == EventOneofCase.TerminalCastUpload) {
              subBuilder.MergeFrom(TerminalCastUpload);
            }
            input.ReadMessage(subBuilder);
            TerminalCastUpload = subBuilder;
            break;
          }
          case 4802: {
            global::Alrivio.Agent.V1.PatchReportEvent subBuilder = new global::Alrivio.Agent.V1.PatchReportEvent();
            if (eventCase_ == EventOneofCase.PatchReport) {
              subBuilder.MergeFrom(PatchReport);
            }
            input.ReadMessage(subBuilder);
            PatchReport = subBuilder;
            break;
          }
          // The backup cases span tags 5602 to 5658 in steps of 8, one per field number from 700
          // to 707, all following the same parse-merge-assign sequence.
          case 5602: {
            global::Alrivio.Agent.V1.BackupStatusEvent subBuilder = new global::Alrivio.Agent.V1.BackupStatusEvent();
            if (eventCase_ == EventOneofCase.BackupStatus) {
              subBuilder.MergeFrom(BackupStatus);
            }
            input.ReadMessage(subBuilder);
            BackupStatus = subBuilder;
            break;
          }
          case 5610: {
            global::Alrivio.Agent.V1.BackupJobProgressEvent subBuilder = new global::Alrivio.Agent.V1.BackupJobProgressEvent();
            if (eventCase_ == EventOneofCase.BackupJobProgress) {
              subBuilder.MergeFrom(BackupJobProgress);
            }
            input.ReadMessage(subBuilder);
            BackupJobProgress = subBuilder;
            break;
          }
          case 5618: {
            global::Alrivio.Agent.V1.BackupCompleteEvent subBuilder = new global::Alrivio.Agent.V1.BackupCompleteEvent();
            if (eventCase_ == EventOneofCase.BackupComplete) {
              subBuilder.MergeFrom(BackupComplete);
            }
            input.ReadMessage(subBuilder);
            BackupComplete = subBuilder;
            break;
          }
          case 5626: {
            global::Alrivio.Agent.V1.BackupJobCompleteEvent subBuilder = new global::Alrivio.Agent.V1.BackupJobCompleteEvent();
            if (eventCase_ == EventOneofCase.BackupJobComplete) {
              subBuilder.MergeFrom(BackupJobComplete);
            }
            input.ReadMessage(subBuilder);
            BackupJobComplete = subBuilder;
            break;
          }
          case 5634: {
            global::Alrivio.Agent.V1.BackupJobFailedEvent subBuilder = new global::Alrivio.Agent.V1.BackupJobFailedEvent();
            if (eventCase_ == EventOneofCase.BackupJobFailed) {
              subBuilder.MergeFrom(BackupJobFailed);
            }
            input.ReadMessage(subBuilder);
            BackupJobFailed = subBuilder;
            break;
          }
          case 5642: {
            global::Alrivio.Agent.V1.BackupAnomalyEvent subBuilder = new global::Alrivio.Agent.V1.BackupAnomalyEvent();
            if (eventCase_ == EventOneofCase.BackupAnomaly) {
              subBuilder.MergeFrom(BackupAnomaly);
            }
            input.ReadMessage(subBuilder);
            BackupAnomaly = subBuilder;
            break;
          }
          case 5650: {
            global::Alrivio.Agent.V1.BackupFileListResultEvent subBuilder = new global::Alrivio.Agent.V1.BackupFileListResultEvent();
            if (eventCase_ == EventOneofCase.BackupFileListResult) {
              subBuilder.MergeFrom(BackupFileListResult);
            }
            input.ReadMessage(subBuilder);
            BackupFileListResult = subBuilder;
            break;
          }
          case 5658: {
            global::Alrivio.Agent.V1.BackupVerifyResultEvent subBuilder = new global::Alrivio.Agent.V1.BackupVerifyResultEvent();
            if (eventCase_ == EventOneofCase.BackupVerifyResult) {
              subBuilder.MergeFrom(BackupVerifyResult);
            }
            input.ReadMessage(subBuilder);
            BackupVerifyResult = subBuilder;
            break;
          }
          case 6402: {
            global::Alrivio.Agent.V1.ScriptProgressEvent subBuilder = new global::Alrivio.Agent.V1.ScriptProgressEvent();
            if (eventCase_ == EventOneofCase.ScriptProgress) {
              subBuilder.MergeFrom(ScriptProgress);
            }
            input.ReadMessage(subBuilder);
            ScriptProgress = subBuilder;
            break;
          }
          case 7202: {
            global::Alrivio.Agent.V1.JournalLineEvent subBuilder = new global::Alrivio.Agent.V1.JournalLineEvent();
            if (eventCase_ == EventOneofCase.JournalLine) {
              subBuilder.MergeFrom(JournalLine);
            }
            input.ReadMessage(subBuilder);
            JournalLine = subBuilder;
            break;
          }
          case 7210: {
            global::Alrivio.Agent.V1.RansomwareSignalEvent subBuilder = new global::Alrivio.Agent.V1.RansomwareSignalEvent();
            if (eventCase_ == EventOneofCase.RansomwareSignal) {
              subBuilder.MergeFrom(RansomwareSignal);
            }
            input.ReadMessage(subBuilder);
            RansomwareSignal = subBuilder;
            break;
          }
          case 7218: {
            global::Alrivio.Agent.V1.FimEvent subBuilder = new global::Alrivio.Agent.V1.FimEvent();
            if (eventCase_ == EventOneofCase.FimEvent) {
              subBuilder.MergeFrom(FimEvent);
            }
            input.ReadMessage(subBuilder);
            FimEvent = subBuilder;
            break;
          }
          case 8002: {
            global::Alrivio.Agent.V1.AgentFirewallRevertedEvent subBuilder = new global::Alrivio.Agent.V1.AgentFirewallRevertedEvent();
            if (eventCase_ == EventOneofCase.AgentFirewallReverted) {
              subBuilder.MergeFrom(AgentFirewallReverted);
            }
            input.ReadMessage(subBuilder);
            AgentFirewallReverted = subBuilder;
            break;
          }
          // Tag 8802 is field 1100. The payload type here is RecoveryIsoBuildProgress rather than
          // a name ending in Event, and it is handled exactly like the other cases.
          case 8802: {
            global::Alrivio.Agent.V1.RecoveryIsoBuildProgress subBuilder = new global::Alrivio.Agent.V1.RecoveryIsoBuildProgress();
            if (eventCase_ == EventOneofCase.RecoveryIsoBuildProgress) {
              subBuilder.MergeFrom(RecoveryIsoBuildProgress);
            }
            input.ReadMessage(subBuilder);
            RecoveryIsoBuildProgress = subBuilder;
            break;
          }
          case 8810: {
            global::Alrivio.Agent.V1.RecoveryIsoBuildComplete subBuilder = new global::Alrivio.Agent.V1.RecoveryIsoBuildComplete();
            if (eventCase_ == EventOneofCase.RecoveryIsoBuildComplete) {
              subBuilder.MergeFrom(RecoveryIsoBuildComplete);
            }
            input.ReadMessage(subBuilder);
            RecoveryIsoBuildComplete = subBuilder;
            break;
          }
          // Tag 14402 is field 1800 (ComplianceReport), the largest tag value this switch handles
          // together with 14410 for ComplianceProgress.
          case 14402: {
            global::Alrivio.Agent.V1.ComplianceReportEvent subBuilder = new global::Alrivio.Agent.V1.ComplianceReportEvent();
            if (eventCase_ == EventOneofCase.ComplianceReport) {
              subBuilder.MergeFrom(ComplianceReport);
            }
            input.ReadMessage(subBuilder);
            ComplianceReport = subBuilder;
            break;
          }
          case 14410: {
            global::Alrivio.Agent.V1.ComplianceProgressEvent subBuilder = new global::Alrivio.Agent.V1.ComplianceProgressEvent();
            if (eventCase_ == EventOneofCase.ComplianceProgress) {
              subBuilder.MergeFrom(ComplianceProgress);
            }
            input.ReadMessage(subBuilder);
            // As with every payload case, this assignment replaces any other payload kind read
            // earlier in the same input and sets the case to ComplianceProgress.
            ComplianceProgress = subBuilder;
            break;
          }
        }
      }
    }
  }

  #endregion

}
#endregion Designer generated code
