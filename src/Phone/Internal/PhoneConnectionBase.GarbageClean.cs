/*
 * Runs garbage scan and garbage clean exchanges with a garbage-clean module over a new EventSocket
 * connection to IP and LocalPort. Each public wrapper fixes one GarbageTypeEnum and forwards to
 * SecureQueryGarbageInfo or CleanGarbageInfo, then copies back the error text. Each worker sends
 * one framed request and reads a first reply that must echo the requested type. It then reads a
 * series of 15-byte headers, each followed by a body, decodes one record per body and passes it to
 * the progress callback until a record reports ScanState.Finished. A failure, a type mismatch or a
 * false return from the callback disposes the socket and returns false.
 */
using System;
using log4net;
using Elvidor.Log;
using Elvidor.Sockets;
using Elvidor.GarbageClean.Internal;

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// 自启应用是我们特殊自启管理规则相匹配的自启应用
        /// </summary>
        public bool SecureQueryAutorunAppInfo(QueryGarbageInfoCallback progress, out string errorMessage)
        {
            // Both branches assign the same message. On success that message is the empty string
            // set at the start of SecureQueryGarbageInfo, so callers must test the return value,
            // not the text.
            string retMessage;
            if (SecureQueryGarbageInfo(GarbageTypeEnum.AutorunAppInfo, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// Returns true only after a record in the Finished state has been decoded and, when
        /// progress is given, accepted by it. errorMessage stays empty on success. It also stays
        /// empty when CheckModule or CheckCommand fails and when the user cancels; the first two
        /// report through _logger. esock is not wrapped in a using block, so each return after the
        /// socket is created disposes it by hand. Any new exit path must do the same.
        /// </summary>
        private bool SecureQueryGarbageInfo(GarbageTypeEnum garbageType, QueryGarbageInfoCallback progress, out string errorMessage)
        {
            errorMessage = "";

            // Serial is tested before any socket exists, so this early return has nothing to
            // dispose.
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            // The enum value is sent as an int. Every reply, including the first, must echo this
            // same value as its first int.
            int requestType = (int)garbageType;

            int sentBytes = 0;
            int recvBytes = 0;
            int errorCode = 0;

            // A new connection is opened for each call. Calls share only the instance's IP,
            // LocalPort, LongTimeout and _logger.
            EventSocket esock = new EventSocket();
            if (!esock.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryCacheInfo)EventSocket Connect failed.");
                errorMessage = "(QueryCacheInfo)EventSocket Connect failed.";
                esock.Dispose();
                return false;
            }

            // The header goes in first and the type after it. RewritePayloadLength runs last so
            // that the length field counts the int appended after the header.
            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader()
                {
                    ModuleId = (byte)ZjbModuleType.GarbageCleanModule,
                    CommandId = (byte)GarbageCleanCommandId.QueryGarbageInfoReq,
                    RecordCount = 1
                };
                header.WriteToProtocalStream(request);
                request.WriteInt(requestType);
                request.RewritePayloadLength();

                // ReadRaw returns the whole framed request, header included, which goes out in one
                // Send2 call bounded by LongTimeout. Any nonzero errorCode ends the call.
                byte[] bytes = request.ReadRaw();
                errorCode = esock.Send2(bytes, 0, bytes.Length, LongTimeout, ref sentBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(QueryCacheInfo)EventSocket frist Send2 failed. " + errorCode);
                    errorMessage = "(QueryCacheInfo)EventSocket frist Send2 failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }
            }

            // 读完整包头(15 bytes)
            byte[] headerBytes = new byte[15];
            // Receive2 is asked for exactly the header size. Any nonzero code disposes the socket
            // and returns false with that code in the message.
            errorCode = esock.Receive2(headerBytes, 0, headerBytes.Length, LongTimeout, ref recvBytes);
            if (errorCode != 0)
            {
                _logger.Error("(QueryCacheInfo)EventSocket frist Receive2 failed. " + errorCode);
                errorMessage = "(QueryCacheInfo)EventSocket frist Receive2 failed. " + errorCode;
                esock.Dispose();
                return false;
            }

            ProtocalHeader resph = null;
            // The header constructor can throw on bytes it cannot parse. The exception becomes a
            // false return that carries its message.
            try
            {
                resph = new ProtocalHeader(headerBytes);
            }
            catch (Exception ex)
            {
                _logger.Error("(QueryCacheInfo)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(QueryCacheInfo)Create ProtocalHeader failed. " + ex.Message;
                esock.Dispose();
                return false;
            }

            // The reply is matched against the request's own command id, QueryGarbageInfoReq.
            // CheckModule and CheckCommand receive _logger, and this code sets no errorMessage
            // when they fail.
            if (resph.CheckModule((byte)ZjbModuleType.GarbageCleanModule, _logger) == false)
            {
                esock.Dispose();
                return false;
            }

            if (resph.CheckCommand((byte)GarbageCleanCommandId.QueryGarbageInfoReq, _logger) == false)
            {
                esock.Dispose();
                return false;
            }

            // A zero or negative payload length is rejected before any buffer is allocated. The
            // text reports TotalLength, while the test uses PayloadLength.
            if (resph.PayloadLength <= 0)
            {
                _logger.Error("(QueryCacheInfo)First received Bad response length " + resph.TotalLength);
                errorMessage = "(QueryCacheInfo)First received Bad response length " + resph.TotalLength;
                esock.Dispose();
                return false;
            }

            // 0x00400000 is 4,194,304 bytes. A header that claims 4,194,305 is refused, while
            // exactly 4,194,304 passes and becomes the size of the body buffer. This caps the
            // memory one reply can make the method allocate.
            if (resph.PayloadLength > 0x00400000)
            {
                _logger.Error("(QueryCacheInfo)Too large payload data. " + resph.PayloadLength);
                errorMessage = "(QueryCacheInfo)Too large payload data. " + resph.PayloadLength;
                esock.Dispose();
                return false;
            }
            byte[] bodyBytes = new byte[resph.PayloadLength];
            // The whole body is read before decoding, so the next Receive2 starts at the following
            // record's header.
            errorCode = esock.Receive2(bodyBytes, 0, bodyBytes.Length, LongTimeout, ref recvBytes);
            if (errorCode != 0)
            {
                _logger.Error("(QueryCacheInfo)EventSocket First Receive2 failed. " + errorCode);
                errorMessage = "(QueryCacheInfo)EventSocket First Receive2 failed. " + errorCode;
                esock.Dispose();
                return false;
            }

            // This method does not stop on the first reply's state, unlike CleanGarbageInfo. The
            // loop below therefore reads at least one record after the first reply.
            bool _finishedScan = false;

            // 检查返回值: 需要至少4byte, 表示 requestType
            using (ProtocalStream stream = new ProtocalStream())
            {
                // The body is copied into a ProtocalStream and decoded from it. Its first two ints
                // are the echoed type and a state value.
                stream.WriteRaw(bodyBytes, 0, bodyBytes.Length);
                int respStatus = stream.ReadInt();
                int respState = stream.ReadInt();
                // Example: an AutorunAppInfo query sends that enum's int. A first reply that
                // echoes any other int, such as another type's value, disposes the socket and
                // returns false.
                if (respStatus != requestType)
                {
                    _logger.Error("(QueryCacheInfo)First Receive2 Bad response status ");
                    errorMessage = "(QueryCacheInfo)First Receive2 Bad response status ";
                    esock.Dispose();
                    return false;
                }
            }

            // Each pass reads one framed record: a fixed-size header, the same module, command and
            // length checks as the first reply, and then the body.
            while (!_finishedScan)
            {
                // A new 15-byte buffer is used for each record, the same header size as the first
                // reply.
                byte[] respBytes = new byte[15];
                errorCode = esock.Receive2(respBytes, 0, respBytes.Length, LongTimeout, ref recvBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(QueryCacheInfo)EventSocket second Receive2 header failed. " + errorCode);
                    errorMessage = "(QueryCacheInfo)EventSocket second Receive2 header failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }

                ProtocalHeader resp = null;
                try
                {
                    resp = new ProtocalHeader(respBytes);
                }
                catch (Exception ex)
                {
                    _logger.Error("(QueryCacheInfo) 1 Create ProtocalHeader failed. " + ex.Message);
                    errorMessage = "(QueryCacheInfo) 1 Create ProtocalHeader failed. " + ex.Message;
                    esock.Dispose();
                    return false;
                }

                if (resp.CheckModule((byte)ZjbModuleType.GarbageCleanModule, _logger) == false)
                {
                    esock.Dispose();
                    return false;
                }

                if (resp.CheckCommand((byte)GarbageCleanCommandId.QueryGarbageInfoReq, _logger) == false)
                {
                    esock.Dispose();
                    return false;
                }

                // Each record is held to the same bounds: more than zero bytes and at most
                // 4,194,304.
                if (resp.PayloadLength <= 0)
                {
                    _logger.Error("(QueryCacheInfo) Second reveived Bad response 2. length " + resp.TotalLength);
                    errorMessage = "(QueryCacheInfo) Second reveived Bad response 2 . length " + resp.TotalLength;
                    esock.Dispose();
                    return false;
                }

                if (resp.PayloadLength > 0x00400000)
                {
                    _logger.Error("(QueryCacheInfo)Too large payload data. " + resp.PayloadLength);
                    errorMessage = "(QueryCacheInfo)Too large payload data. " + resp.PayloadLength;
                    esock.Dispose();
                    return false;
                }

                byte[] respBodyBytes = new byte[resp.PayloadLength];
                // Like the first body, this read takes exactly PayloadLength bytes, so the next
                // pass starts at the next header.
                errorCode = esock.Receive2(respBodyBytes, 0, respBodyBytes.Length, LongTimeout, ref recvBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(QueryCacheInfo) EventSocket Second Receive2 body failed. " + errorCode);
                    errorMessage = "(QueryCacheInfo) EventSocket Second Receive2 body failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }

                // These are the defaults for fields a type does not send. apkMD5Check stays -1,
                // the strings stay empty, respIcon stays null and the size stays 0, and the
                // callback receives them unchanged for layouts that omit those fields.
                int respStatus = 0;
                int respState = 0;
                string respPath = "";
                long respSize = 0;
                string respName = "";
                byte[] respIcon = null;
                String respPackage = "";
                int apkMD5Check = -1;
                int virusType = 0;
                string virusName = "";
                string virusDesc = "";
                //reduplicate
                bool reduplicateState = true;

                // The field order differs by type and must match the sender exactly, because each
                // Read moves forward through the body. Reading one field too many or too few
                // shifts every later value.
                using (ProtocalStream ss = new ProtocalStream())
                {
                    ss.WriteRaw(respBodyBytes, 0, respBodyBytes.Length);
                    // The switch handles the three types that share one layout: status, state,
                    // path, size, name, icon buffer and package. The if blocks below handle the
                    // other layouts. A type matched by none of them reads nothing and keeps every
                    // default, including respStatus 0.
                    switch (garbageType)
                    {
                        case GarbageTypeEnum.CacheFiles:
                        case GarbageTypeEnum.UninstallRemainFiles:
                        case GarbageTypeEnum.RunningProgramInfo:
                            respStatus = ss.ReadInt();
                            respState = ss.ReadInt();
                            respPath = ss.ReadString();
                            respSize = ss.ReadLong();
                            respName = ss.ReadString();
                            respIcon = ss.ReadBuffer();
                            respPackage = ss.ReadString();
                            break;
                        default:
                            break;
                    }

                    // Temporary file records carry only status, state, path and size.
                    if (garbageType == GarbageTypeEnum.TemporaryFiles)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                    }
                    // Autorun records add one int after the package, which is passed on as
                    // ApkPackageStatus.
                    if (garbageType == GarbageTypeEnum.AutorunAppInfo)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                        apkMD5Check = ss.ReadInt();
                    }
                    // Virus records add an int type and two strings after the package, the name
                    // first and then the description.
                    if (garbageType == GarbageTypeEnum.VirusInfo)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                        virusType = ss.ReadInt();
                        virusName = ss.ReadString();
                        virusDesc = ss.ReadString();
                    }
                    // Duplicate records put a one-byte flag between the path and the size. A byte
                    // of 1 gives true, and any other value gives false.
                    if (garbageType == GarbageTypeEnum.DuplicateFiles)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        reduplicateState = ss.ReadByte() == 1 ? true : false;
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                    }
                }

                // Each record must echo the requested type, just as the first reply did. The
                // errorCode shown in the message is always 0 here, because reaching this point
                // needs the body receive to have returned 0.
                if (respStatus != requestType)
                {
                    esock.Dispose();

                    _finishedScan = true;
                    _logger.Error("(QueryCacheInfo) 1  EventSocket Receive2 failed. " + errorCode);
                    errorMessage = "(QueryCacheInfo) 1  EventSocket Receive2 failed. " + errorCode;
                    return false;
                }

                // The Finished state ends the loop after this pass. The record is still delivered
                // to the callback below before the loop ends.
                if (respState == (int)ScanState.Finished)
                    _finishedScan = true;

                // 返回
                if (progress != null)
                {
                    // Without a callback, records are still read and checked. The loop then only
                    // drains them until a record reports Finished.
                    ScanReturnInfo retInfo = new ScanReturnInfo();

                    // Enum.ToObject does not check that the integer is a defined member. An
                    // unknown type or state value reaches the callback as an undefined enum value
                    // instead of causing a failure.
                    retInfo.GarbageType = (GarbageTypeEnum)Enum.ToObject(typeof(GarbageTypeEnum), respStatus);
                    retInfo.ScanState = (ScanState)Enum.ToObject(typeof(ScanState), respState);
                    retInfo.Path = respPath;
                    retInfo.FileSize = respSize;
                    retInfo.Name = respName;
                    retInfo.IconBytes = respIcon;
                    retInfo.PackgaeName = respPackage;
                    retInfo.ApkPackageStatus = apkMD5Check;
                    retInfo.VirusType = virusType;
                    retInfo.VirusName = virusName;
                    retInfo.VirusDesc = virusDesc;
                    retInfo.IsSelected = reduplicateState;

                    // The second argument is always true here. A false return from the callback
                    // ends the scan, disposes the socket and returns false, with errorMessage left
                    // empty.
                    if (progress(retInfo, true) == false)
                    {
                        _logger.Error("(QueryGarbageInfo) QueryGarbageInfo: User canceled. ");
                        esock.Dispose();
                        return false;
                    }
                }
            }

            // Reached only after a Finished record has been accepted. The socket is released here
            // because no using block covers it.
            esock.Dispose();
            return true;
        }
        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanAppCacheInfo(QueryGarbageInfoCallback progress, string cleanPath,out string errorMessage)
        {
            // Forwards the CacheFiles cleanup to CleanGarbageInfo. As in the query wrapper, the
            // message is empty whenever true is returned.
            string retMessage;
            if (CleanGarbageInfo(GarbageTypeEnum.CacheFiles, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }
        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanTemporayFileInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage)
        {
            string retMessage;
            // Same forwarding with TemporaryFiles. Its records carry only type, state, path and
            // size.
            if (CleanGarbageInfo(GarbageTypeEnum.TemporaryFiles, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanAppUninstallRemainingInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage)
        {
            string retMessage;
            // Same forwarding with UninstallRemainFiles, which uses the same seven-field record
            // layout as CacheFiles.
            if (CleanGarbageInfo(GarbageTypeEnum.UninstallRemainFiles, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanAppMemoryUsingInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage)
        {
            string retMessage;
            // Same forwarding with RunningProgramInfo, which also uses the seven-field layout.
            if (CleanGarbageInfo(GarbageTypeEnum.RunningProgramInfo, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanUselessApkAndBigFileInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage)
        {
            string retMessage;
            // Same forwarding, with UselessAPKsAndBigFileInfo as the type sent in the request.
            if (CleanGarbageInfo(GarbageTypeEnum.UselessAPKsAndBigFileInfo, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// 处理病毒。
        /// </summary>
        /// <param name="progress">处理结果的回调方法。</param>
        /// <param name="cleanPath">处理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanVirusInfo(QueryGarbageInfoCallback progress, string cleanPath, out string errorMessage)
        {
            string retMessage;
            // Same forwarding with VirusInfo. CleanGarbageInfo reads past the virus fields in each
            // record but does not copy them into ScanReturnInfo.
            if (CleanGarbageInfo(GarbageTypeEnum.VirusInfo, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// 清理垃圾。
        /// </summary>
        /// <param name="progress">清理结果的回调方法。</param>
        /// <param name="cleanPath">清理路径与文件信息之间用分号“;”分开。</param>
        /// <param name="errorMessage">错误信息。</param>
        /// <returns>结果。</returns>
        public bool SecureCleanAutorunAppInfo(QueryGarbageInfoCallback progress, string cleanPath,out string errorMessage)
        {
            string retMessage;
            // Same forwarding with AutorunAppInfo, the type that SecureQueryAutorunAppInfo also
            // scans.
            if (CleanGarbageInfo(GarbageTypeEnum.AutorunAppInfo, cleanPath, progress, out retMessage))
            {
                errorMessage = retMessage;
                return true;
            }
            else
            {
                errorMessage = retMessage;
                return false;
            }
        }

        /// <summary>
        /// Mirrors SecureQueryGarbageInfo with three differences: the CleanGarbageInfoReq command,
        /// a request that also carries cleanPath, and the handling of the first reply. If that
        /// reply is already in the Finished state, it is reported to progress and the call ends
        /// without entering the loop. Success leaves errorMessage empty. Each exit after the socket
        /// is created disposes esock by hand.
        /// </summary>
        private bool CleanGarbageInfo(GarbageTypeEnum garbageType, string cleanPath, QueryGarbageInfoCallback progress, out string errorMessage)
        {
            int sentBytes = 0;
            int recvBytes = 0;
            int errorCode = 0;
            errorMessage = "";
            if (Serial == null)
            {
                errorMessage = "Serial is null";
                return false;
            }

            int requestType = (int)garbageType;
            EventSocket esock = new EventSocket();
            if (!esock.Connect(IP, LocalPort))
            {
                _logger.Error("(CleanGarbageInfo)EventSocket Connect failed.");
                errorMessage = "(CleanGarbageInfo)EventSocket Connect failed.";
                esock.Dispose();
                return false;
            }

            using (ProtocalStream request = new ProtocalStream())
            {
                ProtocalHeader header = new ProtocalHeader()
                {
                    ModuleId = (byte)ZjbModuleType.GarbageCleanModule,
                    CommandId = (byte)GarbageCleanCommandId.CleanGarbageInfoReq,
                    RecordCount = 1
                };
                header.WriteToProtocalStream(request);
                request.WriteInt(requestType);
                // The path string is written after the type and before RewritePayloadLength, so
                // the payload length counts both fields in that order.
                request.WriteString(cleanPath);
                request.RewritePayloadLength();

                byte[] bytes = request.ReadRaw();
                errorCode = esock.Send2(bytes, 0, bytes.Length, LongTimeout, ref sentBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(CleanGarbageInfo)EventSocket first Send2 failed. " + errorCode);
                    errorMessage = "(CleanGarbageInfo)EventSocket first Send2 failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }
            }

            byte[] headerBytes = new byte[15];
            // Same fixed 15-byte header size as the query path. A nonzero code disposes the socket
            // and fails the call.
            errorCode = esock.Receive2(headerBytes, 0, headerBytes.Length, LongTimeout, ref recvBytes);
            if (errorCode != 0)
            {
                _logger.Error("(CleanGarbageInfo)EventSocket first Receive2 header failed. " + errorCode);
                errorMessage = "(CleanGarbageInfo)EventSocket first Receive2 header failed. " + errorCode;
                esock.Dispose();
                return false;
            }

            ProtocalHeader resph = null;
            try
            {
                resph = new ProtocalHeader(headerBytes);
            }
            catch (Exception ex)
            {
                _logger.Error("(CleanGarbageInfo)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(CleanGarbageInfo)Create ProtocalHeader failed. " + ex.Message;
                esock.Dispose();
                return false;
            }

            if (resph.CheckModule((byte)ZjbModuleType.GarbageCleanModule, _logger) == false)
            {
                esock.Dispose();
                return false;
            }

            // The reply is matched against CleanGarbageInfoReq, the request's own command id,
            // rather than a separate response id.
            if (resph.CheckCommand((byte)GarbageCleanCommandId.CleanGarbageInfoReq, _logger) == false)
            {
                esock.Dispose();
                return false;
            }

            if (resph.PayloadLength <= 0)
            {
                _logger.Error("(CleanGarbageInfo)Bad response length " + resph.TotalLength);
                errorMessage = "(CleanGarbageInfo)Bad response length " + resph.TotalLength;
                esock.Dispose();
                return false;
            }

            // Same 4,194,304-byte cap as the query path, checked before the body buffer is
            // allocated.
            if (resph.PayloadLength > 0x00400000)
            {
                _logger.Error("(CleanGarbageInfo)Too large payload data. " + resph.PayloadLength);
                errorMessage = "(CleanGarbageInfo)Too large payload data. " + resph.PayloadLength;
                esock.Dispose();
                return false;
            }
            byte[] bodyBytes = new byte[resph.PayloadLength];
            errorCode = esock.Receive2(bodyBytes, 0, bodyBytes.Length, LongTimeout, ref recvBytes);
            if (errorCode != 0)
            {
                _logger.Error("(CleanGarbageInfo)EventSocket first Receive2 body failed. " + errorCode);
                errorMessage = "(CleanGarbageInfo)EventSocket first Receive2 body failed. " + errorCode;
                esock.Dispose();
                return false;
            }

            // Set either by a Finished state in the first reply or by a later record in the loop.
            bool _finishedClean = false;

            // 检查返回值: 需要至少4byte, 表示 requestType
            using (ProtocalStream stream = new ProtocalStream())
            {
                stream.WriteRaw(bodyBytes, 0, bodyBytes.Length);
                int respStatus = stream.ReadInt();
                int respState = stream.ReadInt();
                if (respStatus != requestType)
                {
                    _logger.Error("(CleanGarbageInfo)First Receive2 Bad response status ");
                    errorMessage = "(CleanGarbageInfo)First Receive2 Bad response status ";
                    esock.Dispose();
                    return false;
                }
                // When the clean finishes at once, the callback receives a ScanReturnInfo with
                // only GarbageType and ScanState set by this code, and the loop is skipped.
                if (respState == (int)ScanState.Finished)
                {
                    _finishedClean = true;

                    if (progress != null)
                    {
                        ScanReturnInfo retInfo = new ScanReturnInfo();
                        retInfo.GarbageType = (GarbageTypeEnum)Enum.ToObject(typeof(GarbageTypeEnum), respStatus);
                        retInfo.ScanState = (ScanState)Enum.ToObject(typeof(ScanState), respState);

                        // A false return at this point still fails the call, even though the reply
                        // already reported Finished.
                        if (progress(retInfo, true) == false)
                        {
                            _logger.Error("(CleanGarbageInfo) CleanGarbageInfo: User canceled. ");
                            esock.Dispose();
                            return false;
                        }
                    }
                }
            }

            // Each pass reads one more record with the same header, module, command and length
            // checks as the first reply.
            while (!_finishedClean)
            {
                byte[] respBytes = new byte[15];
                errorCode = esock.Receive2(respBytes, 0, respBytes.Length, LongTimeout, ref recvBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(CleanGarbageInfo)EventSocket second Receive2 header failed. " + errorCode);
                    errorMessage = "(CleanGarbageInfo)EventSocket second Receive2 header failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }

                ProtocalHeader resp = null;
                try
                {
                    resp = new ProtocalHeader(respBytes);
                }
                catch (Exception ex)
                {
                    _logger.Error("(CleanGarbageInfo) Second Create ProtocalHeader failed. " + ex.Message);
                    errorMessage = "(CleanGarbageInfo) Second Create ProtocalHeader failed. " + ex.Message;
                    esock.Dispose();
                    return false;
                }

                if (resp.CheckModule((byte)ZjbModuleType.GarbageCleanModule, _logger) == false)
                {
                    esock.Dispose();
                    return false;
                }

                if (resp.CheckCommand((byte)GarbageCleanCommandId.CleanGarbageInfoReq, _logger) == false)
                {
                    esock.Dispose();
                    return false;
                }

                if (resp.PayloadLength <= 0)
                {
                    _logger.Error("(CleanGarbageInfo) Second received Bad response length " + resp.TotalLength);
                    errorMessage = "(CleanGarbageInfo) Second received Bad response length " + resp.TotalLength;
                    esock.Dispose();
                    return false;
                }

                if (resp.PayloadLength > 0x00400000)
                {
                    _logger.Error("(CleanGarbageInfo)Too large payload data. " + resp.PayloadLength);
                    errorMessage = "(CleanGarbageInfo)Too large payload data. " + resp.PayloadLength;
                    esock.Dispose();
                    return false;
                }

                byte[] respBodyBytes = new byte[resp.PayloadLength];
                // As in the query loop, the body read takes exactly PayloadLength bytes so that
                // the next pass starts at a header.
                errorCode = esock.Receive2(respBodyBytes, 0, respBodyBytes.Length, LongTimeout, ref recvBytes);
                if (errorCode != 0)
                {
                    _logger.Error("(CleanGarbageInfo) Second  EventSocket Receive2 failed. " + errorCode);
                    errorMessage = "(CleanGarbageInfo) Second  EventSocket Receive2 failed. " + errorCode;
                    esock.Dispose();
                    return false;
                }

                int respStatus = 0;
                int respState = 0;
                string respPath = "";
                long respSize = 0;
                string respName = "";
                byte[] respIcon = null;
                String respPackage = "";
                int apkMD5Check = -1;

                // Decoding follows the query layouts field for field, so each type's body is
                // consumed in the same order as in the scan.
                using (ProtocalStream ss = new ProtocalStream())
                {
                    ss.WriteRaw(respBodyBytes, 0, respBodyBytes.Length);
                    switch (garbageType)
                    {
                        case GarbageTypeEnum.CacheFiles:
                        case GarbageTypeEnum.UninstallRemainFiles:
                        case GarbageTypeEnum.RunningProgramInfo:
                            respStatus = ss.ReadInt();
                            respState = ss.ReadInt();
                            respPath = ss.ReadString();
                            respSize = ss.ReadLong();
                            respName = ss.ReadString();
                            respIcon = ss.ReadBuffer();
                            respPackage = ss.ReadString();
                            break;
                        default:
                            break;
                    }

                    if (garbageType == GarbageTypeEnum.TemporaryFiles)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                    }
                    if (garbageType == GarbageTypeEnum.AutorunAppInfo)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                        apkMD5Check = ss.ReadInt();
                    }
                    if (garbageType == GarbageTypeEnum.VirusInfo)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                        // The virus type and the two virus strings are read only to move past
                        // them. Their values are not kept.
                        ss.ReadInt();
                        ss.ReadString();
                        ss.ReadString();
                    }
                    if (garbageType == GarbageTypeEnum.DuplicateFiles)
                    {
                        respStatus = ss.ReadInt();
                        respState = ss.ReadInt();
                        respPath = ss.ReadString();
                        // The duplicate flag byte is read and not kept. IsSelected is set to false
                        // for every record below.
                        ss.ReadByte();
                        respSize = ss.ReadLong();
                        respName = ss.ReadString();
                        respIcon = ss.ReadBuffer();
                        respPackage = ss.ReadString();
                    }
                }

                // Each record must echo the requested type. The errorCode in the message is 0
                // here, because the body receive succeeded.
                if (respStatus != requestType)
                {
                    esock.Dispose();

                    _finishedClean = true;

                    _logger.Error("(CleanGarbageInfo) EventSocket Second Receive2 failed. " + errorCode);
                    errorMessage = "(CleanGarbageInfo) EventSocket Second Receive2 failed. " + errorCode;
                    return false;
                }

                // A Finished record is still passed to the callback before the loop ends.
                if (respState == (int)ScanState.Finished)
                    _finishedClean = true;

                // 返回
                if (progress != null)
                {
                    ScanReturnInfo retInfo = new ScanReturnInfo();

                    retInfo.GarbageType = (GarbageTypeEnum)Enum.ToObject(typeof(GarbageTypeEnum), respStatus);
                    retInfo.ScanState = (ScanState)Enum.ToObject(typeof(ScanState), respState);
                    retInfo.Path = respPath;
                    retInfo.FileSize = respSize;
                    retInfo.Name = respName;
                    retInfo.IconBytes = respIcon;
                    retInfo.PackgaeName = respPackage;
                    // apkMD5Check is -1 except for AutorunAppInfo records. This code assigns no
                    // virus fields.
                    retInfo.ApkPackageStatus = apkMD5Check;
                    retInfo.IsSelected = false;
                    // A false return from the callback stops reading further records and disposes
                    // the socket, with no error text set.
                    if (progress(retInfo, true) == false)
                    {
                        _logger.Error("(CleanGarbageInfo) CleanGarbageInfo: User canceled. ");
                        esock.Dispose();
                        return false;
                    }
                }
            }

            // Normal exit after a Finished record, whether it came in the first reply or from the
            // loop. The socket is released here.
            esock.Dispose();
            return true;
        }

    }
}
