/*
 * Pushes three kinds of cleaning configuration to a connected phone, and maps six query calls onto
 * SecureQueryGarbageInfo with a fixed GarbageTypeEnum each. Each import method opens its own
 * EventSocket to IP and LocalPort and runs the same exchange. It first sends a frame with a true
 * flag and reads back the device's stored update time as a 15-byte header plus a payload. Only if
 * the caller's curUpdateTime is strictly later, or the device reports an empty time, does it send
 * a second frame with a false flag and the data, then check the time echoed in the reply. Each
 * return after the socket is created disposes it first, and every send and receive uses
 * LongTimeout. Some failure paths only log and return false with errorMessage left empty.
 */
using Google.ProtocolBuffers;
using log4net;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using Elvidor.GarbageClean.Internal;
using Elvidor.Sockets;
using Elvidor.Util;
namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 机器连接抽象父类
    /// </summary>
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        #region IPhoneConnection 成员

        /// <summary>
        /// Uploads the raw content bytes as the garbage-scan configuration. Returns true in two
        /// different cases: the device confirmed the upload, or the device already holds a time
        /// equal to or later than curUpdateTime, in which case nothing is uploaded. Returns false
        /// on any socket, header, length or date-parse failure. Callers cannot tell from the result
        /// alone whether an upload actually happened.
        /// </summary>
        public bool SecureImportGarbageScanConfigFile(byte[] content, string curUpdateTime, out string errorMessage)
        {
            // The out parameter must be assigned before any return. It stays empty on several
            // later failure paths, so a false result may carry no text.
            errorMessage = "";
            // Checked before any socket is created, so this early return needs no Dispose. Serial
            // itself is not otherwise used in this method.
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            // These running totals are passed by ref to every Send2 and Receive2 in this exchange,
            // so they accumulate across all steps. The method never reads them itself.
            int sendTotal = 0;
            int recvTotal = 0;
            int errNo = 0;

            // The socket is local to this call and is not shared with the other import methods.
            // That is why every exit path below must dispose it explicitly.
            EventSocket eventSocket = new EventSocket();

            // A failed connect still disposes the socket, because the object was already
            // constructed.
            if (!eventSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(ImportGarbageScanConfigFile)EventSocket Connect failed.");
                errorMessage = "(ImportGarbageScanConfigFile)EventSocket Connect failed.";
                eventSocket.Dispose(); 
                return false;
            }

            //step1 Send request query if creditable
            byte[] data;
            // The query frame holds the header plus one bool. The true flag is the only thing that
            // separates it from the step 4 upload frame, which writes false with the same module
            // and command ids.
            using (ProtocalStream ps = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                header.CommandId = (byte)CleanCommandEnum.CmdUpdateGarbage;
                header.RecordCount = 1;

                header.WriteToProtocalStream(ps);
                ps.WriteBool(true);

                // In every frame in this file, the length is rewritten after the last payload
                // write and before ReadRaw. Any write added after this call would not be counted
                // in the header's payload length.
                ps.RewritePayloadLength();

                data = ps.ReadRaw();
                // Send2 reports success as 0. Any other value is treated as fatal and appended to
                // both the log line and errorMessage.
                errNo = eventSocket.Send2(data, 0, data.Length, LongTimeout, ref sendTotal);
                if (errNo != 0)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)EventSocket frist Send2 failed. " + errNo);
                    errorMessage = "(ImportGarbageScanConfigFile)EventSocket frist Send2 failed. " + errNo;
                    eventSocket.Dispose(); 
                    return false;
                }
            }


            //step2
            byte[] buffer = new byte[15];
            // Every reply is read in two parts: a fixed 15-byte header, then exactly PayloadLength
            // more bytes. Reading more or fewer here would misalign the header parse that follows.
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(ImportGarbageScanConfigFile)EventSocket frist Receive2 failed. " + errNo);
                errorMessage = "(ImportGarbageScanConfigFile)EventSocket frist Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }

            // The header constructor can throw on bytes it cannot parse. The catch turns that into
            // a false return with the exception text in errorMessage, instead of letting it escape
            // and skip the Dispose.
            ProtocalHeader header1 = null;
            try
            {
                header1 = new ProtocalHeader(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error("(ImportGarbageScanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(ImportGarbageScanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                eventSocket.Dispose();
                return false;
            }



            // Rejects a reply for a different module or command. _logger is passed into the check,
            // and errorMessage stays empty on this path.
            if (!header1.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }
            if (!header1.CheckCommand((byte)CleanCommandEnum.CmdUpdateGarbage, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }

            // A zero or negative length is refused because step 3 expects at least a string
            // payload. The message reports TotalLength, not the PayloadLength that was tested.
            if (header1.PayloadLength <= 0)
            {
                _logger.Error("(ImportGarbageScanConfigFile)First received Bad response length " + header1.TotalLength);
                errorMessage = "(ImportGarbageScanConfigFile)First received Bad response length " + header1.TotalLength;
                eventSocket.Dispose();
                return false;
            }

            // 4194304 is 4 × 1024 × 1024, a 4 MiB ceiling checked before the buffer below is
            // allocated. For example, a header claiming 5,000,000 bytes fails here and no
            // allocation takes place.
            if (header1.PayloadLength > 4194304)
            {
                _logger.Error("(ImportGarbageScanConfigFile)Too larget payload data. " + header1.PayloadLength);
                errorMessage = "(ImportGarbageScanConfigFile)Too larget payload data. " + header1.PayloadLength;
                eventSocket.Dispose();
                return false;
            }

            //step3
            buffer = new byte[header1.PayloadLength];
            // The buffer is sized to exactly PayloadLength, so this read consumes the payload and
            // nothing beyond it.
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(ImportGarbageScanConfigFile)EventSocket First Receive2 failed. " + errNo);
                errorMessage = "(ImportGarbageScanConfigFile)EventSocket First Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }

            bool isCreditable = false;
            // The received bytes are loaded into a fresh stream so they can be decoded as a
            // string, which is the device's last stored update time.
            using (ProtocalStream ps = new ProtocalStream())
            {
                ps.WriteRaw(buffer, 0, buffer.Length);
                string lastUpdateTime = ps.ReadString();
                
                // An empty time means the device holds no earlier configuration, so the else
                // branch allows the upload without parsing anything.
                if (lastUpdateTime != "")
                {
                    try
                    {
                        // Both strings go through DateTime.Parse with the current culture. A
                        // format that parses on one machine can fail on another, and a bad
                        // curUpdateTime fails here as well.
                        DateTime dLastUpdateTime = System.DateTime.Parse(lastUpdateTime);
                        DateTime dCurUpdateTime = System.DateTime.Parse(curUpdateTime);
                        // Compare returns a positive value only when curUpdateTime is strictly
                        // later. For example, equal times give 0 and a device time one hour later
                        // gives a negative value. In both cases isCreditable stays false, steps
                        // 4–6 are skipped and the method returns true.
                        if (System.DateTime.Compare(dCurUpdateTime, dLastUpdateTime) > 0)
                        {
                            isCreditable = true;
                        }
                    }
                    catch (Exception ex)
                    { 
                        // A parse failure of either string is logged only. errorMessage stays
                        // empty while false is returned.
                        _logger.Error("DateTime Parse failed. " + ex.Message);
                        eventSocket.Dispose();
                        return false;
                    }
                }                                   
                else
                {
                    isCreditable = true;
                }
            }

            // step4
            if (isCreditable)
            {
                // The upload frame uses the same module and command as step 1. RecordCount stays 1
                // whatever the size of content, since the whole file travels as one buffer.
                byte[] data1;
                using (ProtocalStream ps = new ProtocalStream())
                {
                    ProtocalHeader header = new ProtocalHeader();
                    header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                    header.CommandId = (byte)CleanCommandEnum.CmdUpdateGarbage;
                    header.RecordCount = 1;

                    header.WriteToProtocalStream(ps);
                    // The frame carries only the false flag and the content. Unlike the memory and
                    // autorun uploads, curUpdateTime is not written into it, so the time checked
                    // in step 6 is whatever the device returns.
                    ps.WriteBool(false);
                    ps.WriteBuffer(content);
                    ps.RewritePayloadLength();

                    data1 = ps.ReadRaw();
                    errNo = eventSocket.Send2(data1, 0, data1.Length, LongTimeout, ref sendTotal);
                    if (errNo != 0)
                    {
                        _logger.Error("(ImportGarbageScanConfigFile) 2 EventSocket first Send2 failed. " + errNo);
                        errorMessage = "(ImportGarbageScanConfigFile) 2  EventSocket first Send2 failed. " + errNo;
                        eventSocket.Dispose();
                        return false;
                    }
                }

                // step5
                buffer = new byte[15];
                // The confirmation reply is read with the same two-part layout as step 2: a
                // 15-byte header and then its payload.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)EventSocket first Receive2 failed. " + errNo);
                    errorMessage = "(ImportGarbageScanConfigFile)EventSocket first Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                ProtocalHeader header5 = null;
                try
                {
                    // A parse failure of the second header is handled the same way as the first,
                    // with the exception text placed in errorMessage.
                    header5 = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                    errorMessage = "(ImportGarbageScanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                    eventSocket.Dispose();
                    return false;
                }

                // These checks repeat the step 2 rules for the confirmation header. A mismatch
                // returns false with errorMessage still empty.
                if (!header5.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }
                if (!header5.CheckCommand((byte)CleanCommandEnum.CmdUpdateGarbage, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }

                if (header5.PayloadLength <= 0)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)First received Bad response length " + header5.TotalLength);
                    errorMessage = "(ImportGarbageScanConfigFile)First received Bad response length " + header5.TotalLength;
                    eventSocket.Dispose();
                    return false;
                }

                // The confirmation payload is held to the same 4 MiB ceiling as the first reply.
                if (header5.PayloadLength > 4194304)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)Too large payload data. " + header5.PayloadLength);
                    errorMessage = "(ImportGarbageScanConfigFile)Too large payload data. " + header5.PayloadLength;
                    eventSocket.Dispose();
                    return false;
                }

                //step6
                buffer = new byte[header5.PayloadLength];
                // Reads exactly the confirmation payload announced by header5.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(ImportGarbageScanConfigFile)EventSocket First Receive2 failed. " + errNo);
                    errorMessage = "(ImportGarbageScanConfigFile)EventSocket First Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                using (ProtocalStream ps = new ProtocalStream())
                {
                    ps.WriteRaw(buffer, 0, buffer.Length);
                    // The reply is decoded as a time string. A null or empty value is rejected
                    // before parsing so that Parse is never given it.
                    string retupdateTime = ps.ReadString();
                    if (string.IsNullOrEmpty(retupdateTime))
                    {
                        _logger.Error("retupdateTime is null or empty. ");
                        eventSocket.Dispose();
                        return false;
                    }

                    try
                    {
                        DateTime dLastUpdateTime = System.DateTime.Parse(retupdateTime);
                        DateTime dCurUpdateTime = System.DateTime.Parse(curUpdateTime);
                        // The echoed time must equal curUpdateTime as a DateTime, not as text. Two
                        // strings that parse to the same instant but are formatted differently
                        // pass here, unlike the exact string match in the memory and autorun
                        // methods. Any difference returns false with errorMessage empty.
                        if (System.DateTime.Compare(dCurUpdateTime, dLastUpdateTime) != 0)
                        {
                            eventSocket.Dispose();
                            _logger.Error("(ImportGarbageScanConfigFile) Bad response status. ");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("DateTime second parse failed. " + ex.Message);
                        eventSocket.Dispose();
                        return false;
                    }
                }

            }

            // Reached both after a confirmed upload and when step 3 decided no upload was needed.
            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Uploads the memory-clean app list using the same six-step exchange under
        /// CmdUpdateMemory. appCleanInfoList is first touched in step 4, so a null list only fails,
        /// by throwing, when an upload is actually attempted. The result means the same as in the
        /// garbage-scan upload, including true with nothing sent when the device time is not older.
        /// </summary>
        public bool SecureImportMemoryCleanConfigFile(List<AppCleanInfo> appCleanInfoList, string curUpdateTime, out string errorMessage)
        {
            errorMessage = "";
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            // Unlike the garbage-scan method, the socket is created and connected before the
            // counters are declared. The order has no effect on the exchange.
            EventSocket eventSocket = new EventSocket();

            if (!eventSocket.Connect( IP, LocalPort))
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket Connect failed.");
                errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket Connect failed.";
                eventSocket.Dispose();
                return false;
            }

            int sendTotal = 0;
            int recvTotal = 0;
            int errNo = 0;

            // step1
            byte[] data;
            // Same query frame as the garbage-scan method except for the command id, which must
            // match CmdUpdateMemory again in the reply checks below.
            using (ProtocalStream ps = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                header.CommandId = (byte)CleanCommandEnum.CmdUpdateMemory;
                header.RecordCount = 1;

                header.WriteToProtocalStream(ps);
                ps.WriteBool(true);

                ps.RewritePayloadLength();

                data = ps.ReadRaw();
                errNo = eventSocket.Send2(data, 0, data.Length, LongTimeout, ref sendTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket frist Send2 failed. " + errNo);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket frist Send2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }
            }

            // step2
            byte[] buffer = new byte[15];
            // Same 15-byte header read as in the other imports.
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket frist Receive2 failed. " + errNo);
                errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket frist Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }

            ProtocalHeader header1 = null;
            try
            {
                header1 = new ProtocalHeader(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(SecureImportMemoryCleanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                eventSocket.Dispose();
                return false;
            }

            

            // A module or command mismatch returns false with errorMessage empty.
            if (!header1.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }
            if (!header1.CheckCommand((byte)CleanCommandEnum.CmdUpdateMemory, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }

            if (header1.PayloadLength <= 0)
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)First received Bad response length " + header1.TotalLength);
                errorMessage = "(SecureImportMemoryCleanConfigFile)First received Bad response length " + header1.TotalLength;
                eventSocket.Dispose();
                return false;
            }

            // The same 4 MiB ceiling guards the allocation in step 3.
            if (header1.PayloadLength > 4194304)
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)Too large payload data. " + header1.PayloadLength);
                errorMessage = "(SecureImportMemoryCleanConfigFile)Too large payload data. " + header1.PayloadLength;
                eventSocket.Dispose();
                return false;
            }

            // step3
            buffer = new byte[header1.PayloadLength];
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket First Receive2 failed. " + errNo);
                errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket First Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }
            bool isCreditable = false;
            using (ProtocalStream ps = new ProtocalStream())
            {
                // Decodes the device's stored time for the memory configuration. The rules are the
                // same as in the garbage-scan method: empty allows the upload, and only a strictly
                // later curUpdateTime allows it otherwise.
                ps.WriteRaw(buffer, 0, buffer.Length);
                string lastUpdateTime = ps.ReadString(); 
                if (lastUpdateTime != "")
                {
                    try
                    {
                        DateTime dLastUpdateTime = System.DateTime.Parse(lastUpdateTime);
                        DateTime dCurUpdateTime = System.DateTime.Parse(curUpdateTime);
                        // For example, a curUpdateTime one second later than the device time gives
                        // Compare > 0 and the list is uploaded. An identical time skips the upload
                        // and still returns true.
                        if (System.DateTime.Compare(dCurUpdateTime, dLastUpdateTime) > 0)
                        {
                            isCreditable = true;
                        }
                    }
                    catch (Exception ex)
                    { 
                        // A parse failure logs only. errorMessage stays empty.
                        _logger.Error("DateTime Parse failed. " + ex.Message); 
                        eventSocket.Dispose();
                        return false;
                    }
                }
                else
                {
                    isCreditable = true;
                }
            }

            // step4
            if (isCreditable)
            {
                byte[] data1;
                using (ProtocalStream ps = new ProtocalStream())
                {
                    ProtocalHeader header = new ProtocalHeader();
                    header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                    header.CommandId = (byte)CleanCommandEnum.CmdUpdateMemory;
                    // RecordCount tells the device how many entries follow the time string. An
                    // empty list sends a count of 0 with only the flag and the time.
                    header.RecordCount = (int)appCleanInfoList.Count;

                    header.WriteToProtocalStream(ps);
                    ps.WriteBool(false);
                    // The time is written ahead of the entries. Step 6 expects the device to send
                    // this same string back.
                    ps.WriteString(curUpdateTime);

                    // Each entry goes out in list order as its name string followed by Type cast
                    // to one byte. The device reads RecordCount pairs in this layout, so the count
                    // and the loop must stay in step.
                    appCleanInfoList.ForEach(app => { ps.WriteString(app.PackgaeName); ps.WriteByte((byte)app.Type); }); 
                    

                    ps.RewritePayloadLength();
                    data1 = ps.ReadRaw();
                    errNo = eventSocket.Send2(data1, 0, data1.Length, LongTimeout, ref sendTotal);
                    if (errNo != 0)
                    {
                        _logger.Error("(SecureImportMemoryCleanConfigFile) 2 EventSocket frist Send2 failed. " + errNo);
                        errorMessage = "(SecureImportMemoryCleanConfigFile) 2  EventSocket frist Send2 failed. " + errNo;
                        eventSocket.Dispose();
                        return false;
                    }
                }

                // step5
                buffer = new byte[15];
                // The confirmation reply uses the same two-part layout and the same checks as step
                // 2.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket frist Receive2 failed. " + errNo);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket frist Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                ProtocalHeader header5 = null;
                try
                {
                    header5 = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                    eventSocket.Dispose();
                    return false;
                }

                // A command mismatch here means the reply belongs to another request, so the
                // upload is not treated as confirmed.
                if (!header5.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }
                if (!header5.CheckCommand((byte)CleanCommandEnum.CmdUpdateMemory, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }

                if (header5.PayloadLength <= 0)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)First received Bad response length " + header5.TotalLength);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)First received Bad response length " + header5.TotalLength;
                    eventSocket.Dispose();
                    return false;
                }

                // The same 4 MiB ceiling applies to the confirmation payload.
                if (header5.PayloadLength > 4194304)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)Too large payload data. " + header5.PayloadLength);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)Too large payload data. " + header5.PayloadLength;
                    eventSocket.Dispose();
                    return false;
                }

                //step6
                buffer = new byte[header5.PayloadLength];
                // Reads exactly the announced confirmation payload.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportMemoryCleanConfigFile)EventSocket First Receive2 failed. " + errNo);
                    errorMessage = "(SecureImportMemoryCleanConfigFile)EventSocket First Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                using (ProtocalStream ps = new ProtocalStream())
                {
                    ps.WriteRaw(buffer, 0, buffer.Length);
                    string retupdateTime = ps.ReadString();
                    // The confirmation is an exact, case-sensitive string match with no date
                    // parsing. A reply that parses to the same instant but is formatted
                    // differently is rejected, and errorMessage stays empty.
                    if (retupdateTime != curUpdateTime)
                    {
                        eventSocket.Dispose();
                        _logger.Error("(SecureImportMemoryCleanConfigFile) Bad response status. Update config file failed. ");
                        return false;
                    }
                }

            }

            // Returns true both after a confirmed upload and when the device time made the upload
            // unnecessary.
            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Uploads the autorun-app clean list. The exchange, the wire layout and the result rules
        /// are identical to the memory-clean upload, except that every frame and reply check uses
        /// CmdUpdateAutorunApp.
        /// </summary>
        public bool SecureImportAutorunAppCleanConfigFile(List<AppCleanInfo> appCleanInfoList, string curUpdateTime, out string errorMessage)
        {
            errorMessage = "";
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            EventSocket eventSocket = new EventSocket();

            if (!eventSocket.Connect( IP, LocalPort))
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket Connect failed.");
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket Connect failed.";
                eventSocket.Dispose();
                return false;
            }

            int sendTotal = 0;
            int recvTotal = 0;
            int errNo = 0;

            // step1
            byte[] data;
            // Query frame with the true flag, as in the other imports, under the autorun command
            // id.
            using (ProtocalStream ps = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader();
                header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                header.CommandId = (byte)CleanCommandEnum.CmdUpdateAutorunApp;
                header.RecordCount = 1;

                header.WriteToProtocalStream(ps);
                ps.WriteBool(true);

                ps.RewritePayloadLength();

                data = ps.ReadRaw();
                errNo = eventSocket.Send2(data, 0, data.Length, LongTimeout, ref sendTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket frist Send2 failed. " + errNo);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket frist Send2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }
            }

            // step2
            byte[] buffer = new byte[15];
            // Same 15-byte header read as in the other imports.
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket frist Receive2 failed. " + errNo);
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket frist Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }

            ProtocalHeader header1 = null;
            try
            {
                header1 = new ProtocalHeader(buffer);
            }
            catch (Exception ex)
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                eventSocket.Dispose();
                return false;
            }

          

            // A reply for another module or command returns false with no errorMessage.
            if (!header1.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }
            if (!header1.CheckCommand((byte)CleanCommandEnum.CmdUpdateAutorunApp, _logger)) { 
                eventSocket.Dispose();
                return false; 
            }

            if (header1.PayloadLength <= 0)
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)First received Bad response length " + header1.TotalLength);
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)First received Bad response length " + header1.TotalLength;
                eventSocket.Dispose();
                return false;
            }

            // The same 4 MiB ceiling guards the step 3 allocation.
            if (header1.PayloadLength > 4194304)
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)Too large payload data. " + header1.PayloadLength);
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)Too large payload data. " + header1.PayloadLength;
                eventSocket.Dispose();
                return false;
            }

            // step3
            buffer = new byte[header1.PayloadLength];
            errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
            if (errNo != 0)
            {
                _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket First Receive2 failed. " + errNo);
                errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket First Receive2 failed. " + errNo;
                eventSocket.Dispose();
                return false;
            }
            bool isCreditable = false;
            using (ProtocalStream ps = new ProtocalStream())
            {
                // Decodes the device's stored autorun-config time. Empty allows the upload, and
                // otherwise only a strictly later curUpdateTime does.
                ps.WriteRaw(buffer, 0, buffer.Length);
                string lastUpdateTime = ps.ReadString();
                if (lastUpdateTime != "")
                {
                    try
                    {
                        DateTime dLastUpdateTime = System.DateTime.Parse(lastUpdateTime);
                        DateTime dCurUpdateTime = System.DateTime.Parse(curUpdateTime);
                        // Equal or older times skip steps 4–6 and lead to a true return without
                        // sending the list.
                        if (System.DateTime.Compare(dCurUpdateTime, dLastUpdateTime) > 0)
                        {
                            isCreditable = true;
                        }
                    }
                    catch (Exception ex)
                    { 
                        // A parse failure of either time string logs and returns false with
                        // errorMessage empty.
                        _logger.Error("DateTime Parse failed. " + ex.Message);
                        eventSocket.Dispose();
                        return false;
                    }
                }
                else
                {
                    isCreditable = true;
                }
            }

            // step4
            if (isCreditable)
            {
                byte[] data1;
                using (ProtocalStream ps = new ProtocalStream())
                {
                    ProtocalHeader header = new ProtocalHeader();
                    header.ModuleId = (byte)ModuleEnum.ModCleanTrash;
                    header.CommandId = (byte)CleanCommandEnum.CmdUpdateAutorunApp;
                    // The entry count sent in the header must match the number of name/type pairs
                    // written below.
                    header.RecordCount = (int)appCleanInfoList.Count;

                    header.WriteToProtocalStream(ps);
                    ps.WriteBool(false);
                    // The time precedes the entries, and step 6 compares the device's reply
                    // against this exact string.
                    ps.WriteString(curUpdateTime);

                    // Each app is written as its name followed by Type as a single byte, the same
                    // layout the memory-clean upload uses.
                    appCleanInfoList.ForEach(app => { ps.WriteString(app.PackgaeName); ps.WriteByte((byte)app.Type); }); 

                    ps.RewritePayloadLength();
                    data1 = ps.ReadRaw();
                    errNo = eventSocket.Send2(data1, 0, data1.Length, LongTimeout, ref sendTotal);
                    if (errNo != 0)
                    {
                        _logger.Error("(SecureImportAutorunAppCleanConfigFile) 2 EventSocket frist Send2 failed. " + errNo);
                        errorMessage = "(SecureImportAutorunAppCleanConfigFile) 2  EventSocket frist Send2 failed. " + errNo;
                        eventSocket.Dispose();
                        return false;
                    }
                }

                // step5
                buffer = new byte[15];
                // The confirmation header is read and validated as in step 2.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket frist Receive2 failed. " + errNo);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket frist Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                ProtocalHeader header5 = null;
                try
                {
                    header5 = new ProtocalHeader(buffer);
                }
                catch (Exception ex)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)Create ProtocalHeader failed. " + ex.Message);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)Create ProtocalHeader failed. " + ex.Message;
                    eventSocket.Dispose();
                    return false;
                }

                if (!header5.CheckModule((byte)ModuleEnum.ModCleanTrash, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }
                // The confirmation must carry the autorun command id, or the upload is not
                // accepted.
                if (!header5.CheckCommand((byte)CleanCommandEnum.CmdUpdateAutorunApp, _logger)) { 
                    eventSocket.Dispose();
                    return false; 
                }

                if (header5.PayloadLength <= 0)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)First received Bad response length " + header5.TotalLength);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)First received Bad response length " + header5.TotalLength;
                    eventSocket.Dispose();
                    return false;
                }

                // The same 4 MiB ceiling applies to the confirmation payload.
                if (header5.PayloadLength > 4194304)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)Too large payload data. " + header5.PayloadLength);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)Too large payload data. " + header5.PayloadLength;
                    eventSocket.Dispose();
                    return false;
                }

                //step6
                buffer = new byte[header5.PayloadLength];
                // Reads exactly the announced confirmation payload.
                errNo = eventSocket.Receive2(buffer, 0, buffer.Length, LongTimeout, ref recvTotal);
                if (errNo != 0)
                {
                    _logger.Error("(SecureImportAutorunAppCleanConfigFile)EventSocket First Receive2 failed. " + errNo);
                    errorMessage = "(SecureImportAutorunAppCleanConfigFile)EventSocket First Receive2 failed. " + errNo;
                    eventSocket.Dispose();
                    return false;
                }

                using (ProtocalStream ps = new ProtocalStream())
                {
                    ps.WriteRaw(buffer, 0, buffer.Length);
                    string retupdateTime = ps.ReadString();
                    // Exact string comparison with curUpdateTime. Any textual difference fails the
                    // call without setting errorMessage.
                    if (retupdateTime != curUpdateTime)
                    {
                        eventSocket.Dispose();
                        _logger.Error("(SecureImportAutorunAppCleanConfigFile) Bad response status. Update config file failed. ");
                        return false;
                    }
                }

            }

            // Success covers both a confirmed upload and a skipped one.
            eventSocket.Dispose();
            return true;
        }

        /// <summary>
        /// Each of the six query methods here forwards progress unchanged to SecureQueryGarbageInfo
        /// with one GarbageTypeEnum value and returns its result. The out string from that call
        /// becomes errorMessage on both success and failure, so it may hold text even when true is
        /// returned. This one requests CacheFiles.
        /// </summary>
        public bool SecureQueryAppCacheInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.CacheFiles, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        }
        /// <summary>
        /// Forwards to SecureQueryGarbageInfo with TemporaryFiles, copying its message into
        /// errorMessage whatever the result.
        /// </summary>
        public bool SecureQueryTemporayFileInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.TemporaryFiles, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        
        }
        /// <summary>
        /// Forwards to SecureQueryGarbageInfo with UninstallRemainFiles.
        /// </summary>
        public bool SecureQueryAppUninstallRemainingInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.UninstallRemainFiles, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        
        }
        /// <summary>
        /// Forwards to SecureQueryGarbageInfo with RunningProgramInfo, the only query here that
        /// maps to a memory-usage type.
        /// </summary>
        public bool SecureQueryAppMemoryUsingInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.RunningProgramInfo, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        }
        /// <summary>
        /// Forwards to SecureQueryGarbageInfo with UselessAPKsAndBigFileInfo, one type covering
        /// both kinds of files.
        /// </summary>
        public bool SecureQueryUselessApkAndBigFileInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.UselessAPKsAndBigFileInfo, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        }
        /// <summary>
        /// Forwards to SecureQueryGarbageInfo with VirusInfo. Result and message pass through
        /// unchanged.
        /// </summary>
        public bool SecureQueryVirusInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            string res = "";
            if (this.SecureQueryGarbageInfo(GarbageTypeEnum.VirusInfo, progress, out res))
            {
                errorMessage = res;
                return true;
            }
            errorMessage = res;
            return false;
        }
        #endregion
    }
}
