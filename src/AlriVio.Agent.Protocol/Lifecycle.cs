/*
 * Defines four protobuf messages on the Google.Protobuf runtime: uninstall, config push, log level
 * change and forced update commands, each with two fields numbered 1 and 2. Output runs WriteTo →
 * WriteRawMessage → InternalWriteTo, and CalculateSize must predict that output's byte count
 * exactly. Input arrives through Parser or MergeFrom(CodedInputStream), which hand control to
 * InternalMergeFrom. Every class treats an empty string, false or zero as unset: such fields are
 * skipped when writing, sizing, hashing and merging. Tags the class does not recognise are kept in
 * _unknownFields and written back out, so a round trip keeps them.
 */
#pragma warning disable CS1591
#pragma warning disable IDE0079

namespace Alrivio.Agent.V1
{
    /// <summary>
    /// ToString yields the JSON diagnostic form, and nq drops the surrounding quotes in the
    /// debugger view.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class UninstallCommand
        : global::Google.Protobuf.IMessage<UninstallCommand>,
          global::System.IEquatable<UninstallCommand>,
          global::Google.Protobuf.IBufferMessage
    {
        /// <summary>
        /// Stays null until a parse or a merge meets an unrecognised tag. Equals, GetHashCode,
        /// CalculateSize and InternalWriteTo all take it into account.
        /// </summary>
        private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

        /// <summary>
        /// The wire tag is (field number &lt;&lt; 3) | wire type. Reason gives 1&lt;&lt;3|2 = 10
        /// because a string is length-delimited. WipeData gives 2&lt;&lt;3|0 = 16 because a bool is
        /// a varint.
        /// </summary>
        public const int ReasonFieldNumber = 1;
        public const int WipeDataFieldNumber = 2;

        public static global::Google.Protobuf.MessageParser<UninstallCommand> Parser
            => _parser;

        /// <summary>
        /// The factory makes a blank instance, and the parser fills it through InternalMergeFrom.
        /// </summary>
        private static readonly global::Google.Protobuf.MessageParser<UninstallCommand> _parser =
            new(() => new UninstallCommand());

        /// <summary>
        /// Index 2 must match this message's position in the file descriptor held by
        /// LifecycleReflection. If the indexes drift, reflection and JSON formatting describe the
        /// wrong type.
        /// </summary>
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor =>
            LifecycleReflection.Descriptor.MessageTypes[2];

        global::Google.Protobuf.Reflection.MessageDescriptor
            global::Google.Protobuf.IMessage.Descriptor => Descriptor;

        public UninstallCommand() { }

        /// <summary>
        /// Strings are immutable, so sharing the reference is enough. The unknown field set is
        /// cloned so that merging into the copy cannot change the source.
        /// </summary>
        public UninstallCommand(UninstallCommand other)
            : this()
        {
            // Assigns the backing field directly and skips the null check, since the source's
            // value already passed it.
            _reason = other._reason;
            WipeData = other.WipeData;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public UninstallCommand Clone() => new(this);

        private string _reason = "";
        public string Reason
        {
            get => _reason;
            // CheckNotNull throws ArgumentNullException for null, so this property is never null.
            // Unset is written as "" instead.
            set => _reason = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        public bool WipeData
        {
            get => _wipeData;
            set => _wipeData = value;
        }
        private bool _wipeData;

        public override bool Equals(object? other) => Equals(other as UninstallCommand);

        /// <summary>
        /// Also compares unknown fields. Two commands with the same Reason and WipeData but
        /// different unrecognised content are not equal.
        /// </summary>
        public bool Equals(UninstallCommand? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Reason != other.Reason) return false;
            if (WipeData != other.WipeData) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in only non-default members. An empty message hashes to 1, and
        /// defaults add nothing, which keeps the hash consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 1;
            if (Reason.Length != 0) hash ^= Reason.GetHashCode();
            if (WipeData != false) hash ^= WipeData.GetHashCode();
            if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() =>
            global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(global::Google.Protobuf.CodedOutputStream output) =>
            output.WriteRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalWriteTo(
            ref global::Google.Protobuf.WriteContext output)
        {
            // An empty Reason is left off the wire entirely. A reader sees the same "" it would
            // for a missing field.
            if (Reason.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(Reason);
            }

            if (WipeData != false)
            {
                output.WriteRawTag(16);
                output.WriteBool(WipeData);
            }

            // Unknown fields come after the known ones, in the order they were read.
            _unknownFields?.WriteTo(ref output);
        }

        /// <summary>
        /// Must match InternalWriteTo byte for byte, because the caller sizes the buffer from it.
        /// For Reason "abc" that is 1 tag byte plus 1 length byte plus 3 UTF-8 bytes, which is 5.
        /// </summary>
        public int CalculateSize()
        {
            int size = 0;
            if (Reason.Length != 0)
                size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Reason);
            if (WipeData != false)
                size += 1 + 1;
            if (_unknownFields is not null) size += _unknownFields.CalculateSize();
            return size;
        }

        /// <summary>
        /// Copies only non-default values from other. A merge therefore cannot reset a field: if
        /// this has WipeData true and other has false, the result stays true.
        /// </summary>
        public void MergeFrom(UninstallCommand? other)
        {
            if (other is null) return;
            if (other.Reason.Length != 0) Reason = other.Reason;
            if (other.WipeData != false) WipeData = other.WipeData;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(global::Google.Protobuf.CodedInputStream input) =>
            input.ReadRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(
            ref global::Google.Protobuf.ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of input, which ends the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is an end-group marker. Returning here leaves it to an enclosing
                // parser when this message is nested as a group.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    // If a tag repeats, each read overwrites the last, so the final occurrence
                    // wins.
                    case 10: Reason = input.ReadString(); break;
                    case 16: WipeData = input.ReadBool(); break;
                    default:
                        // This also catches a known field number with an unexpected wire type,
                        // such as field 1 arriving as a varint with tag 8. It is stored as unknown
                        // instead of rejected.
                        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ConfigPushCommand
        : global::Google.Protobuf.IMessage<ConfigPushCommand>,
          global::System.IEquatable<ConfigPushCommand>,
          global::Google.Protobuf.IBufferMessage
    {
        private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

        /// <summary>
        /// Both fields are length-delimited strings. ConfigJson takes tag 1&lt;&lt;3|2 = 10 and
        /// ConfigVersion takes 2&lt;&lt;3|2 = 18.
        /// </summary>
        public const int ConfigJsonFieldNumber = 1;
        public const int ConfigVersionFieldNumber = 2;

        public static global::Google.Protobuf.MessageParser<ConfigPushCommand> Parser
            => _parser;

        private static readonly global::Google.Protobuf.MessageParser<ConfigPushCommand> _parser =
            new(() => new ConfigPushCommand());

        /// <summary>
        /// Index 3 ties this class to the fourth message type in the Lifecycle file descriptor.
        /// </summary>
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor =>
            LifecycleReflection.Descriptor.MessageTypes[3];

        global::Google.Protobuf.Reflection.MessageDescriptor
            global::Google.Protobuf.IMessage.Descriptor => Descriptor;

        public ConfigPushCommand() { }

        /// <summary>
        /// Both strings are shared by reference, while the unknown field set gets its own clone.
        /// </summary>
        public ConfigPushCommand(ConfigPushCommand other)
            : this()
        {
            _configJson = other._configJson;
            _configVersion = other._configVersion;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public ConfigPushCommand Clone() => new(this);

        private string _configJson = "";
        public string ConfigJson
        {
            get => _configJson;
            // Rejects null. An absent config is represented as "", and an empty ConfigJson is not
            // written at all.
            set => _configJson = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        private string _configVersion = "";
        public string ConfigVersion
        {
            get => _configVersion;
            set => _configVersion = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        public override bool Equals(object? other) => Equals(other as ConfigPushCommand);

        /// <summary>
        /// Field-by-field string comparison followed by a comparison of the unknown field sets.
        /// </summary>
        public bool Equals(ConfigPushCommand? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (ConfigJson != other.ConfigJson) return false;
            if (ConfigVersion != other.ConfigVersion) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (ConfigJson.Length != 0) hash ^= ConfigJson.GetHashCode();
            if (ConfigVersion.Length != 0) hash ^= ConfigVersion.GetHashCode();
            if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() =>
            global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(global::Google.Protobuf.CodedOutputStream output) =>
            output.WriteRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalWriteTo(
            ref global::Google.Protobuf.WriteContext output)
        {
            // Either string is emitted only when non-empty, field 1 before field 2, then any
            // retained unknown fields.
            if (ConfigJson.Length != 0) { output.WriteRawTag(10); output.WriteString(ConfigJson); }
            if (ConfigVersion.Length != 0) { output.WriteRawTag(18); output.WriteString(ConfigVersion); }
            _unknownFields?.WriteTo(ref output);
        }

        public int CalculateSize()
        {
            int size = 0;
            // Each string costs its tag byte plus a varint length prefix plus its UTF-8 bytes. A
            // 200-byte ConfigJson needs a 2-byte prefix, for 203 bytes in total.
            if (ConfigJson.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(ConfigJson);
            if (ConfigVersion.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(ConfigVersion);
            if (_unknownFields is not null) size += _unknownFields.CalculateSize();
            return size;
        }

        public void MergeFrom(ConfigPushCommand? other)
        {
            if (other is null) return;
            // An empty ConfigJson or ConfigVersion in other leaves this message's value unchanged
            // instead of clearing it.
            if (other.ConfigJson.Length != 0) ConfigJson = other.ConfigJson;
            if (other.ConfigVersion.Length != 0) ConfigVersion = other.ConfigVersion;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(global::Google.Protobuf.CodedInputStream input) =>
            input.ReadRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(
            ref global::Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // Stops at an end-group tag, the same way the other messages in this file do.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10: ConfigJson = input.ReadString(); break;
                    // Tag 18 is field 2 as a length-delimited value. Field 2 with any other wire
                    // type falls to the default branch.
                    case 18: ConfigVersion = input.ReadString(); break;
                    default:
                        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class SetLogLevelCommand
        : global::Google.Protobuf.IMessage<SetLogLevelCommand>,
          global::System.IEquatable<SetLogLevelCommand>,
          global::Google.Protobuf.IBufferMessage
    {
        private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

        /// <summary>
        /// Level is field 1 with string tag 10. TtlSeconds is field 2, a varint with tag 16.
        /// </summary>
        public const int LevelFieldNumber = 1;
        public const int TtlSecondsFieldNumber = 2;

        public static global::Google.Protobuf.MessageParser<SetLogLevelCommand> Parser
            => _parser;

        private static readonly global::Google.Protobuf.MessageParser<SetLogLevelCommand> _parser =
            new(() => new SetLogLevelCommand());

        /// <summary>
        /// Index 4 selects the fifth message type in LifecycleReflection's descriptor.
        /// </summary>
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor =>
            LifecycleReflection.Descriptor.MessageTypes[4];

        global::Google.Protobuf.Reflection.MessageDescriptor
            global::Google.Protobuf.IMessage.Descriptor => Descriptor;

        public SetLogLevelCommand() { }

        public SetLogLevelCommand(SetLogLevelCommand other)
            : this()
        {
            _level = other._level;
            TtlSeconds = other.TtlSeconds;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public SetLogLevelCommand Clone() => new(this);

        private string _level = "";
        public string Level
        {
            get => _level;
            set => _level = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        /// <summary>
        /// A TTL of 0 is the unset value. It is neither written nor merged, so a received 0 cannot
        /// be told apart from an absent field.
        /// </summary>
        public uint TtlSeconds
        {
            get => _ttlSeconds;
            set => _ttlSeconds = value;
        }
        private uint _ttlSeconds;

        public override bool Equals(object? other) => Equals(other as SetLogLevelCommand);

        /// <summary>
        /// Compares Level ordinally as strings, then TtlSeconds by value, then the unknown field
        /// sets.
        /// </summary>
        public bool Equals(SetLogLevelCommand? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Level != other.Level) return false;
            if (TtlSeconds != other.TtlSeconds) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (Level.Length != 0) hash ^= Level.GetHashCode();
            // Skipped at zero so that an unset TTL leaves the hash unchanged, in line with the
            // other default members.
            if (TtlSeconds != 0) hash ^= TtlSeconds.GetHashCode();
            if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() =>
            global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(global::Google.Protobuf.CodedOutputStream output) =>
            output.WriteRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalWriteTo(
            ref global::Google.Protobuf.WriteContext output)
        {
            if (Level.Length != 0) { output.WriteRawTag(10); output.WriteString(Level); }
            // The uint is written as a plain varint, not zigzag, so its size depends only on its
            // magnitude.
            if (TtlSeconds != 0) { output.WriteRawTag(16); output.WriteUInt32(TtlSeconds); }
            _unknownFields?.WriteTo(ref output);
        }

        public int CalculateSize()
        {
            int size = 0;
            if (Level.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(Level);
            // A varint carries 7 bits per byte, giving 1 to 5 bytes for a uint. For TtlSeconds
            // 300, which needs 9 bits, that is 2 bytes plus the tag, so 3.
            if (TtlSeconds != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeUInt32Size(TtlSeconds);
            if (_unknownFields is not null) size += _unknownFields.CalculateSize();
            return size;
        }

        public void MergeFrom(SetLogLevelCommand? other)
        {
            if (other is null) return;
            if (other.Level.Length != 0) Level = other.Level;
            // A TTL of 0 in other does not overwrite an existing nonzero TTL.
            if (other.TtlSeconds != 0) TtlSeconds = other.TtlSeconds;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(global::Google.Protobuf.CodedInputStream input) =>
            input.ReadRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(
            ref global::Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10: Level = input.ReadString(); break;
                    // ReadUInt32 reads a varint. Field 2 sent with a non-varint wire type does not
                    // match tag 16 and is kept as unknown.
                    case 16: TtlSeconds = input.ReadUInt32(); break;
                    default:
                        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class ForceUpdateCommand
        : global::Google.Protobuf.IMessage<ForceUpdateCommand>,
          global::System.IEquatable<ForceUpdateCommand>,
          global::Google.Protobuf.IBufferMessage
    {
        private global::Google.Protobuf.UnknownFieldSet? _unknownFields;

        /// <summary>
        /// Both fields are strings. RunId uses tag 10 and TargetVersion uses tag 18.
        /// </summary>
        public const int RunIdFieldNumber = 1;
        public const int TargetVersionFieldNumber = 2;

        public static global::Google.Protobuf.MessageParser<ForceUpdateCommand> Parser
            => _parser;

        private static readonly global::Google.Protobuf.MessageParser<ForceUpdateCommand> _parser =
            new(() => new ForceUpdateCommand());

        /// <summary>
        /// Index 5 maps this class to the sixth message type in the Lifecycle descriptor. It must
        /// stay in step with the descriptor's order.
        /// </summary>
        public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor =>
            LifecycleReflection.Descriptor.MessageTypes[5];

        global::Google.Protobuf.Reflection.MessageDescriptor
            global::Google.Protobuf.IMessage.Descriptor => Descriptor;

        public ForceUpdateCommand() { }

        /// <summary>
        /// The unknown fields are cloned so that the new instance and the source never share a
        /// mutable set.
        /// </summary>
        public ForceUpdateCommand(ForceUpdateCommand other)
            : this()
        {
            _runId = other._runId;
            _targetVersion = other._targetVersion;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public ForceUpdateCommand Clone() => new(this);

        private string _runId = "";
        public string RunId
        {
            get => _runId;
            // Rejects null with ArgumentNullException, so RunId always holds a string, possibly
            // "".
            set => _runId = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        private string _targetVersion = "";
        public string TargetVersion
        {
            get => _targetVersion;
            set => _targetVersion = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, nameof(value));
        }

        public override bool Equals(object? other) => Equals(other as ForceUpdateCommand);

        /// <summary>
        /// Returns false for null. Otherwise it compares both strings and then the unknown fields.
        /// </summary>
        public bool Equals(ForceUpdateCommand? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (RunId != other.RunId) return false;
            if (TargetVersion != other.TargetVersion) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            if (RunId.Length != 0) hash ^= RunId.GetHashCode();
            if (TargetVersion.Length != 0) hash ^= TargetVersion.GetHashCode();
            if (_unknownFields is not null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() =>
            global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(global::Google.Protobuf.CodedOutputStream output) =>
            output.WriteRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalWriteTo(
            ref global::Google.Protobuf.WriteContext output)
        {
            // Empty strings are omitted, so a command with only TargetVersion set encodes just tag
            // 18, a length and the text.
            if (RunId.Length != 0) { output.WriteRawTag(10); output.WriteString(RunId); }
            if (TargetVersion.Length != 0) { output.WriteRawTag(18); output.WriteString(TargetVersion); }
            _unknownFields?.WriteTo(ref output);
        }

        public int CalculateSize()
        {
            int size = 0;
            // Sums the tag byte and the length-prefixed string size for each non-empty field. This
            // must agree with InternalWriteTo.
            if (RunId.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(RunId);
            if (TargetVersion.Length != 0) size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(TargetVersion);
            if (_unknownFields is not null) size += _unknownFields.CalculateSize();
            return size;
        }

        public void MergeFrom(ForceUpdateCommand? other)
        {
            if (other is null) return;
            // Only non-empty values from other replace the current ones. The unknown fields of
            // both messages are combined.
            if (other.RunId.Length != 0) RunId = other.RunId;
            if (other.TargetVersion.Length != 0) TargetVersion = other.TargetVersion;
            _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(global::Google.Protobuf.CodedInputStream input) =>
            input.ReadRawMessage(this);

        void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(
            ref global::Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // An end-group tag stops parsing and returns control to the caller.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    // A repeated RunId tag overwrites the earlier value, so the last one read is
                    // kept.
                    case 10: RunId = input.ReadString(); break;
                    case 18: TargetVersion = input.ReadString(); break;
                    default:
                        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
