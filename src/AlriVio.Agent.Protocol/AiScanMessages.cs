/*
 * Defines three protocol-buffer message types for scan results: a ScanCard holds a severity, a
 * rule text and an issue signature, plus two repeated lists of FactLine label/value pairs and
 * ScanActionDescriptor entries. Each type serialises itself through the Google.Protobuf buffer
 * interfaces. WriteTo and MergeFrom(CodedInputStream) hand off to InternalWriteTo and
 * InternalMergeFrom, which emit or switch on wire tags built from field number and wire type.
 * ScanCard passes its lists to static FieldCodec instances whose tags must match the case labels
 * in its read loop. Tags a type does not recognise are kept in its unknown-field set and written
 * back out, so they survive a read-then-write pass.
 */
using System;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Alrivio.Agent.V1 {
  /// <summary>
  /// One scan result card; the debugger shows it through ToString, which is the JSON diagnostic
  /// form.
  /// </summary>
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class ScanCard : IMessage<ScanCard>, IBufferMessage {
    /// <summary>
    /// Stays null until an unrecognised tag is read or a non-empty set is merged in; every member
    /// checks for null before use, and Equals treats two null sets as equal through object.Equals.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    /// <summary>
    /// Shared parser; its factory builds a fresh empty ScanCard for each parse, so parsed cards
    /// never share lists.
    /// </summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ScanCard> Parser { get { return _parser; } }

    /// <summary>
    /// Picks this message's descriptor by position from the list AiScanReflection holds; the index
    /// must stay in step with that list, or reflection and JSON output would describe another
    /// message type.
    /// </summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get { return AiScanReflection.Descriptor.MessageTypes[8]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanCard() { }

    /// <summary>
    /// Strings are immutable and can be shared, but both lists and the unknown-field set are
    /// cloned, so adding to the copy's Facts or Actions leaves the source untouched.
    /// </summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanCard(ScanCard other) : this() {
      severity_ = other.severity_;
      ruleText_ = other.ruleText_;
      facts_ = other.facts_.Clone();
      actions_ = other.actions_.Clone();
      issueSignature_ = other.issueSignature_;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanCard Clone() { return new ScanCard(this); }

    /// <summary>
    /// Field numbers fix the wire tags used below: tag = field number shifted left three bits, ORed
    /// with the wire type, so Severity (field 1, varint type 0) becomes 8.
    /// </summary>
    public const int SeverityFieldNumber = 1;
    private Types.Severity severity_;
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Types.Severity Severity {
      get { return severity_; }
      set { severity_ = value; }
    }

    public const int RuleTextFieldNumber = 2;
    private string ruleText_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RuleText {
      get { return ruleText_; }
      // Null throws ArgumentNullException; the empty string, not null, is the unset value and is
      // what a fresh or cleared card holds.
      set { ruleText_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int FactsFieldNumber = 3;
    /// <summary>
    /// The list has no setter and is never replaced; callers add and remove through the returned
    /// list, so a reference taken earlier stays live across MergeFrom.
    /// </summary>
    private readonly RepeatedField<FactLine> facts_ = new RepeatedField<FactLine>();
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<FactLine> Facts {
      get { return facts_; }
    }

    public const int ActionsFieldNumber = 4;
    private readonly RepeatedField<ScanActionDescriptor> actions_ =
        new RepeatedField<ScanActionDescriptor>();
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RepeatedField<ScanActionDescriptor> Actions {
      get { return actions_; }
    }

    public const int IssueSignatureFieldNumber = 5;
    private string issueSignature_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string IssueSignature {
      get { return issueSignature_; }
      // Same null rule as RuleText; empty means unset and is neither written nor merged over an
      // existing value.
      set { issueSignature_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as ScanCard); }
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ScanCard other) {
      if (other == null) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Severity != other.Severity) return false;
      if (RuleText != other.RuleText) return false;
      if (!facts_.Equals(other.facts_)) return false;
      if (!actions_.Equals(other.actions_)) return false;
      if (IssueSignature != other.IssueSignature) return false;
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (Severity != 0) hash ^= Severity.GetHashCode();
      if (RuleText.Length != 0) hash ^= RuleText.GetHashCode();
      hash ^= facts_.GetHashCode();
      hash ^= actions_.GetHashCode();
      if (IssueSignature.Length != 0) hash ^= IssueSignature.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      // Proto3 scalars are written only when they differ from their default, so Unspecified severity,
      // empty strings and an empty list take no bytes and read back as the same defaults.
      if (Severity != 0) {
        // Tag 8 is field 1 as a varint; the enum goes out as its int value.
        output.WriteRawTag(8);
        output.WriteEnum((int) Severity);
      }
      if (RuleText.Length != 0) {
        // Tag 18 is field 2, length-delimited: a varint byte count followed by the UTF-8 bytes.
        output.WriteRawTag(18);
        output.WriteString(RuleText);
      }
      // The codec writes each element under its own tag 26 or 34 with a length prefix, in list
      // order; an empty list writes nothing.
      facts_.WriteTo(ref output, _repeated_facts_codec);
      actions_.WriteTo(ref output, _repeated_actions_codec);
      if (IssueSignature.Length != 0) {
        // Tag 42 is field 5, length-delimited.
        output.WriteRawTag(42);
        output.WriteString(IssueSignature);
      }
      if (_unknownFields != null) {
        // Unknown fields go last, after all known fields, in the order they were read.
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Severity != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeEnumSize((int) Severity);
      if (RuleText.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(RuleText);
      // Adds, for each fact, a tag byte, a length varint and that FactLine's own CalculateSize.
      size += facts_.CalculateSize(_repeated_facts_codec);
      size += actions_.CalculateSize(_repeated_actions_codec);
      if (IssueSignature.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(IssueSignature);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ScanCard other) {
      if (other == null) return;
      // Merging copies only non-default scalars, so a source with Unspecified severity or an empty
      // string cannot clear a value already here.
      if (other.Severity != 0) Severity = other.Severity;
      if (other.RuleText.Length != 0) RuleText = other.RuleText;
      // Lists are appended, not replaced: merging a card with 2 facts into one with 3 leaves 5.
      facts_.Add(other.facts_);
      actions_.Add(other.actions_);
      if (other.IssueSignature.Length != 0) IssueSignature = other.IssueSignature;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input) {
      // ReadRawMessage routes to InternalMergeFrom below; existing field values are kept unless
      // the input overwrites them.
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          // Group end marks end of input.
          return;
        }
        switch (tag) {
          default:
            // Also catches a known field number arriving with an unexpected wire type, such as
            // field 1 as tag 10; it is stored as unknown instead of failing.
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            Severity = (Types.Severity) input.ReadEnum();
            break;
          }
          case 18: {
            RuleText = input.ReadString();
            break;
          }
          case 26: {
            // Parses one length-delimited FactLine per tag and appends it.
            facts_.AddEntriesFrom(ref input, _repeated_facts_codec);
            break;
          }
          case 34: {
            actions_.AddEntriesFrom(ref input, _repeated_actions_codec);
            break;
          }
          case 42: {
            IssueSignature = input.ReadString();
            break;
          }
        }
      }
    }

    private static readonly MessageParser<ScanCard> _parser = new MessageParser<ScanCard>(() => new ScanCard());
    /// <summary>
    /// Tag 26 is field 3, length-delimited; it must match FactsFieldNumber and the case label in
    /// InternalMergeFrom, or facts would be written under one tag and read back as unknown fields.
    /// </summary>
    private static readonly FieldCodec<FactLine> _repeated_facts_codec
        = FieldCodec.ForMessage(26, FactLine.Parser);
    /// <summary>
    /// Tag 34 is field 4, length-delimited, with the same matching rule as the facts codec.
    /// </summary>
    private static readonly FieldCodec<ScanActionDescriptor> _repeated_actions_codec
        = FieldCodec.ForMessage(34, ScanActionDescriptor.Parser);

    #region Nested types
    /// <summary>Container for nested types declared in the ScanCard message type.</summary>
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static class Types {
      /// <summary>
      /// Unspecified = 0 is the proto3 default and is what a card reports when no severity was sent; an
      /// unrecognised number read from the wire is cast through unchanged rather than mapped to
      /// Unspecified.
      /// </summary>
      public enum Severity {
        /// <summary>
        /// OriginalName keeps the schema spelling, which JsonFormatter prints for the enum in
        /// ToString.
        /// </summary>
        [global::Google.Protobuf.Reflection.OriginalNameAttribute("SEVERITY_UNSPECIFIED")] Unspecified = 0,
        [global::Google.Protobuf.Reflection.OriginalNameAttribute("GREEN")] Green = 1,
        [global::Google.Protobuf.Reflection.OriginalNameAttribute("YELLOW")] Yellow = 2,
        [global::Google.Protobuf.Reflection.OriginalNameAttribute("RED")] Red = 3,
      }
    }
    #endregion
  }

  /// <summary>
  /// A label/value pair of strings where empty means unset. A FactLine with both empty writes zero
  /// bytes of its own, but as a list element in a ScanCard it still costs a tag byte and a zero
  /// length byte.
  /// </summary>
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class FactLine : IMessage<FactLine>, IBufferMessage {
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<FactLine> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      // Position lookup into the same AiScanReflection list; it must stay in step with that list.
      get { return AiScanReflection.Descriptor.MessageTypes[9]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FactLine() { }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FactLine(FactLine other) : this() {
      label_ = other.label_;
      value_ = other.value_;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public FactLine Clone() { return new FactLine(this); }

    public const int LabelFieldNumber = 1;
    private string label_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Label {
      get { return label_; }
      // Null throws; empty is the unset value and the default for a fresh line.
      set { label_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int ValueFieldNumber = 2;
    private string value_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Value {
      get { return value_; }
      set { value_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as FactLine); }
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(FactLine other) {
      if (other == null) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Label != other.Label) return false;
      if (Value != other.Value) return false;
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Empty strings are skipped so their hash matches the default, keeping it consistent with
      // Equals.
      int hash = 1;
      if (Label.Length != 0) hash ^= Label.GetHashCode();
      if (Value.Length != 0) hash ^= Value.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      // Tag 10 is field 1, length-delimited; tag 18 below is field 2.
      if (Label.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Label);
      }
      if (Value.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Value);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (Label.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Label);
      if (Value.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Value);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(FactLine other) {
      if (other == null) return;
      if (other.Label.Length != 0) Label = other.Label;
      if (other.Value.Length != 0) Value = other.Value;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            Label = input.ReadString();
            break;
          }
          case 18: {
            Value = input.ReadString();
            break;
          }
        }
      }
    }

    /// <summary>
    /// Factory used by Parser to start each parse from an empty line.
    /// </summary>
    private static readonly MessageParser<FactLine> _parser = new MessageParser<FactLine>(() => new FactLine());
  }

  /// <summary>
  /// An action entry on a card: an id, a display label, two flags and a time estimate in seconds.
  /// </summary>
  [DebuggerDisplay("{ToString(),nq}")]
  public sealed class ScanActionDescriptor : IMessage<ScanActionDescriptor>, IBufferMessage {
    private global::Google.Protobuf.UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static MessageParser<ScanActionDescriptor> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      // Position lookup into the AiScanReflection list; it must stay in step with that list.
      get { return AiScanReflection.Descriptor.MessageTypes[10]; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor {
      get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanActionDescriptor() { }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanActionDescriptor(ScanActionDescriptor other) : this() {
      actionId_ = other.actionId_;
      label_ = other.label_;
      safe_ = other.safe_;
      needsConfirm_ = other.needsConfirm_;
      estimatedSeconds_ = other.estimatedSeconds_;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ScanActionDescriptor Clone() { return new ScanActionDescriptor(this); }

    public const int ActionIdFieldNumber = 1;
    private string actionId_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ActionId {
      get { return actionId_; }
      // Null throws; empty is the unset value and is not written.
      set { actionId_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int LabelFieldNumber = 2;
    private string label_ = "";
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Label {
      get { return label_; }
      set { label_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int SafeFieldNumber = 3;
    /// <summary>
    /// False is the default and is never written, so a reader cannot tell an unset flag from false.
    /// </summary>
    private bool safe_;
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Safe {
      get { return safe_; }
      set { safe_ = value; }
    }

    public const int NeedsConfirmFieldNumber = 4;
    private bool needsConfirm_;
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool NeedsConfirm {
      get { return needsConfirm_; }
      set { needsConfirm_ = value; }
    }

    public const int EstimatedSecondsFieldNumber = 5;
    /// <summary>
    /// Signed 32-bit, so negative values are accepted by the setter and encoded as they are.
    /// </summary>
    private int estimatedSeconds_;
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int EstimatedSeconds {
      get { return estimatedSeconds_; }
      set { estimatedSeconds_ = value; }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) { return Equals(other as ScanActionDescriptor); }
    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ScanActionDescriptor other) {
      if (other == null) return false;
      if (ReferenceEquals(other, this)) return true;
      if (ActionId != other.ActionId) return false;
      if (Label != other.Label) return false;
      if (Safe != other.Safe) return false;
      if (NeedsConfirm != other.NeedsConfirm) return false;
      if (EstimatedSeconds != other.EstimatedSeconds) return false;
      return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (ActionId.Length != 0) hash ^= ActionId.GetHashCode();
      if (Label.Length != 0) hash ^= Label.GetHashCode();
      if (Safe != false) hash ^= Safe.GetHashCode();
      if (NeedsConfirm != false) hash ^= NeedsConfirm.GetHashCode();
      if (EstimatedSeconds != 0) hash ^= EstimatedSeconds.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() { return JsonFormatter.ToDiagnosticString(this); }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalWriteTo(ref WriteContext output) {
      if (ActionId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ActionId);
      }
      if (Label.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(Label);
      }
      if (Safe != false) {
        // Tag 24 is field 3 as a varint, and tag 32 below is field 4; a true flag is written as
        // the single byte 1.
        output.WriteRawTag(24);
        output.WriteBool(Safe);
      }
      if (NeedsConfirm != false) {
        output.WriteRawTag(32);
        output.WriteBool(NeedsConfirm);
      }
      if (EstimatedSeconds != 0) {
        output.WriteRawTag(40);
        // Tag 40 is field 5 as a varint; a negative value is sign-extended to a ten-byte varint.
        output.WriteInt32(EstimatedSeconds);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (ActionId.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(ActionId);
      if (Label.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Label);
      if (Safe != false) size += 2;
      if (NeedsConfirm != false) size += 2;
      if (EstimatedSeconds != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeInt32Size(EstimatedSeconds);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ScanActionDescriptor other) {
      if (other == null) return;
      if (other.ActionId.Length != 0) ActionId = other.ActionId;
      if (other.Label.Length != 0) Label = other.Label;
      if (other.Safe != false) Safe = other.Safe;
      if (other.NeedsConfirm != false) NeedsConfirm = other.NeedsConfirm;
      if (other.EstimatedSeconds != 0) EstimatedSeconds = other.EstimatedSeconds;
      _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch (tag) {
          default:
            _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            ActionId = input.ReadString();
            break;
          }
          case 18: {
            Label = input.ReadString();
            break;
          }
          case 24: {
            // ReadBool treats any nonzero varint as true, so a flag written by another encoder as
            // 2 still reads as true.
            Safe = input.ReadBool();
            break;
          }
          case 32: {
            NeedsConfirm = input.ReadBool();
            break;
          }
          case 40: {
            EstimatedSeconds = input.ReadInt32();
            break;
          }
        }
      }
    }

    /// <summary>
    /// Factory used by Parser to start each parse from an empty descriptor.
    /// </summary>
    private static readonly MessageParser<ScanActionDescriptor> _parser = new MessageParser<ScanActionDescriptor>(() => new ScanActionDescriptor());
  }
}
