// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System.Collections;

namespace Google.ProtocolBuffers
{
    /// <summary>Base of a generated Builder: it fills a message of its own and Build() hands out a copy.</summary>
    public abstract class GeneratedBuilder<TMessage, TBuilder>
        where TMessage : GeneratedMessage<TMessage, TBuilder>, new()
        where TBuilder : GeneratedBuilder<TMessage, TBuilder>, new()
    {
        private readonly TMessage result = new TMessage();

        public TMessage Build()
        {
            TMessage message = new TMessage();
            for (int i = 0; i < message.Values.Length; i++)
            {
                if (message.Fields[i].Repeated)
                {
                    foreach (object item in (IList)result.Values[i])
                    {
                        ((IList)message.Values[i]).Add(item);
                    }
                }
                else
                {
                    message.Values[i] = result.Values[i];
                }
            }
            return message;
        }

        protected TBuilder Set(int slot, object value)
        {
            result.Values[slot] = value;
            return (TBuilder)this;
        }

        /// <summary>Appends to a repeated field.</summary>
        protected TBuilder Add(int slot, object value)
        {
            ((IList)result.Values[slot]).Add(value);
            return (TBuilder)this;
        }
    }
}
