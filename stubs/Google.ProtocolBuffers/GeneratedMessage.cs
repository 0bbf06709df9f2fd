// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
namespace Google.ProtocolBuffers
{
    /// <summary>Base of a generated message class with its nested Builder.</summary>
    public abstract class GeneratedMessage<TMessage, TBuilder> : AbstractMessage
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new()
    {
        public static TMessage ParseFrom(byte[] data)
        {
            return ParseFrom<TMessage>(data);
        }
    }
}
