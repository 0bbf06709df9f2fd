// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
namespace Google.ProtocolBuffers
{
    /// <summary>
    /// The registry that generated files fill in RegisterAllExtensions; the project's .proto files declare no
    /// extensions, so it holds none.
    /// </summary>
    public sealed class ExtensionRegistry
    {
    }
}
