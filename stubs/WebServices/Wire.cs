// Part of the stand-in for the vendor's web services: the protobuf wire format of the ws.* messages, written and
// read field by field with Google.Protobuf's coded streams (the stand-in shares no code with the client).
using System;
using System.Collections.Generic;
using System.IO;
using Google.Protobuf;

namespace WebServices
{
    /// <summary>一条protobuf消息：按字段号写入字符串、整数、布尔、字节或内嵌消息</summary>
    internal sealed class Wire
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly CodedOutputStream _output;

        public Wire()
        {
            _output = new CodedOutputStream(_stream);
        }

        public Wire Add(int field, string value)
        {
            _output.WriteTag(field, WireFormat.WireType.LengthDelimited);
            _output.WriteString(value);
            return this;
        }

        public Wire Add(int field, int value)
        {
            _output.WriteTag(field, WireFormat.WireType.Varint);
            _output.WriteInt32(value);
            return this;
        }

        public Wire Add(int field, bool value)
        {
            _output.WriteTag(field, WireFormat.WireType.Varint);
            _output.WriteBool(value);
            return this;
        }

        public Wire Add(int field, Wire message)
        {
            _output.WriteTag(field, WireFormat.WireType.LengthDelimited);
            _output.WriteBytes(ByteString.CopyFrom(message.ToArray()));
            return this;
        }

        public byte[] ToArray()
        {
            _output.Flush();
            return _stream.ToArray();
        }

        /// <summary>
        /// 读出一条消息的全部字段：字段号 → 各次出现的值（varint为long，长度限定为ByteString）。
        /// 字节不是protobuf时抛InvalidProtocolBufferException
        /// </summary>
        public static Dictionary<int, List<object>> Read(byte[] data)
        {
            var fields = new Dictionary<int, List<object>>();
            var input = new CodedInputStream(data);
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                object value;
                switch (WireFormat.GetTagWireType(tag))
                {
                    case WireFormat.WireType.Varint:
                        value = (long)input.ReadUInt64();
                        break;
                    case WireFormat.WireType.LengthDelimited:
                        value = input.ReadBytes();
                        break;
                    case WireFormat.WireType.Fixed32:
                        value = (long)input.ReadFixed32();
                        break;
                    case WireFormat.WireType.Fixed64:
                        value = (long)input.ReadFixed64();
                        break;
                    default:
                        throw new FormatException("Unexpected wire type in tag " + tag);
                }
                int number = WireFormat.GetTagFieldNumber(tag);
                if (!fields.ContainsKey(number))
                {
                    fields[number] = new List<object>();
                }
                fields[number].Add(value);
            }
            return fields;
        }

        public static string Text(Dictionary<int, List<object>> fields, int number)
        {
            List<object> values;
            return fields.TryGetValue(number, out values) ? ((ByteString)values[values.Count - 1]).ToStringUtf8() : null;
        }

        public static long Number(Dictionary<int, List<object>> fields, int number)
        {
            List<object> values;
            return fields.TryGetValue(number, out values) ? (long)values[values.Count - 1] : 0;
        }
    }
}
