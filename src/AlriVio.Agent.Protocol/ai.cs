/*
 * Defines two protocol buffer messages for the result of an AI scan. AiUsage holds the provider,
 * model, token counts and latency. AiScanCompletedEvent holds the scan and asset identifiers, four
 * Severity ratings, an optional nested AiUsage and a total duration. Both follow proto3 rules: a
 * field at its default (empty string, zero, Unspecified, or null for Usage) is not written, and it
 * is skipped by size calculation, hashing and message merge. Writing goes through WriteTo and
 * CalculateSize, and parsing through Parser or MergeFrom; both reach the explicit IBufferMessage
 * members that handle each wire tag. Tags these types do not handle are kept in _unknownFields, so
 * they survive a parse-and-rewrite round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Alrivio.Agent.V1 {

  /// <summary>Token / latency telemetry attached to the scan row.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AiUsage : pb::IMessage<AiUsage>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Parser creates a fresh AiUsage through this factory and merges the input bytes into it, so
    /// every parse starts from all-default fields.
    /// </summary>
    private static readonly pb::MessageParser<AiUsage> _parser = new pb::MessageParser<AiUsage>(() => new AiUsage());
    /// <summary>
    /// Holds fields read from the wire whose tags this type does not handle; it stays null until
    /// one is met, and it is copied, compared, hashed, sized and written back along with the known
    /// fields.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AiUsage> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the schema up by position: index 13 must stay the place of AiUsage among the message
      // types listed by AiScanReflection, or the descriptor returned here describes a different
      // message.
      get { return global::Alrivio.Agent.V1.AiScanReflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Field numbers 1 to 5 each fit in a one-byte tag, which is why CalculateSize adds exactly 1
    /// for every present field.
    /// </summary>
    public const int ProviderFieldNumber = 1;
    private string provider_ = "";

    public const int ModelFieldNumber = 2;
    private string model_ = "";

    public const int TokensInFieldNumber = 3;
    /// <summary>
    /// Token counts and latency are plain int32 values; zero means absent and is never sent, and a
    /// negative value is accepted but costs ten bytes on the wire as a varint.
    /// </summary>
    private int tokensIn_;

    public const int TokensOutFieldNumber = 4;
    private int tokensOut_;

    public const int LatencyMsFieldNumber = 5;
    private int latencyMs_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiUsage() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiUsage(AiUsage other) : this() {
      // Strings are immutable, so sharing the references already gives an independent copy; only
      // the unknown-field set needs an explicit clone.
      provider_ = other.provider_;
      model_ = other.model_;
      tokensIn_ = other.tokensIn_;
      tokensOut_ = other.tokensOut_;
      latencyMs_ = other.latencyMs_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiUsage Clone() {
      return new AiUsage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Provider {
      get { return provider_; }
      set {
        // Null is rejected with an ArgumentNullException; the empty string is the not-set value,
        // and it also keeps the field off the wire.
        provider_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Model {
      get { return model_; }
      set {
        model_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TokensIn {
      get { return tokensIn_; }
      set {
        tokensIn_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TokensOut {
      get { return tokensOut_; }
      set {
        tokensOut_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int LatencyMs {
      get { return latencyMs_; }
      set {
        latencyMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // A non-AiUsage argument becomes null through the as cast, and the typed overload then
      // returns false.
      return Equals(other as AiUsage);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AiUsage other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings are compared by value; two messages that differ only in unknown fields are still
      // unequal because of the final check.
      if (Provider != other.Provider) return false;
      if (Model != other.Model) return false;
      if (TokensIn != other.TokensIn) return false;
      if (TokensOut != other.TokensOut) return false;
      if (LatencyMs != other.LatencyMs) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each non-default field. A message with all defaults
      // and no unknown fields therefore hashes to 1, and values that Equals treats as equal give
      // equal hashes.
      int hash = 1;
      if (Provider.Length != 0) hash ^= Provider.GetHashCode();
      if (Model.Length != 0) hash ^= Model.GetHashCode();
      if (TokensIn != 0) hash ^= TokensIn.GetHashCode();
      if (TokensOut != 0) hash ^= TokensOut.GetHashCode();
      if (LatencyMs != 0) hash ^= LatencyMs.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces JSON text from the descriptor; the DebuggerDisplay attribute on the class shows
      // this string in the debugger.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to the stream's buffer writer, which ends up in InternalWriteTo below.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left three bits, ORed with the wire type: Provider is
      // 1<<3|2 = 10 (length-delimited) and TokensIn is 3<<3|0 = 24 (varint). Fields go out in
      // field-number order and only when non-default.
      if (Provider.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Provider);
      }
      if (Model.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Model);
      }
      if (TokensIn != 0) {
        output.WriteRawTag(24);
        output.WriteInt32(TokensIn);
      }
      if (TokensOut != 0) {
        output.WriteRawTag(32);
        output.WriteInt32(TokensOut);
      }
      if (LatencyMs != 0) {
        output.WriteRawTag(40);
        output.WriteInt32(LatencyMs);
      }
      // Unknown fields are written last, after all known fields, in the order they were read.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must count exactly what InternalWriteTo emits, because a nested message's length prefix
      // comes from this value. Example: Provider "abc" adds 1 tag byte + 1 length byte + 3 bytes =
      // 5, and TokensIn 300 adds 1 + 2 = 3.
      int size = 0;
      if (Provider.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Provider);
      }
      if (Model.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Model);
      }
      if (TokensIn != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TokensIn);
      }
      if (TokensOut != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TokensOut);
      }
      if (LatencyMs != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(LatencyMs);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AiUsage other) {
      // A null source is ignored rather than throwing.
      if (other == null) {
        return;
      }
      // Only non-default source values overwrite this message, so a merge can never reset a field
      // to empty or zero; assign the property directly to clear it.
      if (other.Provider.Length != 0) {
        Provider = other.Provider;
      }
      if (other.Model.Length != 0) {
        Model = other.Model;
      }
      if (other.TokensIn != 0) {
        TokensIn = other.TokensIn;
      }
      if (other.TokensOut != 0) {
        TokensOut = other.TokensOut;
      }
      if (other.LatencyMs != 0) {
        LatencyMs = other.LatencyMs;
      }
      // Unknown fields from both messages are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Routes into InternalMergeFrom through the stream's parse context; existing values stay
      // unless the input sets them.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Loops until ReadTag returns 0, which marks the end of the input or of the enclosing
      // length-limited message.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 is an end-group marker; returning here leaves the marker for an enclosing
      // group reader to check.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // A field that appears twice overwrites its earlier value, so the last occurrence wins. An
      // unmatched tag falls through to default and is stored as unknown; this includes a known
      // field number sent with another wire type, such as field 3 as tag 26.
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Provider = input.ReadString();
            break;
          }
          case 18: {
            Model = input.ReadString();
            break;
          }
          case 24: {
            TokensIn = input.ReadInt32();
            break;
          }
          case 32: {
            TokensOut = input.ReadInt32();
            break;
          }
          case 40: {
            LatencyMs = input.ReadInt32();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Reports a finished scan: the scan and asset identifiers, one Severity per area, optional usage
  /// telemetry and an overall duration in milliseconds. Usage is a message field, so unlike the
  /// scalar fields its absence is marked by null rather than by a default value.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AiScanCompletedEvent : pb::IMessage<AiScanCompletedEvent>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<AiScanCompletedEvent> _parser = new pb::MessageParser<AiScanCompletedEvent>(() => new AiScanCompletedEvent());
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AiScanCompletedEvent> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 14 must match this type's position in the AiScanReflection message list, right after
      // AiUsage at 13.
      get { return global::Alrivio.Agent.V1.AiScanReflection.Descriptor.MessageTypes[14]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public const int ScanIdFieldNumber = 1;
    private string scanId_ = "";

    public const int AssetIdFieldNumber = 2;
    private string assetId_ = "";

    public const int SpeedFieldNumber = 3;
    /// <summary>
    /// The four ratings default to Severity.Unspecified, which also means absent: it is never
    /// written, so a receiver cannot tell an explicit Unspecified from a missing field.
    /// </summary>
    private global::Alrivio.Agent.V1.ScanCard.Types.Severity speed_ = global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified;

    public const int StorageFieldNumber = 4;
    private global::Alrivio.Agent.V1.ScanCard.Types.Severity storage_ = global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified;

    public const int SecurityFieldNumber = 5;
    private global::Alrivio.Agent.V1.ScanCard.Types.Severity security_ = global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified;

    public const int InternetFieldNumber = 6;
    private global::Alrivio.Agent.V1.ScanCard.Types.Severity internet_ = global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified;

    public const int UsageFieldNumber = 7;
    /// <summary>
    /// Null until assigned or read; the getter does not create an instance, so callers must check
    /// for null before reading TokensIn and the other counters.
    /// </summary>
    private global::Alrivio.Agent.V1.AiUsage usage_;

    public const int TotalMsFieldNumber = 8;
    /// <summary>
    /// Stored apart from Usage.LatencyMs; each is set on its own and neither is derived from the
    /// other here.
    /// </summary>
    private int totalMs_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiScanCompletedEvent() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiScanCompletedEvent(AiScanCompletedEvent other) : this() {
      scanId_ = other.scanId_;
      assetId_ = other.assetId_;
      speed_ = other.speed_;
      storage_ = other.storage_;
      security_ = other.security_;
      internet_ = other.internet_;
      // Usage is deep-cloned, so changing the copy's nested telemetry leaves the original
      // untouched; every other field is a value or an immutable string.
      usage_ = other.usage_ != null ? other.usage_.Clone() : null;
      totalMs_ = other.totalMs_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AiScanCompletedEvent Clone() {
      return new AiScanCompletedEvent(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ScanId {
      get { return scanId_; }
      set {
        scanId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AssetId {
      get { return assetId_; }
      set {
        assetId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ScanCard.Types.Severity Speed {
      get { return speed_; }
      set {
        speed_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ScanCard.Types.Severity Storage {
      get { return storage_; }
      set {
        storage_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ScanCard.Types.Severity Security {
      get { return security_; }
      set {
        security_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.ScanCard.Types.Severity Internet {
      get { return internet_; }
      set {
        internet_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Alrivio.Agent.V1.AiUsage Usage {
      get { return usage_; }
      set {
        // Unlike the string setters, this accepts null, which removes the usage block from output,
        // equality and hashing.
        usage_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TotalMs {
      get { return totalMs_; }
      set {
        totalMs_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as AiScanCompletedEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AiScanCompletedEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (ScanId != other.ScanId) return false;
      if (AssetId != other.AssetId) return false;
      if (Speed != other.Speed) return false;
      if (Storage != other.Storage) return false;
      if (Security != other.Security) return false;
      if (Internet != other.Internet) return false;
      // object.Equals copes with one or both sides being null and otherwise calls AiUsage.Equals,
      // so nested telemetry is compared by value.
      if (!object.Equals(Usage, other.Usage)) return false;
      if (TotalMs != other.TotalMs) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (ScanId.Length != 0) hash ^= ScanId.GetHashCode();
      if (AssetId.Length != 0) hash ^= AssetId.GetHashCode();
      // Enum fields are hashed only when not Unspecified, matching the rule that Unspecified is
      // never written.
      if (Speed != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) hash ^= Speed.GetHashCode();
      if (Storage != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) hash ^= Storage.GetHashCode();
      if (Security != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) hash ^= Security.GetHashCode();
      if (Internet != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) hash ^= Internet.GetHashCode();
      if (usage_ != null) hash ^= Usage.GetHashCode();
      if (TotalMs != 0) hash ^= TotalMs.GetHashCode();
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
      if (ScanId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ScanId);
      }
      if (AssetId.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(AssetId);
      }
      if (Speed != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        output.WriteRawTag(24);
        // Enums go out as their integer value; a number outside the declared Severity members,
        // such as one kept by the cast in InternalMergeFrom, is written back unchanged.
        output.WriteEnum((int) Speed);
      }
      if (Storage != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        output.WriteRawTag(32);
        output.WriteEnum((int) Storage);
      }
      if (Security != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        output.WriteRawTag(40);
        output.WriteEnum((int) Security);
      }
      if (Internet != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        output.WriteRawTag(48);
        output.WriteEnum((int) Internet);
      }
      if (usage_ != null) {
        // Tag 58 is field 7 with wire type 2. WriteMessage writes Usage's size as a length prefix
        // and then its fields, so a non-null but all-default Usage still produces the two bytes 58
        // and 0.
        output.WriteRawTag(58);
        output.WriteMessage(Usage);
      }
      if (TotalMs != 0) {
        output.WriteRawTag(64);
        output.WriteInt32(TotalMs);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (ScanId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScanId);
      }
      if (AssetId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AssetId);
      }
      if (Speed != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Speed);
      }
      if (Storage != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Storage);
      }
      if (Security != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Security);
      }
      if (Internet != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Internet);
      }
      if (usage_ != null) {
        // A non-null Usage costs the tag byte plus its length prefix plus Usage.CalculateSize, so
        // an empty one costs 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Usage);
      }
      if (TotalMs != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(TotalMs);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AiScanCompletedEvent other) {
      if (other == null) {
        return;
      }
      if (other.ScanId.Length != 0) {
        ScanId = other.ScanId;
      }
      if (other.AssetId.Length != 0) {
        AssetId = other.AssetId;
      }
      if (other.Speed != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        Speed = other.Speed;
      }
      if (other.Storage != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        Storage = other.Storage;
      }
      if (other.Security != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        Security = other.Security;
      }
      if (other.Internet != global::Alrivio.Agent.V1.ScanCard.Types.Severity.Unspecified) {
        Internet = other.Internet;
      }
      // A present source Usage is merged field by field into this one, which is created first if
      // needed, rather than replacing it; a null source Usage leaves this one as it is.
      if (other.usage_ != null) {
        if (usage_ == null) {
          Usage = new global::Alrivio.Agent.V1.AiUsage();
        }
        Usage.MergeFrom(other.Usage);
      }
      if (other.TotalMs != 0) {
        TotalMs = other.TotalMs;
      }
      // Unknown fields from the source are appended to this message's set.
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
        // Abort on any end group tag.
        return;
      }
      // Each case is the field number times eight plus the wire type: 24, 32, 40 and 48 are fields
      // 3 to 6 as varints, 58 is field 7 length-delimited, and 64 is field 8 as a varint.
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ScanId = input.ReadString();
            break;
          }
          case 18: {
            AssetId = input.ReadString();
            break;
          }
          case 24: {
            // The raw number is cast without a range check, so unrecognised values stay on the
            // property as numeric Severity values instead of moving to unknown fields.
            Speed = (global::Alrivio.Agent.V1.ScanCard.Types.Severity) input.ReadEnum();
            break;
          }
          case 32: {
            Storage = (global::Alrivio.Agent.V1.ScanCard.Types.Severity) input.ReadEnum();
            break;
          }
          case 40: {
            Security = (global::Alrivio.Agent.V1.ScanCard.Types.Severity) input.ReadEnum();
            break;
          }
          case 48: {
            Internet = (global::Alrivio.Agent.V1.ScanCard.Types.Severity) input.ReadEnum();
            break;
          }
          // A Usage field that appears again merges into the existing instance rather than
          // replacing it, following the protobuf rule for embedded messages.
          case 58: {
            if (usage_ == null) {
              Usage = new global::Alrivio.Agent.V1.AiUsage();
            }
            // ReadMessage reads the length prefix and limits parsing to that many bytes, so
            // Usage's own tag loop stops at that limit and control returns here.
            input.ReadMessage(Usage);
            break;
          }
          case 64: {
            TotalMs = input.ReadInt32();
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
