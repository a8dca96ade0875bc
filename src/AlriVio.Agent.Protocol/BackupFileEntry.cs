using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Alrivio.Agent.V1 {
    /// <summary>A backup source file/folder row.</summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class BackupFileEntry : IMessage<BackupFileEntry>, IBufferMessage {
        private static readonly Google.Protobuf.MessageParser<BackupFileEntry> _parser = new(() => new BackupFileEntry());
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.MessageParser<BackupFileEntry> Parser { get { return _parser; } }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            get { return global::Alrivio.Agent.V1.BackupReflection.Descriptor.MessageTypes[16]; }
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        private Google.Protobuf.UnknownFieldSet _unknownFields;

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public BackupFileEntry() {
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public BackupFileEntry(BackupFileEntry other) : this() {
            path_ = other.path_;
            size_ = other.size_;
            modified_ = other.modified_;
            itemType_ = other.itemType_;
            blockCount_ = other.blockCount_;
            hashFull_ = other.hashFull_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public BackupFileEntry Clone() {
            return new BackupFileEntry(this);
        }

        /// <summary>Field number for the "path" field.</summary>
        public const int PathFieldNumber = 1;
        private string path_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Path {
            get { return path_; }
            set {
                path_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "size" field.</summary>
        public const int SizeFieldNumber = 2;
        private ulong size_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public ulong Size {
            get { return size_; }
            set {
                size_ = value;
            }
        }

        /// <summary>Field number for the "modified" field.</summary>
        public const int ModifiedFieldNumber = 3;
        private string modified_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Modified {
            get { return modified_; }
            set {
                modified_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "item_type" field.</summary>
        public const int ItemTypeFieldNumber = 4;
        private string itemType_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string ItemType {
            get { return itemType_; }
            set {
                itemType_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "block_count" field.</summary>
        public const int BlockCountFieldNumber = 5;
        private uint blockCount_;
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint BlockCount {
            get { return blockCount_; }
            set {
                blockCount_ = value;
            }
        }

        /// <summary>Field number for the "hash_full" field.</summary>
        public const int HashFullFieldNumber = 6;
        private string hashFull_ = "";
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string HashFull {
            get { return hashFull_; }
            set {
                hashFull_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as BackupFileEntry);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(BackupFileEntry other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Path != other.Path) return false;
            if (Size != other.Size) return false;
            if (Modified != other.Modified) return false;
            if (ItemType != other.ItemType) return false;
            if (BlockCount != other.BlockCount) return false;
            if (HashFull != other.HashFull) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (Path.Length != 0) hash ^= Path.GetHashCode();
            if (Size != 0UL) hash ^= Size.GetHashCode();
            if (Modified.Length != 0) hash ^= Modified.GetHashCode();
            if (ItemType.Length != 0) hash ^= ItemType.GetHashCode();
            if (BlockCount != 0) hash ^= BlockCount.GetHashCode();
            if (HashFull.Length != 0) hash ^= HashFull.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(Google.Protobuf.CodedOutputStream output) {
            output.WriteRawMessage(this);
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
            if (Path.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(Path);
            }
            if (Size != 0UL) {
                output.WriteRawTag(16);
                output.WriteUInt64(Size);
            }
            if (Modified.Length != 0) {
                output.WriteRawTag(26);
                output.WriteString(Modified);
            }
            if (ItemType.Length != 0) {
                output.WriteRawTag(34);
                output.WriteString(ItemType);
            }
            if (BlockCount != 0) {
                output.WriteRawTag(40);
                output.WriteUInt32(BlockCount);
            }
            if (HashFull.Length != 0) {
                output.WriteRawTag(50);
                output.WriteString(HashFull);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (Path.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Path);
            }
            if (Size != 0UL) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt64Size(Size);
            }
            if (Modified.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Modified);
            }
            if (ItemType.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(ItemType);
            }
            if (BlockCount != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeUInt32Size(BlockCount);
            }
            if (HashFull.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(HashFull);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(BackupFileEntry other) {
            if (other == null) {
                return;
            }
            if (other.Path.Length != 0) {
                Path = other.Path;
            }
            if (other.Size != 0UL) {
                Size = other.Size;
            }
            if (other.Modified.Length != 0) {
                Modified = other.Modified;
            }
            if (other.ItemType.Length != 0) {
                ItemType = other.ItemType;
            }
            if (other.BlockCount != 0) {
                BlockCount = other.BlockCount;
            }
            if (other.HashFull.Length != 0) {
                HashFull = other.HashFull;
            }
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            input.ReadRawMessage(this);
        }
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
            if ((tag & 7) == 4) {
              // Abort on any end group tag.
              return;
            }
            switch(tag) {
                    default:
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        Path = input.ReadString();
                        break;
                    case 16:
                        Size = input.ReadUInt64();
                        break;
                    case 26:
                        Modified = input.ReadString();
                        break;
                    case 34:
                        ItemType = input.ReadString();
                        break;
                    case 40:
                        BlockCount = input.ReadUInt32();
                        break;
                    case 50:
                        HashFull = input.ReadString();
                        break;
                }
            }
        }
    }
}
