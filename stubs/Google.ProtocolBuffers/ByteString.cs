// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
namespace Google.ProtocolBuffers
{
    /// <summary>
    /// Immutable bytes of a "bytes" field; it wraps Google.Protobuf's ByteString, which the wire format is handed on to.
    /// </summary>
    public sealed class ByteString
    {
        public static readonly ByteString Empty = new ByteString(Google.Protobuf.ByteString.Empty);

        internal readonly Google.Protobuf.ByteString Value;

        internal ByteString(Google.Protobuf.ByteString value)
        {
            Value = value;
        }

        public int Length
        {
            get { return Value.Length; }
        }

        public static ByteString CopyFrom(byte[] bytes)
        {
            return new ByteString(Google.Protobuf.ByteString.CopyFrom(bytes));
        }

        public byte[] ToByteArray()
        {
            return Value.ToByteArray();
        }
    }
}
