// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Google.ProtocolBuffers.Collections
{
    public static class Lists
    {
        /// <summary>A read-only view of the list (how messages hand out their repeated fields).</summary>
        public static IList<T> AsReadOnly<T>(IList<T> list)
        {
            return new ReadOnlyCollection<T>(list);
        }
    }
}
