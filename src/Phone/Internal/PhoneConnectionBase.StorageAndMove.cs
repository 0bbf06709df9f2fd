/*
 * Performs short request-and-reply exchanges with the phone, each over a new EventSocket.
 * SysQueryAllStorage and SysQueryAllMemory send a system-module header with no payload and read
 * back two 64-bit values. PmMovePackageToSDCard sends one package name plus a move type and reads
 * back an integer status. Every method follows the same order: require Serial, connect to IP and
 * LocalPort, write a ProtocalHeader and any payload, send, receive exactly one header, check that
 * its module and command match the request, bound the payload length, receive the payload, then
 * parse it through a second ProtocalStream. PushReceivedEventArgs is a separate immutable holder
 * for a module id, command id, record count and raw payload.
 */
using System;
using log4net;
using Elvidor.Sockets;
using Google.ProtocolBuffers;
using Elvidor.GarbageClean.Internal;
using Elvidor.Backup;
using Elvidor.PhoneManagementCenter.Internel;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Immutable event data: the constructor is the only place the four properties are set, and
    /// PayloadData keeps the caller's array reference as given.
    /// </summary>
    public class PushReceivedEventArgs : EventArgs
    {
        public PushReceivedEventArgs(byte module, byte command, int records, byte[] payloadData)
        {
            this.ModuleId = module;
            this.CommandId = command;
            this.RecordsCount = records;
            this.PayloadData = payloadData;
        }

        public byte ModuleId { get; private set; }
        public byte CommandId { get; private set; }
        public int RecordsCount { get; private set; }
        public byte[] PayloadData { get; private set; }
    }

    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// Returns true and fills capacity and available only after a full, checked round trip. On
        /// any failure both outputs stay 0 and the result is false. Both values are the first two
        /// longs of the reply payload, cast to ulong.
        /// </summary>
        public bool SysQueryAllStorage(out ulong capacity, out ulong available)
        {
            capacity = 0;
            available = 0;
            // Without a Serial no connection is attempted.
            if (Serial == null)
            {
                return false;
            }

            int sendBytes = 0;
            int recvBytes = 0;
            int ret = 0;

            // The socket is not in a using block, so every return path below disposes it by hand.
            // Any new early return must do the same, or the socket stays open.
            EventSocket eventsocket = new EventSocket();
            if (!eventsocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryAllStorage)EventSocket Connect failed.");
				eventsocket.Dispose();
                return false;
            }

            using (ProtocalStream stream = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)SocketModuleId.SMI_SYSTEM;
                header.CommandId = (byte)SocketSystemCommandId.SSCI_QUERY_ALL_STORAGE;

                // The request is the header alone, and ReadRaw returns the stream's bytes for
                // sending.
                header.WriteToProtocalStream(stream);

                byte[] buffer = stream.ReadRaw();

                ret = eventsocket.Send2(buffer, 0, buffer.Length, DefaultTimeout, ref sendBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllStorage)EventSocket Send2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

            }

            {
                // Exactly HEADERSIZE bytes are read first, so the reply's PayloadLength is known
                // before the payload buffer is sized.
                byte[] buffer = new byte[ProtocalStream.HEADERSIZE];
                ret = eventsocket.Receive2(buffer, 0, buffer.Length, DefaultTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllStorage)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                ProtocalHeader recvheader = null;
                try
                {
                    // A header that cannot be parsed throws here. It is caught so the socket is
                    // still disposed and false is returned.
                    recvheader = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(QueryAllStorage)Create ProtocalHeader failed. " + ex.Message);
                    eventsocket.Dispose();
                    return false;
                }

                // The reply must repeat the request's module and command. A mismatch in either
                // ends the call with false, and these branches write no log lines of their own.
                if (!recvheader.CheckModule((byte)SocketModuleId.SMI_SYSTEM, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                if (!recvheader.CheckCommand((byte)SocketSystemCommandId.SSCI_QUERY_ALL_STORAGE, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                // A reply with no records or no payload leaves nothing to parse, so it counts as
                // failure.
                if (recvheader.RecordCount <= 0 || recvheader.PayloadLength <= 0)
                {
                    eventsocket.Dispose();
                    return false;
                }

                // Caps the allocation at 4 * 1024 * 1024 = 4,194,304 bytes. A larger advertised
                // length is rejected before any buffer is created.
                if (recvheader.PayloadLength > 4 * 1024 * 1024)
                {
                    eventsocket.Dispose();
                    return false;
                }

                byte[] recvdata = new byte[recvheader.PayloadLength];
                ret = eventsocket.Receive2(recvdata, 0, recvdata.Length, DefaultTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllStorage)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                // The socket is closed as soon as all bytes are in, because parsing needs only
                // recvdata.
                eventsocket.Dispose();

                using (ProtocalStream readstream = new ProtocalStream())
                {
                    // The payload bytes are copied into a fresh stream and read back in order: the
                    // first long is capacity, the second is available.
                    readstream.WriteRaw(recvdata, 0, recvdata.Length);
                    capacity = (ulong)readstream.ReadLong();
                    available = (ulong)readstream.ReadLong();
                    return true;
                }
            }
        }

        /// <summary>
        /// Same exchange as SysQueryAllStorage with SSCI_QUERY_ALL_MEMORY as the command. It has
        /// the same checks, the same 4,194,304-byte cap and the same two-long reply.
        /// </summary>
        public bool SysQueryAllMemory(out ulong capacity, out ulong available)
        {
            capacity = 0;
            available = 0;
            if (Serial == null)
            {
                return false;
            }

            int sendBytes = 0;
            int recvBytes = 0;
            int ret = 0;
            EventSocket eventsocket = new EventSocket();
            if (!eventsocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryAllMemory)EventSocket Connect failed.");
				eventsocket.Dispose();
                return false;
            }

            using (ProtocalStream stream = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)SocketModuleId.SMI_SYSTEM;
                header.CommandId = (byte)SocketSystemCommandId.SSCI_QUERY_ALL_MEMORY;

                header.WriteToProtocalStream(stream);

                byte[] buffer = stream.ReadRaw();

                ret = eventsocket.Send2(buffer, 0, buffer.Length, DefaultTimeout, ref sendBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllMemory)EventSocket Send2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

            }

            {
                byte[] buffer = new byte[ProtocalStream.HEADERSIZE];
                ret = eventsocket.Receive2(buffer, 0, buffer.Length, DefaultTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllMemory)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                ProtocalHeader recvheader = null;
                try
                {
                    recvheader = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(QueryAllMemory)Create ProtocalHeader failed. " + ex.Message);
                    eventsocket.Dispose();
                    return false;
                }

                if (!recvheader.CheckModule((byte)SocketModuleId.SMI_SYSTEM, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                if (!recvheader.CheckCommand((byte)SocketSystemCommandId.SSCI_QUERY_ALL_MEMORY, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                if (recvheader.RecordCount <= 0 || recvheader.PayloadLength <= 0)
                {
                    eventsocket.Dispose();
                    return false;
                }

                if (recvheader.PayloadLength > 4 * 1024 * 1024)
                {
                    eventsocket.Dispose();
                    return false;
                }

                byte[] recvdata = new byte[recvheader.PayloadLength];
                ret = eventsocket.Receive2(recvdata, 0, recvdata.Length, DefaultTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(QueryAllMemory)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                eventsocket.Dispose();

                using (ProtocalStream readstream = new ProtocalStream())
                {
                    readstream.WriteRaw(recvdata, 0, recvdata.Length);
                    capacity = (ulong)readstream.ReadLong();
                    available = (ulong)readstream.ReadLong();
                    return true;
                }
            }
        }

        /// <summary>
        /// Asks the device to move one package to the SD card. Returns true only when the reply
        /// status is none of SPME_FAILED, SPME_EXSIT or SPME_SPACE_INSUFFICIENT. Once a reply
        /// payload is parsed, status receives the device's value even when false is returned; it
        /// stays 0 for failures before that point.
        /// </summary>
        public virtual bool PmMovePackageToSDCard(string packageName, out int status)
        {
            status = 0;
            if (Serial == null)
            {
                return false;
            }

            int sendBytes = 0;
            int recvBytes = 0;
            int ret = 0;

            EventSocket eventsocket = new EventSocket();
            if (!eventsocket.Connect(IP, LocalPort))
            {
                _logger.Error("(MovePackage)EventSocket Connect failed.");
				eventsocket.Dispose();
                return false;
            }

            using (ProtocalStream stream = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)SocketModuleId.SMI_PACKAGE;
                header.CommandId = (byte)SocketPackageCommandId.SPCI_MOVE_PACKAGE;
                header.RecordCount = 1; // Just send 1 package.

                header.WriteToProtocalStream(stream);

                // Payload order is the package name string first, then the move type as an int.
                stream.WriteString(packageName);

                stream.WriteInt((int)SocketPackageMoveType.SPMMT_APP_TO_SD);

                // Runs after the last payload write and before ReadRaw, so the length written into
                // the header covers both the name and the move type.
                stream.RewritePayloadLength();

                byte[] buffer = stream.ReadRaw();

                // The send and both receives use InfiniteTimeout instead of DefaultTimeout.
                ret = eventsocket.Send2(buffer, 0, buffer.Length, InfiniteTimeout, ref sendBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(MovePackage)EventSocket Send2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

            }

            {
                byte[] buffer = new byte[ProtocalStream.HEADERSIZE];
                ret = eventsocket.Receive2(buffer, 0, buffer.Length, InfiniteTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(MovePackage)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                ProtocalHeader recvheader = null;
                try
                {
                    recvheader = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(MovePackage)Create ProtocalHeader failed. " + ex.Message);
                    eventsocket.Dispose();
                    return false;
                }

                if (!recvheader.CheckModule((byte)SocketModuleId.SMI_PACKAGE, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                if (!recvheader.CheckCommand((byte)SocketPackageCommandId.SPCI_MOVE_PACKAGE, _logger))
                {
                    eventsocket.Dispose();
                    return false;
                }

                // Exactly one record must come back, matching the single package sent. Unlike the
                // queries, both zero records and several records fail.
                if (recvheader.RecordCount != 1 || recvheader.PayloadLength <= 0)
                {
                    _logger.Error("(MovePackage)No payload data.");
                    eventsocket.Dispose();
                    return false;
                }

                if (recvheader.PayloadLength > 4 * 1024 * 1024)
                {
                    _logger.Error("(MovePackage)Too large payload data. " + recvheader.PayloadLength);
                    eventsocket.Dispose();
                    return false;
                }

                byte[] recvdata = new byte[recvheader.PayloadLength];
                ret = eventsocket.Receive2(recvdata, 0, recvdata.Length, InfiniteTimeout, ref recvBytes);
                if (ret != (int)SocketError.SUCCESS)
                {
                    _logger.Error("(MovePackage)EventSocket Receive2 failed. " + ret);
                    eventsocket.Dispose();
                    return false;
                }

                eventsocket.Dispose();

                using (ProtocalStream readstream = new ProtocalStream())
                {
                    readstream.WriteRaw(recvdata, 0, recvdata.Length);
                    // Example: a status equal to SPME_EXSIT is logged and returns false, with
                    // status holding that value. Any value outside the three listed branches
                    // returns true.
                    status = readstream.ReadInt();
                    if (status == (int)SocketPackageMoveError.SPME_FAILED)
                    {
                        _logger.ErrorFormat("(MovePackage) failed desc is 失败");
                        return false;
                    }
                    else if (status == (int)SocketPackageMoveError.SPME_EXSIT)
                    {
                        _logger.ErrorFormat("(MovePackage) failed desc is 已存在，不做操作");
                        return false;
                    }
                    else if (status == (int)SocketPackageMoveError.SPME_SPACE_INSUFFICIENT)
                    {
                        _logger.ErrorFormat("(MovePackage) SD Card insufficient space");
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }
        }
    }
}
