/*
 * Carries out request and reply exchanges with a connected phone: deleting, importing and updating
 * video records, loading video thumbnails, reading a file, and querying and cleaning junk
 * categories. Each method checks Serial and opens its own EventSocket to IP and LocalPort. It
 * writes a ProtocalHeader and payload, sends them, and reads a fixed 15-byte reply header whose
 * module and command ids must match the request. It then bounds and reads the payload, disposes
 * the socket and decodes the payload. No socket outlives a call, and failures mostly return false
 * after logging.
 */
using System;
using Elvidor;
using Elvidor.Sockets;
using log4net;
using Elvidor.GarbageClean.Internal;

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// Asks the phone to delete one video record (module 15, command 3) by sending the full
        /// record, and succeeds only if the reply echoes the same Id. errorMessage starts empty and
        /// is filled on most failure paths. The CheckModule and CheckCommand failures only log
        /// through the passed logger and leave errorMessage as "". A null Serial means there is no
        /// usable connection, so nothing is sent.
        /// </summary>
        public bool MmDeleteVedio(PhoneVedio vedio, out string errorMessage)
        {
            errorMessage = "";
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            // bytesSent and bytesRecv are required by the ref parameters of Send2 and Receive2,
            // but their values are never read afterwards.
            Int32 bytesSent = 0;
            Int32 bytesRecv = 0;
            int errCode = 0;
            // The socket is not in a using block, so every early return below must call es.Dispose
            // itself to release it.
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(DeleteVideoOnMobile)EventSocket Connect failed.");
                errorMessage = "(DeleteVideoOnMobile)EventSocket Connect failed.";
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                // RecordCount 1 tells the phone that exactly one video record follows the header.
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 15;
                header.CommandId = 3;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // The record fields are written in a fixed order: Id, path, size, width, height,
                // duration, format byte, thumbnail. The import and update replies are decoded in
                // this same order.
                request.WriteLong((Int64)vedio.Id);
                request.WriteString(vedio.FilePath);
                request.WriteLong((Int64)vedio.FileSize);
                request.WriteInt((Int32)vedio.Width);
                request.WriteInt((Int32)vedio.Height);
                request.WriteInt((Int32)vedio.Duration);
                request.WriteByte((byte)vedio.Format);
                request.WriteBuffer(vedio.Thumbnail);
                // The payload length can only be known once every field is written, so the
                // header's length field is patched here, just before the raw bytes are taken for
                // sending.
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                // Send2 signals success with a return code of 0. Any other code is logged and
                // returned to the caller inside errorMessage.
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, LongTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(DeleteVideoOnMobile)EventSocket Send2 failed. " + errCode);
                    errorMessage = "(DeleteVideoOnMobile)EventSocket Send2 failed. " + errCode;
                    es.Dispose();
                    return false;
                }
            }
            // The reply header always takes exactly 15 bytes, so it is received on its own before
            // the payload length is known.
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(DeleteVideoOnMobile)EventSocket Receive2 failed. " + errCode);
                errorMessage = "(DeleteVideoOnMobile)EventSocket Receive2 failed. " + errCode;
                es.Dispose();
                return false;
            }
            // Parsing can throw if the 15 bytes are not a valid header. The exception is caught so
            // the socket is still disposed and the method still returns false instead of throwing.
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(DeleteVideoOnMobile)Create ProtocalHeader failed. " + e.Message);
                errorMessage = "(DeleteVideoOnMobile)Create ProtocalHeader failed. " + e.Message;
                es.Dispose();
                return false;
            }
            // The module and command checks make sure the reply answers this request (15/3) and
            // not some other command.
            if (!recvHeader.CheckModule((byte)15, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)3, _logger))
            {
                es.Dispose();
                return false;
            }
            // A delete reply must carry at least the echoed Id, so a zero or negative payload
            // length counts as a bad response. Note that the message reports TotalLength, not
            // PayloadLength.
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(DeleteVideoOnMobile)Bad response length " + recvHeader.TotalLength);
                errorMessage = "(DeleteVideoOnMobile)Bad response length " + recvHeader.TotalLength;
                es.Dispose();
                return false;
            }
            // The payload is capped at 4 * 1024 * 1024 = 4,194,304 bytes. The buffer is allocated
            // from the phone-supplied length, so this bounds memory use; a claimed 5,000,000 bytes
            // is rejected.
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(DeleteVideoOnMobile)Too large payload data. " + recvHeader.PayloadLength);
                errorMessage = "(DeleteVideoOnMobile)Too large payload data. " + recvHeader.PayloadLength;
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            // The whole payload is received into a buffer sized from the header. The same
            // LongTimeout applies as for the header.
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(DeleteVideoOnMobile)EventSocket Receive2 failed. " + errCode);
                errorMessage = "(DeleteVideoOnMobile)EventSocket Receive2 failed. " + errCode;
                es.Dispose();
                return false;
            }
            // All reply bytes are now in memory, so the socket is released before decoding.
            // Decoding failures after this point therefore need no Dispose.
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                // The payload bytes are loaded into a ProtocalStream so they can be read back
                // field by field. Only the first long, the echoed Id, is examined.
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // 手机回被删记录的编号，不是所删视频的编号即删除失败
                if (response.ReadLong() != (Int64)vedio.Id)
                {
                    errorMessage = "(DeleteVideoOnMobile)Delete video failed. ";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the phone to add a video at vedioPathOnMobile (module 15, command 2) and builds
        /// vedioCreated from the record the phone returns. Returns true only if that record's Id is
        /// positive. vedioCreated stays null on every earlier failure, so callers should test the
        /// result before using it.
        /// </summary>
        public bool MmImportVedio(string vedioPathOnMobile, out PhoneVedio vedioCreated)
        {
            vedioCreated = null;
            if (Serial == null)
            {
                return false;
            }
            Int32 bytesSent = 0;
            Int32 bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(AddVideoOnMobile)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 15;
                header.CommandId = 2;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // The request reuses the full video record layout, but only the path is
                // meaningful. Id, size, dimensions, duration and format are sent as zero
                // placeholders, and the thumbnail as a null buffer.
                request.WriteLong((Int64)0);
                request.WriteString(vedioPathOnMobile);
                request.WriteLong((Int64)0); // filesize
                request.WriteInt((Int32)0); // width
                request.WriteInt((Int32)0); // height
                request.WriteInt((Int32)0); // duration
                request.WriteByte((byte)0); // format 
                request.WriteBuffer(null);
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, LongTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(AddVideoOnMobile)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            // The reply handling mirrors MmDeleteVedio: a 15-byte header, a module and command
            // check against 15/2, a positive length no larger than 4 MiB, then the payload.
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(AddVideoOnMobile)EventSocket Receive2 header failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(AddVideoOnMobile)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)15, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)2, _logger))
            {
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(AddVideoOnMobile)Bad response length " + recvHeader.TotalLength);
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(AddVideoOnMobile)Too large payload data. " + recvHeader.PayloadLength);
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(AddVideoOnMobile)EventSocket Receive2 body failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // The object is built with placeholder values, then each field is overwritten in
                // the record order the request used: Id, path, size, width, height, duration,
                // format, thumbnail.
                vedioCreated = new PhoneVedio(0, "", 0, 0, 0, 0, 0, null);
                vedioCreated.Id = response.ReadLong();
                vedioCreated.FilePath = response.ReadString();
                vedioCreated.FileSize = response.ReadLong();
                vedioCreated.Width = response.ReadInt();
                vedioCreated.Height = response.ReadInt();
                vedioCreated.Duration = response.ReadInt();
                vedioCreated.Format = response.ReadByte();
                vedioCreated.Thumbnail = response.ReadBuffer();
            }
            // A reply with Id 0 or a negative Id still fills vedioCreated, but the method reports
            // failure. For example, Id 42 returns true, while Id 0 returns false with a populated
            // object.
            return (vedioCreated.Id > 0);
        }

        /// <summary>
        /// Asks the phone to refresh the record for the video at vedioPathOnMobile (module 15,
        /// command 4). It returns the phone's updated record through vedioUpdated. The request and
        /// reply layout match MmImportVedio; only the command id and log prefix differ.
        /// </summary>
        public bool MmUpdateVedio(string vedioPathOnMobile, out PhoneVedio vedioUpdated)
        {
            vedioUpdated = null;
            if (Serial == null)
            {
                return false;
            }
            Int32 bytesSent = 0;
            Int32 bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(UpdateVideoOnMobile)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 15;
                header.CommandId = 4;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // As in the import request, only the path carries data; the other record fields
                // are zero placeholders and the thumbnail is null.
                request.WriteLong((Int64)0);
                request.WriteString(vedioPathOnMobile);
                request.WriteLong((Int64)0); // filesize
                request.WriteInt((Int32)0); // width
                request.WriteInt((Int32)0); // height
                request.WriteInt((Int32)0); // duration
                request.WriteByte((byte)0); // format 
                request.WriteBuffer(null);
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, LongTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(UpdateVideoOnMobile)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(UpdateVideoOnMobile)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(UpdateVideoOnMobile)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)15, _logger))
            {
                es.Dispose();
                return false;
            }
            // The command check expects 4 here. A reply that carries the import or delete command
            // is rejected even though it has the same record layout.
            if (!recvHeader.CheckCommand((byte)4, _logger))
            {
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(UpdateVideoOnMobile)Bad response length " + recvHeader.TotalLength);
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(UpdateVideoOnMobile)Too larget payload data. " + recvHeader.PayloadLength);
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(UpdateVideoOnMobile)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // The reply is decoded field by field into a new PhoneVedio. Success again depends
                // only on the returned Id being positive.
                vedioUpdated = new PhoneVedio(0, "", 0, 0, 0, 0, 0, null);
                vedioUpdated.Id = response.ReadLong();
                vedioUpdated.FilePath = response.ReadString();
                vedioUpdated.FileSize = response.ReadLong();
                vedioUpdated.Width = response.ReadInt();
                vedioUpdated.Height = response.ReadInt();
                vedioUpdated.Duration = response.ReadInt();
                vedioUpdated.Format = response.ReadByte();
                vedioUpdated.Thumbnail = response.ReadBuffer();
            }
            return (vedioUpdated.Id > 0);
        }

        /// <summary>
        /// Fills vedio.Thumbnail by asking the phone for records that match vedio.FilePath (module
        /// 15, command 81). Only FilePath is read from vedio; it is the only object changed, and
        /// only when records come back. MiddleTimeout is used for both send and receive, unlike the
        /// LongTimeout of the record commands.
        /// </summary>
        public bool MmLoadVedioThumbByFilePath(PhoneVedio vedio)
        {
            if (Serial == null)
            {
                return false;
            }

            int bytesSent = 0;
            int bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadVedioThumb)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 15;
                header.CommandId = 81;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // The payload is just the path string. There is no Id or other record field,
                // unlike the delete, import and update requests.
                request.WriteString(vedio.FilePath);
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, MiddleTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(LoadVedioThumb)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, MiddleTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(LoadVedioThumb)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(LoadVedioThumb)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)15, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)81, _logger))
            {
                es.Dispose();
                return false;
            }
            // A reply with zero records is a normal "nothing found" result. It returns true
            // without touching vedio.Thumbnail, so callers cannot tell it apart from a successful
            // load by the return value alone.
            if (recvHeader.RecordCount == 0)
            {
                _logger.Debug("(LoadVedioThumb)Load Photo without data.");
                es.Dispose();
                return true;
            }
            // Records were announced, so a payload must follow. A zero-length payload with
            // RecordCount above zero is treated as an error.
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(LoadVedioThumb)Load Photo with " + recvHeader.RecordCount + " record(s), but no playload data.");
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(LoadVedioThumb)Too large payload data. " + recvHeader.PayloadLength);
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, MiddleTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(LoadVedioThumb)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // Each record has the full video layout. The seven leading fields are read and
                // discarded only to advance the stream to the thumbnail buffer. With several
                // records, each iteration overwrites vedio.Thumbnail, so the last record's
                // thumbnail is kept.
                for (int i = 0; i < recvHeader.RecordCount; i++)
                {
                    response.ReadLong();
                    response.ReadString();
                    response.ReadLong();
                    response.ReadInt();
                    response.ReadInt();
                    response.ReadInt();
                    response.ReadByte();
                    vedio.Thumbnail = response.ReadBuffer();
                }
            }
            return true;
        }

        /// <summary>
        /// Same thumbnail load as MmLoadVedioThumbByFilePath, but the record is looked up by
        /// vedio.Id with command 55 instead of by path with command 81. The zero-record reply again
        /// counts as success without changing vedio.
        /// </summary>
        public bool MmLoadVedioThumb(PhoneVedio vedio)
        {
            if (Serial == null)
            {
                return false;
            }
            int bytesSent = 0;
            int bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadVedioThumb)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 15;
                header.CommandId = 55;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // Only the 64-bit Id goes into the payload. The phone's reply repeats the full
                // record layout that is skipped below.
                request.WriteLong(vedio.Id);
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, MiddleTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(LoadVedioThumb)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, MiddleTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(LoadVedioThumb)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(LoadVedioThumb)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)15, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)55, _logger))
            {
                es.Dispose();
                return false;
            }
            if (recvHeader.RecordCount == 0)
            {
                _logger.Debug("(LoadVedioThumb)Load Photo without data.");
                es.Dispose();
                return true;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(LoadVedioThumb)Load Photo with " + recvHeader.RecordCount + " record(s), but no playload data.");
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(LoadVedioThumb)Too large payload data. " + recvHeader.PayloadLength);
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, MiddleTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(LoadVedioThumb)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // Fields before the thumbnail are read only to move the stream position. As above,
                // with several records the last thumbnail read is the one left on vedio.
                for (int i = 0; i < recvHeader.RecordCount; i++)
                {
                    response.ReadLong();
                    response.ReadString();
                    response.ReadLong();
                    response.ReadInt();
                    response.ReadInt();
                    response.ReadInt();
                    response.ReadByte();
                    vedio.Thumbnail = response.ReadBuffer();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the file at targetPath on the phone (module 50, command 20) and returns its bytes
        /// in outputBuffer. Every failure sets failMessage to a short code string such as
        /// "ConnectFailed" or "BadProtocalModuleId", and leaves outputBuffer null. On success
        /// failMessage is null. Because the payload is capped at 4 MiB, a file whose reply exceeds
        /// 4,194,304 bytes fails with "TooLargeProtocalPayloadLength".
        /// </summary>
        public bool FsReadFile(string targetPath, out byte[] outputBuffer, out string failMessage)
        {
            outputBuffer = null;

            if (Serial == null)
            {
                failMessage = "InvalidConnectionState";
                return false;
            }

            int bytesSent = 0;
            int bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryScreenShotData)EventSocket Connect failed.");
                failMessage = "ConnectFailed";
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 50;
                header.CommandId = 20;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                request.WriteString(targetPath);
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                // The timeouts differ by step: DefaultTimeout for sending, LongTimeout for the
                // reply header, and DefaultTimeout again for the payload.
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, DefaultTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(QueryScreenShotData)EventSocket Send2 failed. " + errCode);
                    failMessage = "SendFailed";
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, LongTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(QueryScreenShotData)EventSocket Receive2 failed. " + errCode);
                failMessage = "ReceiveFailed";
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(QueryScreenShotData)Create ProtocalHeader failed. " + e.Message);
                failMessage = "BadProtocalHeader";
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)50, _logger))
            {
                failMessage = "BadProtocalModuleId";
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)20, _logger))
            {
                failMessage = "BadProtocalCommandId";
                es.Dispose();
                return false;
            }
            // Unlike the thumbnail loaders, a reply with zero records is a failure here, because
            // the caller expects file contents.
            if (recvHeader.RecordCount == 0)
            {
                _logger.Debug("(QueryScreenShotData)Load Photo without data.");
                failMessage = "BadProtocalRecordCount";
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(QueryScreenShotData)Load Photo with " + recvHeader.RecordCount + " record(s), but no playload data.");
                failMessage = "BadProtocalPayloadLength";
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                _logger.Error("(QueryScreenShotData)Too large payload data. " + recvHeader.PayloadLength);
                failMessage = "TooLargeProtocalPayloadLength";
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, DefaultTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(QueryScreenShotData)EventSocket Receive2 failed. " + errCode);
                failMessage = "ReceiveFailed";
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // The whole payload is decoded as one length-prefixed buffer, which becomes
                // outputBuffer. Any bytes after that buffer are ignored.
                outputBuffer = response.ReadBuffer();
            }
            failMessage = null;
            return true;
        }

        /// <summary>
        /// Asks the phone for the size of one junk category (module 58, command 1) and stores it on
        /// the matching member of g, in MiB rounded to one decimal. Only the member chosen by
        /// garbageType is written. A garbageType outside the listed cases reads nothing further and
        /// returns true with g unchanged. Every socket call uses InfiniteTimeout, because a size
        /// scan may take a long time.
        /// </summary>
        public bool SecureQueryGarbageInfo(GarbageInfo g, GarbageType garbageType)
        {
            if (Serial == null)
            {
                return false;
            }

            Int32 bytesSent = 0;
            Int32 bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryGarbage)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 58;
                header.CommandId = 1;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                // The category travels as its integer enum value, and the same value picks the
                // target field when the reply is decoded.
                request.WriteInt(Convert.ToInt32(garbageType));
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, InfiniteTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(QueryGarbage 1)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, InfiniteTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(QueryGarbage 2)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(QueryGarbage 3)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)58, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)1, _logger))
            {
                es.Dispose();
                return false;
            }
            // A reply with no records or no payload has no size to report, so it is treated as a
            // failure. Unlike the video methods, these checks do not log.
            if (recvHeader.RecordCount <= 0 || recvHeader.PayloadLength <= 0)
            {
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, InfiniteTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(QueryGarbage 4)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                for (int i = 0; i < recvHeader.RecordCount; i++)
                {
                    // Each record starts with an int that is read and not used, followed by the
                    // size as a long in bytes.
                    response.ReadInt();
                    switch ((GarbageType)garbageType)
                    {
                        case GarbageType.CacheFiles:
                            // The byte count is divided by 1024 twice and rounded to one decimal.
                            // For example, 1,300,000 bytes becomes 1.2397… MiB, stored as 1.2.
                            // With several records, each overwrites the same field, so the last
                            // size wins.
                            g.CacheFiles.FileSize = Math.Round((double)(response.ReadLong() / 1024.0 / 1024.0), 1);
                            break;
                        case GarbageType.GarbageFiles:
                            g.GarbageFiles.FileSize = Math.Round((double)(response.ReadLong() / 1024.0 / 1024.0), 1);
                            break;
                        case GarbageType.MemoryFiles:
                            g.MemoryFiles.FileSize = Math.Round((double)(response.ReadLong() / 1024.0 / 1024.0), 1);
                            break;
                        case GarbageType.UninstallRemainFiles:
                            g.UninstallRemainFiles.FileSize = Math.Round((double)(response.ReadLong() / 1024.0 / 1024.0), 1);
                            break;
                        case GarbageType.InstalledApks:
                            g.InstalledApks.FileSize = Math.Round((double)(response.ReadLong() / 1024.0 / 1024.0), 1);
                            break;
                        default:
                            break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the phone to clean one junk category (module 58, command 18) and returns true when
        /// the phone's int result is non-zero. A result of 0, and every transport or header
        /// failure, returns false, so a false return does not by itself say whether the phone tried
        /// the clean.
        /// </summary>
        public bool SecureCleanGarbage(GarbageType garbageType)
        {
            if (Serial == null)
            {
                return false;
            }

            Int32 bytesSent = 0;
            Int32 bytesRecv = 0;
            int errCode = 0;
            EventSocket es = new EventSocket();
            if (!es.Connect(IP, LocalPort))
            {
                _logger.Error("(CleanGarbage)EventSocket Connect failed.");
                es.Dispose();
                return false;
            }

            string appVersion = Program.Instance.AppVersionFull;

            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = 58;
                header.CommandId = 18;
                header.RecordCount = 1;
                header.WriteToProtocalStream(request);
                request.WriteInt(Convert.ToInt32(garbageType));
                request.RewritePayloadLength();
                byte[] sendBuffer = request.ReadRaw();
                // Sending and receiving the header use InfiniteTimeout, since the reply may arrive
                // only after the phone has finished cleaning.
                errCode = es.Send2(sendBuffer, 0, sendBuffer.Length, InfiniteTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(CleanGarbage 1)EventSocket Send2 failed. " + errCode);
                    es.Dispose();
                    return false;
                }
            }
            byte[] recvBuffer = new byte[15];
            errCode = es.Receive2(recvBuffer, 0, recvBuffer.Length, InfiniteTimeout, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(CleanGarbage 2)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(recvBuffer);
            }
            catch (Exception e)
            {
                _logger.Error("(CleanGarbage 3)Create ProtocalHeader failed. " + e.Message);
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckModule((byte)58, _logger))
            {
                es.Dispose();
                return false;
            }
            if (!recvHeader.CheckCommand((byte)18, _logger))
            {
                es.Dispose();
                return false;
            }
            // A valid clean reply must carry at least one record and a payload holding the result
            // int. Anything else is a failure, again without logging.
            if (recvHeader.RecordCount <= 0 || recvHeader.PayloadLength <= 0)
            {
                es.Dispose();
                return false;
            }
            if (recvHeader.PayloadLength > 4 * 1024 * 1024)
            {
                es.Dispose();
                return false;
            }
            byte[] payloadBuffer = new byte[recvHeader.PayloadLength];
            // Once the header has arrived, the payload receive uses a fixed 5 * 1000 instead of
            // InfiniteTimeout, so a stalled body does not block forever.
            errCode = es.Receive2(payloadBuffer, 0, payloadBuffer.Length, 5 * 1000, ref bytesRecv);
            if (errCode != 0)
            {
                _logger.Error("(CleanGarbage 4)EventSocket Receive2 failed. " + errCode);
                es.Dispose();
                return false;
            }
            es.Dispose();
            using (ProtocalStream response = new ProtocalStream())
            {
                response.WriteRaw(payloadBuffer, 0, payloadBuffer.Length);
                // Only the first int of the payload is read: non-zero means success, 0 means
                // failure, and any later bytes are ignored.
                int result = response.ReadInt();
                if (result != 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
