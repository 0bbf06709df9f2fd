// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;
using Google.ProtocolBuffers.Collections;

namespace Google.ProtocolBuffers
{
    /// <summary>
    /// A proto2 message kept as one value per field slot (null = not set; a list for repeated fields). The fields
    /// are the derived class's MessageField table, in field order.
    /// </summary>
    public abstract class AbstractMessage
    {
        internal readonly object[] Values;

        protected AbstractMessage()
        {
            Values = new object[Fields.Length];
            for (int i = 0; i < Values.Length; i++)
            {
                if (Fields[i].Repeated)
                {
                    Values[i] = Fields[i].NewList();
                }
            }
        }

        protected internal abstract MessageField[] Fields { get; }

        public static T ParseFrom<T>(byte[] data) where T : AbstractMessage, new()
        {
            T message = new T();
            message.MergeFrom(new CodedInputStream(data));
            return message;
        }

        public byte[] ToByteArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                CodedOutputStream output = new CodedOutputStream(stream);
                for (int i = 0; i < Fields.Length; i++)
                {
                    IEnumerable items = Fields[i].Repeated ? (IList)Values[i] : Values[i] != null ? new[] { Values[i] } : new object[0];
                    foreach (object item in items)
                    {
                        output.WriteTag(Fields[i].Tag);
                        Fields[i].Write(output, item);
                    }
                }
                output.Flush();
                return stream.ToArray();
            }
        }

        protected bool Has(int slot)
        {
            return Values[slot] != null;
        }

        protected T Get<T>(int slot)
        {
            return (T)(Values[slot] ?? Fields[slot].Default);
        }

        protected IList<T> GetList<T>(int slot)
        {
            return Lists.AsReadOnly((IList<T>)Values[slot]);
        }

        private void MergeFrom(CodedInputStream input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                int slot = System.Array.FindIndex(Fields, field => field.Tag == tag);
                if (slot < 0)
                {
                    input.SkipLastField();
                }
                else if (Fields[slot].Repeated)
                {
                    ((IList)Values[slot]).Add(Fields[slot].Read(input));
                }
                else
                {
                    Values[slot] = Fields[slot].Read(input);
                }
            }
        }
    }
}
