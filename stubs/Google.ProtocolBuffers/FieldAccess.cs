// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System.Collections.Generic;
using Google.ProtocolBuffers.Collections;
using Google.ProtocolBuffers.Descriptors;

namespace Google.ProtocolBuffers
{
    public static class FieldAccess
    {
        /// <summary>
        /// Ties a message type's descriptor to the C# property names of its fields (in field order), as the
        /// generated descriptor holders build it.
        /// </summary>
        public sealed class FieldAccessorTable<TMessage, TBuilder>
        {
            public FieldAccessorTable(MessageDescriptor descriptor, string[] propertyNames)
            {
                Descriptor = descriptor;
                PropertyNames = Lists.AsReadOnly(propertyNames);
            }

            public MessageDescriptor Descriptor { get; private set; }

            public IList<string> PropertyNames { get; private set; }
        }
    }
}
