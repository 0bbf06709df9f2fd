// Stand-in for protobuf-csharp-port's Google.ProtocolBuffers (2.x), which no registry serves.
using System;
using System.Collections;
using System.Collections.Generic;
using Google.Protobuf;

namespace Google.ProtocolBuffers
{
    /// <summary>
    /// One field of a message: its number, wire type and default, and how its value goes through Google.Protobuf's
    /// coded streams (which write the tags, varints and lengths). What ProtoGen writes out per field, as data.
    /// </summary>
    public sealed class MessageField
    {
        internal readonly uint Tag;
        internal readonly object Default;
        internal readonly Func<IList> NewList;
        internal readonly Action<CodedOutputStream, object> Write;
        internal readonly Func<CodedInputStream, object> Read;

        private MessageField(int number, WireFormat.WireType wireType, object defaultValue,
            Action<CodedOutputStream, object> write, Func<CodedInputStream, object> read, Func<IList> newList = null)
        {
            Tag = WireFormat.MakeTag(number, wireType);
            Default = defaultValue;
            Write = write;
            Read = read;
            NewList = newList;
        }

        internal bool Repeated
        {
            get { return NewList != null; }
        }

        public static MessageField String(int number)
        {
            return new MessageField(number, WireFormat.WireType.LengthDelimited, "",
                (output, value) => output.WriteString((string)value), input => input.ReadString());
        }

        public static MessageField Bytes(int number)
        {
            return new MessageField(number, WireFormat.WireType.LengthDelimited, ByteString.Empty,
                (output, value) => output.WriteBytes(((ByteString)value).Value), input => new ByteString(input.ReadBytes()));
        }

        public static MessageField Int32(int number)
        {
            return new MessageField(number, WireFormat.WireType.Varint, 0,
                (output, value) => output.WriteInt32((int)value), input => input.ReadInt32());
        }

        public static MessageField Bool(int number)
        {
            return new MessageField(number, WireFormat.WireType.Varint, false,
                (output, value) => output.WriteBool((bool)value), input => input.ReadBool());
        }

        public static MessageField Double(int number)
        {
            return new MessageField(number, WireFormat.WireType.Fixed64, 0d,
                (output, value) => output.WriteDouble((double)value), input => input.ReadDouble());
        }

        public static MessageField Strings(int number)
        {
            return new MessageField(number, WireFormat.WireType.LengthDelimited, null,
                (output, value) => output.WriteString((string)value), input => input.ReadString(), () => new List<string>());
        }

        public static MessageField Message<T>(int number) where T : AbstractMessage, new()
        {
            return new MessageField(number, WireFormat.WireType.LengthDelimited, new T(), WriteMessage, ReadMessage<T>);
        }

        public static MessageField Messages<T>(int number) where T : AbstractMessage, new()
        {
            return new MessageField(number, WireFormat.WireType.LengthDelimited, null, WriteMessage, ReadMessage<T>, () => new List<T>());
        }

        private static void WriteMessage(CodedOutputStream output, object value)
        {
            output.WriteBytes(Google.Protobuf.ByteString.CopyFrom(((AbstractMessage)value).ToByteArray()));
        }

        private static object ReadMessage<T>(CodedInputStream input) where T : AbstractMessage, new()
        {
            return AbstractMessage.ParseFrom<T>(input.ReadBytes().ToByteArray());
        }
    }
}
