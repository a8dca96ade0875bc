/*
 * Builds one protobuf file descriptor from embedded serialized bytes and binds a single message
 * type, CapabilityList, which holds an ordered list of strings. CapabilityList reads and writes
 * the wire format through its IBufferMessage methods. While parsing it keeps any fields it does
 * not recognize, and it writes them back out. Merging appends one list onto another. Reading
 * CapabilityList.Descriptor goes through CapabilitiesReflection, so the first read triggers that
 * class's static constructor.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Alrivio.Agent.V1 {
    /// <summary>
    /// Holds the file-level descriptor. It is built once, in the static constructor, the first time
    /// the class is accessed, and every later read gets that same instance.
    /// </summary>
    public static class CapabilitiesReflection {
        #region Descriptor
        /// <summary>File descriptor for alrivio/agent/v1/capabilities.proto</summary>
        public static Google.Protobuf.Reflection.FileDescriptor Descriptor {
            get { return descriptor; }
        }
        private static Google.Protobuf.Reflection.FileDescriptor descriptor;

        /// <summary>
        /// Decodes the embedded descriptor bytes and registers CapabilityList with its parser and
        /// the property name "Capabilities", which lets reflection map field 1 to that property.
        /// The empty dependency array means this descriptor imports no other descriptor file.
        /// </summary>
        static CapabilitiesReflection() {
            byte[] descriptorData = global::System.Convert.FromBase64String(
                string.Concat(
                  "CiRtc3Bjb3JleC9hZ2VudC92MS9jYXBhYmlsaXRpZXMucHJvdG8SEW1zcGNv",
                  "cmV4LmFnZW50LnYxIiYKDkNhcGFiaWxpdHlMaXN0EhQKDGNhcGFiaWxpdGll",
                  "cxgBIAMoCWIGcHJvdG8z"));
            descriptor = Google.Protobuf.Reflection.FileDescriptor.FromGeneratedCode(descriptorData,
                new Google.Protobuf.Reflection.FileDescriptor[] { },
                new Google.Protobuf.Reflection.GeneratedClrTypeInfo(null, null, new Google.Protobuf.Reflection.GeneratedClrTypeInfo[] {
                    new Google.Protobuf.Reflection.GeneratedClrTypeInfo(typeof(global::Alrivio.Agent.V1.CapabilityList), global::Alrivio.Agent.V1.CapabilityList.Parser, new[]{ "Capabilities" }, null, null, null, null)
                }));
        }
        #endregion
    }
    #region Messages
    /// <summary>A repeated list of capability strings.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class CapabilityList : IMessage<CapabilityList>, IBufferMessage {
        /// <summary>
        /// Shared by every caller through Parser. Its factory gives each parse a fresh, empty
        /// CapabilityList to fill.
        /// </summary>
        private static readonly Google.Protobuf.MessageParser<CapabilityList> _parser = new Google.Protobuf.MessageParser<CapabilityList>(() => new CapabilityList());
        /// <summary>
        /// Holds any fields read from input whose tags this type does not handle. It stays null
        /// until such a field appears. Once set, it is written back out and counted in size,
        /// equality and hash code.
        /// </summary>
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.MessageParser<CapabilityList> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            // Index 0 works because CapabilityList is the only message type registered in this
            // descriptor.
            get { return global::Alrivio.Agent.V1.CapabilitiesReflection.Descriptor.MessageTypes[0]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CapabilityList() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CapabilityList(CapabilityList other) : this() {
            // Clones the list rather than sharing it, so adding to or removing from either
            // message's list later does not show up in the other.
            capabilities_ = other.capabilities_.Clone();
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CapabilityList Clone() {
            return new CapabilityList(this);
        }

        /// <summary>Field number for the "capabilities" field.</summary>
        public const int CapabilitiesFieldNumber = 1;
        /// <summary>
        /// Codec for field 1 with wire type 2 (length-delimited). This gives tag (1 &lt;&lt; 3) | 2
        /// = 10, the value matched when parsing.
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<string> _repeated_capabilities_codec
            = Google.Protobuf.FieldCodec.ForString(10);
        /// <summary>
        /// Readonly and never reassigned. Callers change the contents in place through
        /// Capabilities, which has no setter.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<string> capabilities_ = new Google.Protobuf.Collections.RepeatedField<string>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Google.Protobuf.Collections.RepeatedField<string> Capabilities {
            get { return capabilities_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as CapabilityList);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CapabilityList other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Compares element by element in order, so ["a","b"] and ["b","a"] are not equal.
            if(!capabilities_.Equals(other.capabilities_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            // The list is hashed even when empty, unlike the skip-on-default checks used for
            // single-valued fields.
            hash ^= capabilities_.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(Google.Protobuf.CodedOutputStream output) {
          output.WriteRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
          // Writes each string as its own tag-10 record. An empty list writes nothing.
          capabilities_.WriteTo(ref output, _repeated_capabilities_codec);
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          // Must agree with InternalWriteTo. For example, one entry "ab" costs 1 tag byte + 1
          // length byte + 2 content bytes = 4.
          size += capabilities_.CalculateSize(_repeated_capabilities_codec);
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CapabilityList other) {
          if (other == null) {
            return;
          }
          // Appends instead of replacing, so merging ["a"] into ["a"] gives ["a","a"]. Duplicates
          // are kept.
          capabilities_.Add(other.capabilities_);
          _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
          input.ReadRawMessage(this);
        }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
          uint tag;
          // ReadTag returns 0 at the end of input, which ends the loop.
          while ((tag = input.ReadTag()) != 0) {
            // The low three bits of a tag are the wire type, and 4 means end-group. That tag ends
            // this message when it is parsed as part of an enclosing group.
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
              // Unrecognized tags are stored, not dropped, so writing the message out again still
              // carries fields this type does not define.
              default:
                _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              // Each tag-10 record adds its strings to the end of the list, so repeated records
              // accumulate rather than overwrite.
              case 10: {
                capabilities_.AddEntriesFrom(ref input, _repeated_capabilities_codec);
                break;
              }
            }
          }
        }
    }
    #endregion
}
