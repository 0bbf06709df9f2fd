// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
namespace Google.ProtocolBuffers.Descriptors
{
    /// <summary>A message type of a .proto file: its name and its place in the file.</summary>
    public sealed class MessageDescriptor
    {
        internal MessageDescriptor(string name, FileDescriptor file, int index)
        {
            Name = name;
            File = file;
            Index = index;
            FullName = string.IsNullOrEmpty(file.Package) ? name : file.Package + "." + name;
        }

        public string Name { get; private set; }

        public string FullName { get; private set; }

        public FileDescriptor File { get; private set; }

        public int Index { get; private set; }
    }
}
