// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf.Reflection;

namespace Google.ProtocolBuffers.Descriptors
{
    /// <summary>
    /// A .proto file as described by the serialized FileDescriptorProto that generated code embeds; the bytes are
    /// read with Google.Protobuf's own descriptor messages.
    /// </summary>
    public sealed class FileDescriptor
    {
        public delegate ExtensionRegistry InternalDescriptorAssigner(FileDescriptor descriptor);

        private FileDescriptor(FileDescriptorProto proto, FileDescriptor[] dependencies)
        {
            Name = proto.Name;
            Package = proto.Package;
            Dependencies = dependencies.ToList().AsReadOnly();
            MessageTypes = proto.MessageType.Select((type, index) => new MessageDescriptor(type.Name, this, index)).ToList().AsReadOnly();
        }

        public string Name { get; private set; }

        public string Package { get; private set; }

        public IList<FileDescriptor> Dependencies { get; private set; }

        public IList<MessageDescriptor> MessageTypes { get; private set; }

        /// <summary>
        /// Builds the descriptor from the embedded bytes and hands it to the generated code's assigner, which picks
        /// out its message descriptors.
        /// </summary>
        public static FileDescriptor InternalBuildGeneratedFileFrom(byte[] descriptorData, FileDescriptor[] dependencies, InternalDescriptorAssigner descriptorAssigner)
        {
            FileDescriptor file = new FileDescriptor(FileDescriptorProto.Parser.ParseFrom(descriptorData), dependencies);
            descriptorAssigner(file);
            return file;
        }
    }
}
