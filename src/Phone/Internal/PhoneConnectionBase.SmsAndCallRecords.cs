/*
 * Each method here runs one request and reply exchange with the phone over a fresh EventSocket
 * that connects to IP and LocalPort. The exchange adds a photo, loads, creates, deletes or sends
 * SMS messages, or loads and creates call records. Every method follows the same sequence: refuse
 * when Serial is null, connect, write a ProtocalHeader and the record fields into a
 * ProtocalStream, send, read a 15-byte reply header, check that it echoes the same module and
 * command, validate the record count and payload length, receive the payload, dispose the socket,
 * and decode. Because the two sides share a fixed field order, the writers and readers of the same
 * record type must change together. Most failures are logged through _logger and returned as false
 * or null; only the two create methods throw, and only on an empty list.
 */
using System;
using System.Collections.Generic;
using log4net;
using Elvidor.Backup;
using Elvidor.Sockets;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 手机连接抽象类。为派生类实现了一些常用接口。
    /// </summary>
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        #region MmPhoto

        /// <summary>
        /// 通知手机添加一个图片。
        /// </summary>
        /// <param name="photo">要添加的图片。</param>
        /// <returns>添加成功则返回true，否则返回false。</returns>
        public bool MmAddPhotoOnMobile(Photo photo)
        {
            // With no Serial the method reports failure before any socket is opened, so nothing is
            // sent.
            if (Serial == null)
            {
                return false;
            }

            // outBytes and inBytes receive byte counts by ref from Send2 and Receive2. costed
            // holds their result code, where 0 means success and any other value is logged and
            // treated as failure.
            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            // A new socket is made for this single exchange. Each early return below disposes it,
            // and the normal path disposes it once the payload has been received.
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(AddPhotoOnMobile)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            // The request is built in its own stream, which is disposed before the reply is read.
            // The reply gets a separate stream further down.
            using (var stream = new ProtocalStream())
            {
                // The reply is later required to carry the same module 13 and command 2.
                // RecordCount is 1 because exactly one photo record follows the header.
                var header = new ProtocalHeader { ModuleId = 13, CommandId = 2, RecordCount = 1 };
                header.WriteToProtocalStream(stream);
                // The photo fields are written in a fixed order, long, string, long, int, int,
                // byte, that the phone side reads back. Reordering them changes the message the
                // phone sees.
                stream.WriteLong(photo.RecordId);
                stream.WriteString(photo.FullPath);
                stream.WriteLong(photo.FileSize);
                stream.WriteInt(photo.Width);
                stream.WriteInt(photo.Height);
                stream.WriteByte(photo.Format);
                // A literal zero long fills the slot between the format byte and the thumbnail
                // path. Dropping it would shift ThumbnailFile into that slot.
                stream.WriteLong(0);
                stream.WriteString(photo.ThumbnailFile);
                // This is called only after the last field is written, so the payload length it
                // rewrites covers every field above. A field appended after this call would not be
                // counted.
                stream.RewritePayloadLength();

                var data = stream.ReadRaw();
                // The whole request goes out in one Send2 call bounded by LongTimeout.
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(AddPhotoOnMobile)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            // The reply header is read into a fixed 15-byte buffer before the payload size is
            // known. The header tells how many more bytes to read.
            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(AddPhotoOnMobile)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                // The header constructor can throw on bytes it cannot parse. The exception is
                // caught so the method logs it and returns false instead of propagating it.
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(AddPhotoOnMobile)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // CheckModule and CheckCommand receive _logger and do their own logging, which is why
            // these branches only dispose and return.
            if (!header2.CheckModule(13, _logger))
            {
                socket.Dispose();
                return false;
            }

            if (!header2.CheckCommand(2, _logger))
            {
                socket.Dispose();
                return false;
            }

            // A photo reply must carry a payload, because the new record id is read from it. A
            // zero or negative length fails here.
            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(AddPhotoOnMobile)Bad response length " + header2.TotalLength);
                socket.Dispose();
                return false;
            }

            // 4194304 bytes is 4 MiB. A header claiming, say, 5,000,000 bytes is rejected before
            // that buffer is allocated.
            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(AddPhotoOnMobile)Too large payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            // The payload is sized exactly from the header and filled by one Receive2 with the
            // same LongTimeout.
            var payload = new byte[header2.PayloadLength];
            costed = socket.Receive2(payload, 0, payload.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(AddPhotoOnMobile)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }
            // The socket is released before decoding because the whole payload is already in
            // memory.
            socket.Dispose();
            using (var stream = new ProtocalStream())
            {
                // The received bytes are written into a fresh stream so the Read methods can
                // decode them from the start.
                stream.WriteRaw(payload, 0, payload.Length);
                // The first long of the reply overwrites photo.RecordId, so the caller's Photo
                // object is changed in place.
                photo.RecordId = stream.ReadLong();
            }
            // Success needs a positive id. A reply that decodes to 0 or -1 returns false even
            // though every network step succeeded.
            return photo.RecordId > 0;
        }

        #endregion

        #region PimSMS

        /// <summary>
        /// 通知手机加载短信列表。
        /// </summary>
        /// <param name="container">用于存放短信列表的对象。</param>
        /// <returns>加载成功则返回true，否则返回false。</returns>
        public bool PimLoadSMSList(List<SMS> container)
        {
            // Without a Serial no connection is attempted, and the caller's container stays
            // unchanged.
            if (Serial == null)
            {
                return false;
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadSMSList)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var stream = new ProtocalStream())
            {
                // The list request is a bare header: there is no RecordCount, no fields and no
                // RewritePayloadLength call.
                var header = new ProtocalHeader { ModuleId = 5, CommandId = 1 };
                header.WriteToProtocalStream(stream);

                var data = stream.ReadRaw();
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(LoadSMSList)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            // The reply header is the same 15-byte block used by every method here.
            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(LoadSMSList)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(LoadSMSList)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // The reply must echo module 5 and command 1. A reply for another request is rejected
            // and logged by the check itself.
            if (!header2.CheckModule(5, _logger))
            {
                socket.Dispose();
                return false;
            }

            if (!header2.CheckCommand(1, _logger))
            {
                socket.Dispose();
                return false;
            }

            // This test comes before the payload checks so that an empty list counts as success.
            // The socket is closed and the container is left unchanged.
            if (header2.RecordCount == 0)
            {
                _logger.Debug("(LoadSMSList)Load SMS without data.");
                socket.Dispose();
                return true;
            }

            // A nonzero record count with no payload is inconsistent and fails. For example,
            // RecordCount 4 with PayloadLength 0 returns false.
            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(LoadSMSList)Load SMS with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            // 8388608 bytes is 8 MiB, twice the limit the other methods apply.
            if (header2.PayloadLength > 8388608)
            {
                _logger.Error("(LoadSMSList)Too large payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            byte[] payload = new byte[header2.PayloadLength];
            // This receive uses a literal 30000 for its timeout instead of LongTimeout.
            costed = socket.Receive2(payload, 0, payload.Length, 30000, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(LoadSMSList)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }
            socket.Dispose();

            using (var stream = new ProtocalStream())
            {
                stream.WriteRaw(payload, 0, payload.Length);
                // Exactly RecordCount records are decoded in sequence from one stream. Each read
                // advances the position, so a field skipped or added here misaligns every record
                // after it.
                for (var i = 0; i < header2.RecordCount; i++)
                {
                    var sms = new Backup.SMS();
                    sms.MessageId = stream.ReadLong();
                    sms.Timestamp = stream.ReadLong();
                    // Read status, status and the two slots after them mirror the layout written
                    // by PimCreateMultiSMS and PimDeleteSMS.
                    sms.ReadStatus = stream.ReadBool();
                    sms.Status = (SmsStatus)stream.ReadByte();
                    // A byte and a bool are read and discarded to keep the position aligned. The
                    // create and delete methods write 1 and false into these slots, and PimSendSMS
                    // writes simType into the byte.
                    stream.ReadByte();
                    stream.ReadBool();
                    sms.PhoneNumber = stream.ReadString();
                    sms.Content = stream.ReadString();
                    // Records are appended, so anything already in the container stays ahead of
                    // the loaded messages.
                    container.Add(sms);
                }
            }

            return true;
        }

        /// <summary>
        /// 要求手机创建多个短信。
        /// </summary>
        /// <param name="itemsToCreate">要创建的多个短信。</param>
        /// <returns>请求成功则返回true，否则返回false。</returns>
        public bool PimCreateMultiSMS(List<SMS> itemsToCreate)
        {
            // The Serial check runs first, so a null Serial returns false even when the list is
            // empty.
            if (Serial == null)
            {
                return false;
            }

            // Unlike PimDeleteSMS, which logs and returns false, an empty or null list here throws
            // ArgumentException.
            if (itemsToCreate == null || itemsToCreate.Count == 0)
            {
                throw new ArgumentException("itemsToCreate must contains at least one SMS");
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(CreateMultiSMS)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var stream = new ProtocalStream())
            {
                // RecordCount is the list size, and the reply is later checked against this same
                // number.
                var header = new ProtocalHeader { ModuleId = 5, CommandId = 2, RecordCount = itemsToCreate.Count };
                header.WriteToProtocalStream(stream);
                // Every item is written in the same field order that PimLoadSMSList reads back.
                foreach (var item in itemsToCreate)
                {
                    stream.WriteLong(item.MessageId);
                    stream.WriteLong(item.Timestamp);
                    // Every created message is sent with the read flag set, whatever
                    // item.ReadStatus holds.
                    stream.WriteBool(true);
                    stream.WriteByte((byte)item.Status);
                    // These two slots hold 1 and false. They are the slots the loader reads and
                    // discards.
                    stream.WriteByte(1);
                    stream.WriteBool(false);
                    stream.WriteString(item.PhoneNumber);
                    stream.WriteString(item.Content);
                }
                // The payload length is fixed up only after the loop, so it covers all records.
                // For example, three messages yield one header followed by three records.
                stream.RewritePayloadLength();

                var data = stream.ReadRaw();
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(CreateMultiSMS)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(CreateMultiSMS)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(CreateMultiSMS)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            if (!header2.CheckModule(5, _logger))
            {
                socket.Dispose();
                return false;
            }

            if (!header2.CheckCommand(2, _logger))
            {
                socket.Dispose();
                return false;
            }

            // The reply must report as many records as were sent. For example, sending 3 and
            // getting back 2 fails without saying which one was missing.
            if (header2.RecordCount != itemsToCreate.Count)
            {
                _logger.Error("(CreateMultiSMS)CreateMultiSMS failed. Response records=" + header2.RecordCount);
                socket.Dispose();
                return false;
            }

            // A reply with the right count but no payload is treated as a failure.
            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(CreateMultiSMS)CreateMultiSMS with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(CreateMultiSMS)Too large payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            byte[] payload = new byte[header2.PayloadLength];
            // The payload is received with DefaultTimeout and never decoded. Success rests on the
            // header checks and on completing this read.
            costed = socket.Receive2(payload, 0, payload.Length, DefaultTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }
            socket.Dispose();
            return true;
        }

        /// <summary>
        /// 通知手机删除短信。
        /// </summary>
        /// <param name="itemsToDelete">要删除的短信列表。</param>
        /// <returns>删除成功则返回true，否则返回false。</returns>
        public bool PimDeleteSMS(List<SMS> itemsToDelete)
        {
            // With no Serial nothing is sent and the method returns false.
            if (Serial == null)
            {
                return false;
            }

            // An empty or null list is logged at Info level and returns false instead of throwing.
            if (itemsToDelete == null || itemsToDelete.Count == 0)
            {
                _logger.Info("(PimDeleteSMS) itemsToDelete is null.");
                return false;
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(PimDeleteSMS)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var stream = new ProtocalStream())
            {
                // Command 3 is the delete request. One record follows the header for each message.
                var header = new ProtocalHeader { ModuleId = 5, CommandId = 3, RecordCount = itemsToDelete.Count };
                header.WriteToProtocalStream(stream);
                foreach (var item in itemsToDelete)
                {
                    stream.WriteLong(item.MessageId);
                    stream.WriteLong(item.Timestamp);
                    // Unlike the create path, the item's own read flag is sent here.
                    stream.WriteBool(item.ReadStatus);
                    stream.WriteByte((byte)item.Status);
                    // The byte and bool slots carry the same 1 and false that the create path
                    // writes.
                    stream.WriteByte(1);
                    stream.WriteBool(false);
                    stream.WriteString(item.PhoneNumber);
                    stream.WriteString(item.Content);
                }
                // The length is rewritten after all records are written, as in the other
                // multi-record requests.
                stream.RewritePayloadLength();

                var data = stream.ReadRaw();
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(PimDeleteSMS)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(PimDeleteSMS)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(PimDeleteSMS)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            if (!header2.CheckModule(5, _logger))
            {
                socket.Dispose();
                return false;
            }

            // Only a reply that echoes command 3 is accepted.
            if (!header2.CheckCommand(3, _logger))
            {
                socket.Dispose();
                return false;
            }

            // The reply count must match the number of messages sent. If it does not, the call
            // fails as a whole.
            if (header2.RecordCount != itemsToDelete.Count)
            {
                _logger.Error("(PimDeleteSMS)PimDeleteSMS failed. Response records=" + header2.RecordCount);
                socket.Dispose();
                return false;
            }

            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(PimDeleteSMS)PimDeleteSMS with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            // The same 4 MiB ceiling applies before the payload buffer is allocated.
            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(PimDeleteSMS)Too larget payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            byte[] payload = new byte[header2.PayloadLength];
            // The payload is received in full and then dropped. It is read but never decoded.
            costed = socket.Receive2(payload, 0, payload.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(PimDeleteSMS)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }
            socket.Dispose();
            return true;
        }

        /// <summary>
        /// 要求手机发送短信。
        /// </summary>
        /// <param name="itemToSend">要发送的短信。</param>
        /// <param name="simType">发送时使用的SIM卡。0表示SIM-1，1表示SIM-2。</param>
        /// <returns>如果请求成功则返回创送的短信(如果有EventID)，否则返回null。</returns>
        public SMS PimSendSMS(SMS itemToSend, byte simType)
        {
            // Failures in this method are reported as null, since it returns an SMS rather than a
            // flag.
            if (Serial == null)
            {
                return null;
            }

            // A null message is logged at Info level and returns null before any socket is
            // created.
            if (itemToSend == null)
            {
                _logger.Info("(PimSendSMS) itemToSend is null.");
                return null;
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(PimSendSMS)EventSocket Connect failed.");
                socket.Dispose();
                return null;
            }

            using (var stream = new ProtocalStream())
            {
                // Command 7 carries exactly one record.
                var header = new ProtocalHeader { ModuleId = 5, CommandId = 7, RecordCount = 1 };
                header.WriteToProtocalStream(stream);
                stream.WriteLong(itemToSend.MessageId);
                stream.WriteLong(itemToSend.Timestamp);
                stream.WriteBool(itemToSend.ReadStatus);
                stream.WriteByte((byte)itemToSend.Status);
                // The byte slot that create and delete fill with 1 carries simType here. The
                // documented values are 0 for SIM-1 and 1 for SIM-2.
                stream.WriteByte(simType);
                stream.WriteBool(false);
                stream.WriteString(itemToSend.PhoneNumber);
                stream.WriteString(itemToSend.Content);
                stream.RewritePayloadLength();

                var data = stream.ReadRaw();
                // Send and the later receives share LongTimeout.
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(PimSendSMS)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return null;
                }
            }

            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(PimSendSMS)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return null;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(PimSendSMS)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return null;
            }

            if (!header2.CheckModule(5, _logger))
            {
                socket.Dispose();
                return null;
            }

            if (!header2.CheckCommand(7, _logger))
            {
                socket.Dispose();
                return null;
            }

            // The reply must hold exactly one record, the message as the phone reports it.
            if (header2.RecordCount != 1)
            {
                _logger.Error("(PimSendSMS)PimSendSMS failed. Response records=" + header2.RecordCount);
                socket.Dispose();
                return null;
            }

            // A send reply must carry a payload, because the returned SMS is decoded from it.
            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(PimSendSMS)PimSendSMS with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return null;
            }

            // The same 4 MiB limit applies as in the other single-record replies.
            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(PimSendSMS)Too larget payload data. " + header2.PayloadLength);
                socket.Dispose();
                return null;
            }

            byte[] payload = new byte[header2.PayloadLength];
            costed = socket.Receive2(payload, 0, payload.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(PimSendSMS)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return null;
            }
            socket.Dispose();

            // The result is a new SMS decoded from the reply. itemToSend itself is not modified.
            var sms = new Backup.SMS();
            using (var stream = new ProtocalStream())
            {
                stream.WriteRaw(payload, 0, payload.Length);
                // The fields are read in the same order as the request and as PimLoadSMSList.
                sms.MessageId = stream.ReadLong();
                sms.Timestamp = stream.ReadLong();
                sms.ReadStatus = stream.ReadBool();
                sms.Status = (SmsStatus)stream.ReadByte();
                // The SIM byte and the bool that follows are skipped, so the returned SMS does not
                // record which SIM the reply names.
                stream.ReadByte();
                stream.ReadBool();
                sms.PhoneNumber = stream.ReadString();
                sms.Content = stream.ReadString();
            }

            return sms;
        }

        #endregion

        #region PimCallRecord

        /// <summary>
        /// 请求加载通话记录。
        /// </summary>
        /// <param name="container">用于存放通话记录列表的对象。</param>
        /// <returns>加载成功则返回true，否则返回false。</returns>
        public bool PimLoadCallRecordList(List<CallRecord> container)
        {
            // With no Serial nothing is sent and the container is left unchanged.
            if (Serial == null)
            {
                return false;
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadCallRecordList)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var stream = new ProtocalStream())
            {
                // Module 7 with command 34 is a bare header request with no payload.
                var header = new ProtocalHeader { ModuleId = 7, CommandId = 34 };
                header.WriteToProtocalStream(stream);

                var data = stream.ReadRaw();
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(LoadCallRecordList)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(LoadCallRecordList)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(LoadCallRecordList)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            if (!header2.CheckModule(7, _logger))
            {
                socket.Dispose();
                return false;
            }

            // The reply must echo command 34, not the command 2 used by the create path.
            if (!header2.CheckCommand(34, _logger))
            {
                socket.Dispose();
                return false;
            }

            // Zero records counts as success with the container left unchanged. This test comes
            // before the payload checks, as in the SMS loader.
            if (header2.RecordCount == 0)
            {
                _logger.Debug("(LoadCallRecordList)Load CallRecord without data.");
                socket.Dispose();
                return true;
            }

            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(LoadCallRecordList)Load CallRecord with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            // Call records are limited to 4 MiB, half the SMS list limit.
            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(LoadCallRecordList)Too large payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            var payload = new byte[header2.PayloadLength];
            costed = socket.Receive2(payload, 0, payload.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(LoadCallRecordList)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }
            socket.Dispose();

            using (var stream = new ProtocalStream())
            {
                stream.WriteRaw(payload, 0, payload.Length);
                // Each call record is read as: long id, number, long timestamp, int duration, type
                // byte, ContractName, NumberType byte, label, and NumberFrom. This is the order
                // PimCreateMultiCallRecord writes.
                for (var i = 0; i < header2.RecordCount; i++)
                {
                    var item = new CallRecord();
                    item.RecordId = stream.ReadLong();
                    item.PhoneNumber = stream.ReadString();
                    item.Timestamp = stream.ReadLong();
                    item.Duration = stream.ReadInt();
                    // Casting a byte to an enum does no range check. A value with no matching
                    // CallType or CallLabel member keeps its raw number.
                    item.Type = (CallType)stream.ReadByte();
                    item.ContractName = stream.ReadString();
                    item.NumberType = (CallLabel)stream.ReadByte();
                    item.NumberLabel = stream.ReadString();
                    item.NumberFrom = stream.ReadString();
                    // Records are appended after any entries the caller already placed in the
                    // container.
                    container.Add(item);
                }
            }

            return true;
        }

        /// <summary>
        /// 请求手机创建多个通话记录。
        /// </summary>
        /// <param name="itemsToCreate">要创建的多个通话记录。</param>
        /// <returns>请求成功则返回true，否则返回false。</returns>
        public bool PimCreateMultiCallRecord(List<CallRecord> itemsToCreate)
        {
            // The Serial check comes before the list check, so a null Serial returns false rather
            // than throwing.
            if (Serial == null)
            {
                return false;
            }

            // An empty or null list throws, matching PimCreateMultiSMS.
            if (itemsToCreate == null || itemsToCreate.Count == 0)
            {
                throw new ArgumentException("itemsToCreate must contains at least one CallRecord");
            }

            int outBytes = 0;
            int inBytes = 0;
            int costed = 0;
            var socket = new EventSocket();
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(CreateMultiCallRecord)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var stream = new ProtocalStream())
            {
                // Command 2 under module 7 creates call records, with one record per list item.
                var header = new ProtocalHeader { ModuleId = 7, CommandId = 2, RecordCount = itemsToCreate.Count };
                header.WriteToProtocalStream(stream);
                foreach (var item in itemsToCreate)
                {
                    // The write order must stay in step with the reader in PimLoadCallRecordList,
                    // field for field.
                    stream.WriteLong(item.RecordId);
                    stream.WriteString(item.PhoneNumber);
                    stream.WriteLong(item.Timestamp);
                    stream.WriteInt(item.Duration);
                    stream.WriteByte((byte)item.Type);
                    stream.WriteString(item.ContractName);
                    stream.WriteByte((byte)item.NumberType);
                    stream.WriteString(item.NumberLabel);
                    stream.WriteString(item.NumberFrom);
                }
                // The payload length is rewritten only after the loop, so it covers every record.
                stream.RewritePayloadLength();

                var data = stream.ReadRaw();
                costed = socket.Send2(data, 0, data.Length, LongTimeout, ref outBytes);
                if (costed != 0)
                {
                    _logger.Error("(CreateMultiCallRecord)EventSocket Send2 failed. " + costed);
                    socket.Dispose();
                    return false;
                }
            }

            var recvData = new byte[15];
            costed = socket.Receive2(recvData, 0, recvData.Length, LongTimeout, ref inBytes);
            if (costed != 0)
            {
                _logger.Error("(CreateMultiCallRecord)EventSocket Receive2 failed. " + costed);
                socket.Dispose();
                return false;
            }

            ProtocalHeader header2 = null;
            try
            {
                header2 = new ProtocalHeader(recvData);
            }
            catch (Exception ex)
            {
                _logger.Error("(CreateMultiCallRecord)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            if (!header2.CheckModule(7, _logger))
            {
                socket.Dispose();
                return false;
            }

            if (!header2.CheckCommand(2, _logger))
            {
                socket.Dispose();
                return false;
            }

            // The reply count must equal the number of records sent, or the whole request fails.
            if (header2.RecordCount != itemsToCreate.Count)
            {
                _logger.Error("(CreateMultiCallRecord)CreateMultiCallRecord failed. Response records=" + header2.RecordCount);
                socket.Dispose();
                return false;
            }

            if (header2.PayloadLength <= 0)
            {
                _logger.Error("(CreateMultiCallRecord)CreateMultiCallRecord with " + header2.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            // The announced payload must fall between 1 byte and 4 MiB for the call to succeed.
            if (header2.PayloadLength > 4194304)
            {
                _logger.Error("(CreateMultiCallRecord)Too large payload data. " + header2.PayloadLength);
                socket.Dispose();
                return false;
            }

            // The payload the header announces is not received. The socket is disposed at once,
            // and success rests on the header checks alone.
            socket.Dispose();
            return true;
        }

        #endregion
    }
}
