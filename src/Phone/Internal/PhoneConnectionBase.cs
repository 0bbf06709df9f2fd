/*
 * Implements the shared part of a PC-side connection to a phone. One long-lived socket carries
 * heartbeat and push traffic in two blocking loops, while Close, FsPullFile, FsGetFileState and
 * FsLsDir each open a fresh EventSocket to IP and LocalPort. A request writes a ProtocalHeader and
 * its payload into a ProtocalStream, sends the bytes, reads a 15-byte response header and checks
 * its module and command. The methods that expect data then bound the payload length by
 * kMaxPayloadSize and read and parse the payload in the phone's field order. The _closeByPC flag,
 * set by Close, silences the PushDataReceived and RemoteClosed events, and OnRemoteClosed clears
 * RemoteClosed and reports the broken connection to Device.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Google.ProtocolBuffers;
using log4net;
using Elvidor.Sockets;

#endregion

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// The push, unique-name, remove, mkdir, move, copy and screenshot operations are abstract,
        /// so each derived connection type supplies its own transport for them; only pull, file
        /// state and listing are carried out here over a request socket.
        /// </summary>
        public abstract bool FsPushFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage);

        public abstract bool FsGenerateUniqueFileName(string inputPath, out string outputPath);

        public abstract bool FsRmFile(string filePath, out string failMessage);

        public abstract bool FsRmDirectoryRecursion(string folderPath, out string failMessage);

        public abstract bool FsMkdir(string parentDirectory, string dirName);

        public abstract bool FsMoveFile(string originalFile, string targetFile);

        public abstract bool FsCopyFile(string originalFile, string targetFile, out string errorMessage);

        public abstract bool SysMakeScreenShot(string targetFileOnMobile);

        /// <summary>
        /// Passed as the timeout when PushReceiverAsync reads a push payload after its header has
        /// arrived, so that read waits as long as the socket allows rather than a fixed time.
        /// </summary>
        protected int InfiniteTimeout = -1;
        /// <summary>
        /// 4194304 is 4 × 1024 × 1024 bytes. Every reader compares a header's PayloadLength with
        /// this before allocating the payload buffer, so a corrupt or hostile length cannot trigger
        /// a huge allocation.
        /// </summary>
        protected const int kMaxPayloadSize = 4194304;

        protected readonly ILog _logger;
        /// <summary>
        /// Set by Close before it does anything else and never reset here. Once true,
        /// OnPushDataReceived and OnRemoteClosed stop raising their events, and a second Close
        /// returns at once.
        /// </summary>
        private bool _closeByPC;
        /// <summary>
        /// Used only by the heartbeat loop, the push loop and CloseWifi. The request methods never
        /// touch it; each opens and disposes its own EventSocket.
        /// </summary>
        private EventSocket _longConnectionSocket;
        /// <summary>
        /// Timeouts passed to Send2 and Receive2. DefaultTimeout covers sends and most payload
        /// reads. MiddleTimeout covers heartbeat traffic and, doubled, each file chunk. LongTimeout
        /// covers the first header of a pull or state query and the listing payload. They are
        /// protected so derived types can set them.
        /// </summary>
        protected int DefaultTimeout;
        protected int MiddleTimeout;
        protected int LongTimeout;

        #region ctor

        /// <summary>
        /// Only stores the device and the long-connection socket; it neither connects nor starts
        /// the loops. HandleHeartBeatAsync and PushReceiverAsync block until their loop exits, so
        /// whoever starts them must give them their own thread.
        /// </summary>
        public PhoneConnectionBase(ConnectionDeviceAbstract device, EventSocket longConnectionSocket)
        {
            Device = device;
            _logger = LogManager.GetLogger("Connection");
            _longConnectionSocket = longConnectionSocket;
        }

        #endregion

        #region private method

        /// <summary>
        /// Maps a status byte to a built-in flag: 0 and 2 give false, every other value gives true.
        /// For example, 1 gives true and 2 gives false.
        /// </summary>
        private bool IsAppBuildIn(byte b)
        {
            if (b == 0)
            {
                return false;
            }
            else if (b == 2)
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Only the value 2 maps to SdCard; 0, 1 and any other value map to Memory. Together with
        /// IsAppBuildIn, the value 2 therefore means not built in and stored on the SD card.
        /// </summary>
        private PackageStorage GetAppStorage(int b)
        {
            if (b == 2)
            {
                return PackageStorage.SdCard;
            }
            else
            {
                return PackageStorage.Memory;
            }

        }

        /// <summary>
        /// Decides which socket results the heartbeat loop treats as a lost connection: remote
        /// close, timeout and the two raw codes 10053 and 10038. Because a timeout counts here, a
        /// phone that does not answer a heartbeat within MiddleTimeout ends the connection.
        /// PushReceiverAsync, by contrast, reacts only to ERR_REMOTECLOSED.
        /// </summary>
        private bool IsDisconnectWifi(int errCode)
        {
            return (errCode == EventSocket.ERR_REMOTECLOSED)
                   || (errCode == EventSocket.ERR_TIMEOUT)
                   || (errCode == 10053)
                   || (errCode == 10038);
        }

        /// <summary>
        /// Runs one heartbeat round per loop pass. It sends a request carrying flag byte 0x00 and
        /// reads the 15-byte header and the payload. It reads the phone's flag byte, and if that is
        /// not 0x01 it answers with a packet carrying 0x01. There is no sleep, so the pace is set
        /// only by how fast the phone replies. A disconnect-class error calls OnRemoteClosed and
        /// breaks, ERR_INTERRUPTED just breaks, and any other error restarts the round with a new
        /// request.
        /// </summary>
        protected void HandleHeartBeatAsync()
        {
            try
            {
                int bytesSent = 0;
                int bytesReceived = 0;
                int errCode = 0;
                while (true)
                {
                    #region 发送心跳请求
                    {
                        // Builds the request: module 49, command 32, one record, and a one-byte
                        // payload of 0x00. RewritePayloadLength runs after the byte is written, so
                        // the length it records covers that byte before ReadRaw takes the finished
                        // packet.
                        using (var writer = new ProtocalStream())
                        {
                            var cph = new ProtocalHeader { ModuleId = 49, CommandId = 32, RecordCount = 1 };
                            cph.WriteToProtocalStream(writer);
                            writer.WriteByte((byte)0x00);

                            writer.RewritePayloadLength();
                            var cmdBuffer = writer.ReadRaw();
                            // Each send and receive in this loop checks its result in the same
                            // order. Disconnect-class codes end the loop and notify listeners,
                            // ERR_INTERRUPTED ends it quietly, and any other nonzero code skips
                            // the rest of the round.
                            errCode = _longConnectionSocket.Send2(cmdBuffer, 0, cmdBuffer.Length, MiddleTimeout, ref bytesSent);
                            if (IsDisconnectWifi(errCode))
                            {
                                _logger.ErrorFormat("(wifi HandleHeartBeatAsync)request OnRemoteClosed err is {0} ", errCode);
                                OnRemoteClosed(errCode);
                                break;
                            }
                            else if (errCode == EventSocket.ERR_INTERRUPTED)
                            {
                                _logger.Error("(wifi)request HandleHeartBeatAsync ERR_INTERRUPTED ");
                                break;
                            }
                            else if (errCode != 0)
                            {
                                _logger.ErrorFormat("(wifi)request HandleHeartBeatAsync continue err is {0}", errCode);
                                // Skipping here means no response is read for this round; the next
                                // pass sends a fresh request.
                                continue;
                            }
                        }
                    }
                    #endregion

                    #region 接收心跳响应
                    {
                        // Every response header in this code is exactly 15 bytes and is handed to
                        // ProtocalHeader as a whole before any field is trusted.
                        byte[] responseHeader = new byte[15];
                        errCode = _longConnectionSocket.Receive2(responseHeader, 0, responseHeader.Length, MiddleTimeout, ref bytesReceived);
                        if (IsDisconnectWifi(errCode))
                        {
                            _logger.ErrorFormat("(wifi HandleHeartBeatAsync)EventSocket Receive2 headerBuffer failed err is {0} ", errCode);
                            OnRemoteClosed(errCode);
                            break;
                        }
                        else if (errCode == EventSocket.ERR_INTERRUPTED)
                        {
                            _logger.Error("(wifi HandleHeartBeatAsync)EventSocket Receive2 headerBuffer ERR_INTERRUPTED");
                            break;
                        }
                        else if (errCode != 0)
                        {
                            _logger.ErrorFormat("(wifi HandleHeartBeatAsync)EventSocket Receive2 headerBuffer continue err is {0}", errCode);
                            continue;
                        }

                        #region 拆包
                        ProtocalHeader responseHeaderValue = null;
                        try
                        {
                            responseHeaderValue = new ProtocalHeader(responseHeader);
                        }
                        catch (Exception ex)
                        {
                            _logger.ErrorFormat("(HeartBeat)Create ProtocalHeader failed. {0}", ex.Message);
                            // A bad header, a wrong module or command, or an empty or oversized
                            // payload returns from the method. The loop then ends without
                            // OnRemoteClosed, so no RemoteClosed event fires and
                            // Device.ConnectionBroken is not called on these paths.
                            return;
                        }

                        if (!responseHeaderValue.CheckModule(49, _logger))
                            return;
                        if (!responseHeaderValue.CheckCommand(32, _logger))
                            return;

                        #endregion

                        #region 检查响应数据

                        // At least one record and a nonempty payload are required, because the
                        // flag byte is read from the payload further down.
                        if ((responseHeaderValue.RecordCount <= 0) || (responseHeaderValue.PayloadLength <= 0))
                        {
                            _logger.Error("(HeartBeat)No payload data.");
                            return;
                        }
                        // The size is checked before the buffer is allocated; a header claiming
                        // 5000000 bytes is rejected here, since that exceeds 4194304.
                        if (responseHeaderValue.PayloadLength > kMaxPayloadSize)
                        {
                            _logger.ErrorFormat("(HeartBeat)Too larget payload data. {0}", responseHeaderValue.PayloadLength);
                            return;
                        }

                        byte[] responseData = new byte[responseHeaderValue.PayloadLength];
                        // The payload read uses the same MiddleTimeout and the same three-way
                        // error handling as the header read.
                        errCode = _longConnectionSocket.Receive2(responseData, 0, responseData.Length, MiddleTimeout, ref bytesReceived);
                        if (IsDisconnectWifi(errCode))
                        {
                            OnRemoteClosed(errCode);
                            _logger.ErrorFormat("(wifi HandleHeartBeatAsync)EventSocket Receive2 Payload failed err is {0} ", errCode);
                            break;
                        }
                        else if (errCode == EventSocket.ERR_INTERRUPTED)
                        {
                            _logger.Error("(wifi HandleHeartBeatAsync)EventSocket Receive2 Payload ERR_INTERRUPTED");
                            break;
                        }
                        else if (errCode != 0)
                        {
                            _logger.ErrorFormat("(wifi HandleHeartBeatAsync)EventSocket Receive2 Payload continue err is {0}", errCode);
                            continue;
                        }
                        #endregion

                        // Only the first payload byte is used. If it is 0x01 the round ends and
                        // the next request follows immediately. Any other value, such as 0x00,
                        // makes the loop send the reply packet below before starting the next
                        // round.
                        int flag = 0;
                        using (var reader = new ProtocalStream())
                        {
                            #region 解析响应
                            reader.WriteRaw(responseData, 0, responseData.Length);
                            flag = reader.ReadByte();
                            if (flag == 0x01)
                            {
                                continue;

                            }

                            // The reply has the same module 49, command 32, one-record header as
                            // the request but carries 0x01 instead of 0x00.
                            using (var writer = new ProtocalStream())
                            {
                                var cph = new ProtocalHeader { ModuleId = 49, CommandId = 32, RecordCount = 1 };
                                cph.WriteToProtocalStream(writer);
                                writer.WriteByte((byte)0x01);
                                writer.RewritePayloadLength();
                                var cmdBuffer = writer.ReadRaw();
                                errCode = _longConnectionSocket.Send2(cmdBuffer, 0, cmdBuffer.Length, MiddleTimeout, ref bytesSent);
                                if (IsDisconnectWifi(errCode))
                                {
                                    _logger.ErrorFormat("(wifi HandleHeartBeatAsync)respond OnRemoteClosed err is {0} ", errCode);
                                    OnRemoteClosed(errCode);
                                    break;
                                }
                                else if (errCode == EventSocket.ERR_INTERRUPTED)
                                {
                                    _logger.Error("(wifi HandleHeartBeatAsync)respond err is ERR_INTERRUPTED");
                                    break;
                                }
                                else if (errCode != 0)
                                {
                                    _logger.ErrorFormat("(wifi HandleHeartBeatAsync)respond err is {0}", errCode);
                                    continue;
                                }
                             }
                            #endregion
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the loop go to DispatchedException.RethrowInGui; when it returns
                // false the exception is rethrown with its original stack by the bare throw.
                if (!DispatchedException.RethrowInGui(ex, null)) throw;
            }
        }
        /// <summary>
        /// Waits for unsolicited packets on the long connection and raises PushDataReceived for
        /// each one. A header read that fails with any code other than remote close or
        /// interruption, including its 60000 ms timeout, is ignored and the loop simply waits
        /// again, so idle periods do not end it. Only ERR_REMOTECLOSED calls OnRemoteClosed;
        /// ERR_INTERRUPTED ends the loop without notification.
        /// </summary>
        protected void PushReceiverAsync()
        {
            try
            {
                int err;
                var headerBuffer = new byte[15];
                int bytesReceived = 0;
                while (true)
                {
                    // Try read push header
                    err = _longConnectionSocket.Receive2(headerBuffer, 0, 15, 60000, ref bytesReceived);
                    // The header buffer is reused for every packet; each successful Receive2
                    // overwrites all 15 bytes before it is parsed.
                    if (err == EventSocket.ERR_REMOTECLOSED)
                    {
                        OnRemoteClosed(err);
                        break;
                    }
                    else if (err == EventSocket.ERR_INTERRUPTED)
                        break;
                    else if (err == 0)
                    {
                        #region 检查响应头
                        ProtocalHeader headerValue = null;
                        try
                        {
                            // An unparsable header is dropped silently and the loop goes back to
                            // waiting for the next header.
                            headerValue = new ProtocalHeader(headerBuffer);
                        }
                        catch
                        {
                            continue;
                        }

                        #endregion

                        byte[] receivedData = null;
                        // A payload is read only when both length and record count are positive.
                        // Otherwise receivedData stays null and the event is still raised; for
                        // example, a header with RecordCount 0 produces an event with a null
                        // payload.
                        if ((headerValue.PayloadLength > 0) && (headerValue.RecordCount > 0))
                        {
                            #region 检查响应数据
                            // An oversized payload ends the whole loop with a break, not just this
                            // packet, and without calling OnRemoteClosed.
                            if (headerValue.PayloadLength > kMaxPayloadSize)
                            {
                                _logger.ErrorFormat("(PushReceiver)Too large payload data. {0}", headerValue.PayloadLength);
                                break;
                            }
                            receivedData = new byte[headerValue.PayloadLength];
                            // Once a header has arrived, its payload is awaited with
                            // InfiniteTimeout instead of the 60000 ms used for headers.
                            err = _longConnectionSocket.Receive2(receivedData, 0, receivedData.Length, InfiniteTimeout, ref bytesReceived);
                            if (err == EventSocket.ERR_REMOTECLOSED)
                            {
                                OnRemoteClosed(err);
                                break;
                            }
                            else if (err == EventSocket.ERR_INTERRUPTED)
                                break;
                            else if (err != 0)
                                continue;
                            #endregion
                        }

                        // Raised on the thread that runs this loop, after both header and payload
                        // are complete.
                        OnPushDataReceived(headerValue.ModuleId,
                           headerValue.CommandId,
                           headerValue.RecordCount,
                           receivedData);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex, null)) throw;
            }
        }

        /// <summary>
        /// Copies the event delegate into a local before the null check, so a handler removed on
        /// another thread between check and call cannot cause a null invocation. Nothing is raised
        /// after Close has set _closeByPC.
        /// </summary>
        private void OnPushDataReceived(byte module, byte command, int records, byte[] payloadData)
        {
            EventHandler<PushReceivedEventArgs> handlers = PushDataReceived;
            if ((handlers != null) && (!_closeByPC))
                handlers(this, new PushReceivedEventArgs(module, command, records, payloadData));
        }

        /// <summary>
        /// Records the error code, then raises RemoteClosed unless the PC closed the connection. It
        /// then drops every subscriber, so a later call raises nothing. Device.ConnectionBroken
        /// runs on every call, even when _closeByPC suppressed the event.
        /// </summary>
        private void OnRemoteClosed(int socketError)
        {
            LastSocketErrorCode = socketError;
            Action<ConnectionDeviceAbstract> h = RemoteClosed;
            if ((h != null) && (!_closeByPC))
                h(Device);
            RemoteClosed = null;    // released by removing all handlers
            Device.ConnectionBroken();
        }

        #endregion

        #region IPhoneConnection members



        /// <summary>
        /// Subscribers are removed after the first notification, so anyone who needs a later close
        /// must subscribe again.
        /// </summary>
        public event Action<ConnectionDeviceAbstract> RemoteClosed;
        /// <summary>
        /// Set by OnRemoteClosed to the socket result that ended a loop, such as ERR_REMOTECLOSED.
        /// </summary>
        public int LastSocketErrorCode { get; set; }

        public event EventHandler<PushReceivedEventArgs> PushDataReceived;

        /// <summary>
        /// Assigned only in the constructor and passed to RemoteClosed handlers; ConnectionBroken
        /// is called on it after a remote close.
        /// </summary>
        public ConnectionDeviceAbstract Device { get; private set; }

        /// <summary>
        /// FsLsDir refuses to run while this is null, and Close sets it to null after a successful
        /// exchange.
        /// </summary>
        public string Serial { get; set; }

        public ConnectionType ConnType { get; set; }

        public string Model { get; set; }

        public string Brand { get; set; }

        public string AndroidVersion { get; set; }

        public string IMEI { get; set; }

        public string FireVersion { get; set; }

        public bool IsSinglePartition { get; set; }

        public string SimStatus { get; set; }

        /// <summary>
        /// IP and LocalPort form the endpoint that Close and every Fs request method connect to
        /// with a new EventSocket. Close resets LocalPort to 0 but leaves IP as it was.
        /// </summary>
        public int LocalPort { get; set; }

        public string IP { get; set; }

        /// <summary>
        /// Closes only the long-connection socket and sends nothing to the phone. It does not set
        /// _closeByPC, so events raised by the loops are not suppressed by that flag.
        /// </summary>
        public void CloseWifi()
        {
            _longConnectionSocket.Close();
        }

        // Tell the mobile to shutdown the connecting with pc.
        public void Close()
        {
            // The flag is set before any network work. If the exchange below fails, the object
            // still counts as closed, and later calls return here without retrying.
            if (_closeByPC) return; // already closed
            _closeByPC = true;

            int bytesSent = 0;
            int bytesReceived = 0;
            int errCode = 0;
            // The close request uses its own short-lived socket rather than the long connection,
            // and every exit path below disposes it.
            var transaction = new EventSocket();
            if (!transaction.Connect(IP, LocalPort))
            {
                _logger.Error("(Close)EventSocket Connect failed.");
                transaction.Dispose();
                return;
            }

            byte[] cmdBuffer;
            #region 发送请求
            using (var writer = new ProtocalStream())
            {
                // Module 19, command 65, with no RecordCount and no payload. Unlike the other
                // requests, RewritePayloadLength is not called before ReadRaw.
                var cph = new ProtocalHeader { ModuleId = 19, CommandId = 65 };
                cph.WriteToProtocalStream(writer);
                cmdBuffer = writer.ReadRaw();
                errCode = transaction.Send2(cmdBuffer, 0, cmdBuffer.Length, DefaultTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(Close)EventSocket Send2 failed. " + errCode);
                    transaction.Dispose();
                    return;
                }
            }
            #endregion

            #region 接收头
            // Only the response header is read and checked; its record count and payload length
            // are not examined.
            var responseHeader = new byte[15];
            errCode = transaction.Receive2(responseHeader, 0, responseHeader.Length, DefaultTimeout, ref bytesReceived);
            if (errCode != 0)
            {
                _logger.Error("(Close)EventSocket Receive2 failed. " + errCode);
                transaction.Dispose();
                return;
            }
            #endregion

            #region 拆包
            ProtocalHeader responseHeaderValue = null;
            try
            {
                responseHeaderValue = new ProtocalHeader(responseHeader);
            }
            catch (Exception ex)
            {
                _logger.Error("(Close)Create ProtocalHeader failed. " + ex.Message);
                transaction.Dispose();
                return;
            }
            if (!responseHeaderValue.CheckModule(19, _logger))
            {
                transaction.Dispose();
                return;
            }
            if (!responseHeaderValue.CheckCommand(65, _logger))
            {
                transaction.Dispose();
                return;
            }
            #endregion

            // Serial, Model, Brand and LocalPort are cleared only when the whole exchange
            // succeeded. After any earlier failure return they keep their values, even though
            // _closeByPC is already set.
            transaction.Dispose();
            Serial = null;
            Model = null;
            Brand = null;
            LocalPort = 0;
        }

        /// <summary>
        /// Copies a phone file to a local path. The request (module 1, command 84) carries the
        /// remote path, and the response payload describes the file: name, length, a date,
        /// permissions and a trailing string. After those checks pass, the raw file bytes follow on
        /// the same socket in chunks of up to 65536 bytes and are written to local. cb is called
        /// after each chunk, and a false return cancels the pull.
        /// </summary>
        public virtual bool FsPullFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage)
        {
            // failMessage is filled only in the data phase; failures while connecting, sending or
            // checking the response header and file info return false with it still empty.
            failMessage = string.Empty;

            int bytesSent = 0;
            int bytesReceived = 0;
            int errCode = 0;

            var transaction = new EventSocket();
            if (!transaction.Connect(IP, LocalPort))
            {
                _logger.Error("(FsPullFile)EventSocket Connect failed.");
                transaction.Dispose();
                return false;
            }

            #region 发送请求头
            using (var writer = new ProtocalStream())
            {
                var cph = new ProtocalHeader { ModuleId = 1, CommandId = 84, RecordCount = 1 };
                cph.WriteToProtocalStream(writer);
                writer.WriteString(remote);
                writer.RewritePayloadLength();
                var requestBuffer = writer.ReadRaw();
                errCode = transaction.Send2(requestBuffer, 0, requestBuffer.Length, DefaultTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.ErrorFormat("(FsPullFile)EventSocket Send2 failed. {0}", errCode);
                    transaction.Dispose();
                    return false;
                }
            }
            #endregion

            #region 等待响应OPEN
            {
                var responseHeader = new byte[15];
                errCode = transaction.Receive2(responseHeader, 0, responseHeader.Length, LongTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.ErrorFormat("(FsPullFile)EventSocket Receive2 failed. {0}", errCode);
                    transaction.Dispose();
                    return false;
                }

                #region 拆包
                ProtocalHeader responseHeaderValue = null;
                try
                {
                    responseHeaderValue = new ProtocalHeader(responseHeader);
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("(FsPullFile)Create ProtocalHeader failed. {0}", ex.Message);
                    transaction.Dispose();
                    return false;
                }
                if (!responseHeaderValue.CheckModule(1, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                if (!responseHeaderValue.CheckCommand(84, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                #endregion

                #region 检查响应数据
                // Exactly one record with a nonempty payload is accepted; a RecordCount of 2 fails
                // even if a payload is present.
                if (responseHeaderValue.RecordCount != 1 || responseHeaderValue.PayloadLength <= 0)
                {
                    _logger.Error("(FsPullFile)No payload data.");
                    transaction.Dispose();
                    return false;
                }
                if (responseHeaderValue.PayloadLength > kMaxPayloadSize)
                {
                    _logger.Error("(FsPullFile)Too large payload data. " + responseHeaderValue.PayloadLength);
                    transaction.Dispose();
                    return false;
                }
                byte[] responseData = new byte[responseHeaderValue.PayloadLength];
                errCode = transaction.Receive2(responseData, 0, responseData.Length, DefaultTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.ErrorFormat("(FsPullFile)EventSocket Receive2 failed. {0}", errCode);
                    transaction.Dispose();
                    return false;
                }
                #endregion

                #region 检查响应文件信息
                Int64 fileLen = 0;
                {
                    using (var reader = new ProtocalStream())
                    {
                        string fileNameDest;
                        long permissions;
                        // Fields must be read in the order the phone wrote them. The date and the
                        // final string are read only to move past them.
                        reader.WriteRaw(responseData, 0, responseData.Length);
                        fileNameDest = reader.ReadString();
                        fileLen = (long)reader.ReadLong();
                        reader.ReadDateTime();
                        permissions = reader.ReadLong();
                        reader.ReadString();

                        // The returned name must match the requested path ignoring case, so
                        // /sdcard/A.txt matches a request for /sdcard/a.txt. A reported length of
                        // 0 fails, so an empty remote file cannot be pulled this way.
                        if (string.IsNullOrEmpty(fileNameDest) || (string.Compare(fileNameDest, remote, true) != 0) ||
                            (fileLen == (uint)0))
                        {
                            _logger.ErrorFormat("(FsPullFile failed. fileNameDest is {0}, filePath is {1})", fileNameDest, local);
                            fileLen = 0;
                            transaction.Dispose();
                            return false;
                        }

                        // The permissions value must have bit 0x40 set, or the pull stops before
                        // any file data is read.
                        if ((permissions & 0x40) != 0x40)
                        {
                            _logger.ErrorFormat("(FsPullFile failed. No read permission ");
                            fileLen = 0;
                            transaction.Dispose();
                            return false;
                        }
                    }
                }
                #endregion

                #region 读数据
                try
                {
                    try
                    {
                        // FileMode.Create creates the local file or truncates an existing one. A
                        // pull that fails partway leaves a partly written local file behind.
                        using (var destFile = new FileStream(local, FileMode.Create, FileAccess.Write))
                        {
                            var total = fileLen;
                            var sofar = 0L;
                            byte[] chunk = new byte[65536];
                            // The first chunk is the smaller of 65536 and the file length. After
                            // each chunk the size is recomputed from what remains: a 150000-byte
                            // file arrives as 65536, 65536 and then 18928 bytes.
                            var count = (int)Math.Min(65536L, total);
                            while (sofar < total)
                            {
                                // Each chunk is allowed twice MiddleTimeout.
                                errCode = transaction.Receive2(chunk, 0, count, MiddleTimeout * 2, ref bytesReceived);
                                if (errCode != 0)
                                {
                                    transaction.Dispose();
                                    destFile.Close();
                                    failMessage = "导出文件失败：遇到未知错误";
                                    _logger.ErrorFormat("(FsPullFile Receive DATA payload)EventSocket Receive2 failed. {0}", errCode);
                                    return false;
                                }
                                // A chunk must arrive whole. A short read is treated as a failure
                                // rather than retried, so the file length must match the bytes the
                                // phone sends.
                                if (bytesReceived != count)
                                {
                                    transaction.Dispose();
                                    destFile.Close();
                                    failMessage = "导出文件失败：遇到未知错误";
                                    _logger.ErrorFormat("(FsPullFile)EventSocket Receive DATA payload failed. Expect {0} bytes, readed {1} bytes.",
                                        count, bytesReceived);
                                    return false;
                                }
                                try
                                {
                                    destFile.Write(chunk, 0, bytesReceived);
                                }
                                catch (Exception ex)
                                {
                                    failMessage = "导出文件失败：遇到未知错误";
                                    _logger.ErrorFormat("(FsPullFile)write file failed. {0}", ex.Message);
                                    return false;
                                }

                                sofar += bytesReceived;
                                count = (int)Math.Min(65536L, total - sofar);

                                #region 传输进度获取
                                // The callback receives the total and the bytes so far, both as
                                // uint, plus false; returning false stops the pull and leaves the
                                // bytes written so far in the local file.
                                if (cb != null && (!cb.Invoke((uint)total, (uint)sofar, false)))
                                {
                                    failMessage = "用户取消";
                                    _logger.Debug("(FsPullFile)GettFile: User canceled");
                                    return false;
                                }
                                #endregion

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches failures opening the local file and any other exception in the
                        // data phase. Socket errors arrive as return codes and are handled inside
                        // the loop instead.
                        failMessage = "导出文件失败：遇到未知错误";
                        _logger.ErrorFormat("(FsPullFile)Open local file failed. {0}", ex.Message);
                        return false;
                    }
                }
                finally
                {
                    // Runs on every exit from the data phase, including returns inside the loop
                    // and the cancel path, so the request socket is always disposed here.
                    transaction.Dispose();
                }
                #endregion

                // Reached only after sofar has reached the length the phone reported.
                return true;
            }
            #endregion
        }

        /// <summary>
        /// Asks the phone about one path with module 1, command 1. The return value reports only
        /// whether the exchange worked, not whether the file exists. exists is true whenever the
        /// phone returns a nonempty name. length is taken from the response, but is reset to 0 when
        /// that name differs from filePath ignoring case. For example, asking for /a/b and getting
        /// /a/c with length 100 yields true, exists true and length 0.
        /// </summary>
        public virtual bool FsGetFileState(string filePath, out bool exists, out int length)
        {
            exists = false;
            length = 0;

            #region 变量
            int bytesSent = 0;
            int bytesReceived = 0;
            int errCode = 0;
            #endregion

            var transaction = new EventSocket();
            if (!transaction.Connect(IP, LocalPort))
            {
                _logger.Error("(GetFileState)EventSocket Connect failed.");
                transaction.Dispose();
                return false;
            }

            #region 发送请求
            using (var writer = new ProtocalStream())
            {
                // The request record holds the path, three zero longs and a null string after the
                // header; the phone fills in the details in its reply.
                var cph = new ProtocalHeader(){ ModuleId = 1, CommandId = 1, RecordCount = 1};
                cph.WriteToProtocalStream(writer);
                writer.WriteString(filePath);
                writer.WriteLong(0);
                writer.WriteLong(0);
                writer.WriteLong(0);
                writer.WriteString(null);
                writer.RewritePayloadLength();
                var requestBuffer = writer.ReadRaw();
                errCode = transaction.Send2(requestBuffer, 0, requestBuffer.Length, DefaultTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(GetFileState)EventSocket Send2 failed. " + errCode);
                    transaction.Dispose();
                    return false;
                }
            }
            #endregion

            #region 接收包头
            {
                var responseHeader = new byte[15];
                // The first response header is awaited with LongTimeout; the payload that follows
                // uses DefaultTimeout.
                errCode = transaction.Receive2(responseHeader, 0, responseHeader.Length, LongTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.Error("(GetFileState)EventSocket Receive2 failed. " + errCode);
                    transaction.Dispose();
                    return false;
                }

                #region 解析包头
                ProtocalHeader responseHeaderValue = null;
                try
                {
                    responseHeaderValue = new ProtocalHeader(responseHeader);
                }
                catch (Exception ex)
                {
                    _logger.Error("(GetFileState)Create ProtocalHeader failed. " + ex.Message);
                    transaction.Dispose();
                    return false;
                }
                if (!responseHeaderValue.CheckModule(1, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                if (!responseHeaderValue.CheckCommand(1, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                #endregion

                #region 检查内容
                if (responseHeaderValue.RecordCount != 1 || responseHeaderValue.PayloadLength <= 0)
                {
                    _logger.Error("(GetFileState)No payload data.");
                    transaction.Dispose();
                    return false;
                }
                if (responseHeaderValue.PayloadLength > kMaxPayloadSize)
                {
                    _logger.Error("(GetFileState)Too payload data. " + responseHeaderValue.PayloadLength);
                    transaction.Dispose();
                    return false;
                }
                byte[] payloadData = new byte[responseHeaderValue.PayloadLength];
                errCode = transaction.Receive2(payloadData, 0, payloadData.Length, DefaultTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.Error("(GetFileState)EventSocket Receive2 failed. " + errCode);
                    transaction.Dispose();
                    return false;
                }
                // The socket is disposed as soon as the payload has arrived, before parsing, so
                // the parse below does no network work.
                transaction.Dispose();
                #endregion

                string fileNameDest = "";
                using (var reader = new ProtocalStream())
                {
                    reader.WriteRaw(payloadData, 0, payloadData.Length);

                    fileNameDest = (string)reader.ReadString();
                    // The length arrives as a long and is cast to int, so a value above
                    // int.MaxValue does not keep its size in length.
                    length = (int)reader.ReadLong();
                    exists = !string.IsNullOrEmpty(fileNameDest);

                    if (string.IsNullOrEmpty(fileNameDest) || (string.Compare(fileNameDest, filePath, true) != 0))
                    {
                        _logger.ErrorFormat("(GetFileState Bad response status. fileNameDest is {0}, filePath is {1})", fileNameDest, filePath);
                        length = 0;
                    }
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Lists a directory by sending a shell command string under module 59, command 0, and
        /// returning the output lines. Serial must be non-null before any socket is opened. The
        /// reply is one string. If it contains one of three known error texts, the method returns
        /// false with that text as failMessage. Otherwise every nonblank line is returned as is,
        /// unparsed.
        /// </summary>
        public virtual bool FsLsDir(string curDirectory, out List<string> dirList, out string failMessage)
        {
            dirList = new List<string>();
            failMessage = string.Empty;
            if (Serial == null)
            {
                failMessage = "Serial is null.";
                return false;
            }

            #region 变量
            int bytesSent = 0;
            int bytesReceived = 0;
            int errCode = 0;
            #endregion

            var transaction = new EventSocket();
            if (!transaction.Connect(IP, LocalPort))
            {
                _logger.Error("(LsDir)EventSocket Connect failed.");
                failMessage = "EventSocket Connect failed.";
                transaction.Dispose();
                return false;
            }

            // Wraps the directory in single quotes and rewrites each embedded quote as '\'' so the
            // path stays one literal shell argument. For example, /sdcard/it's becomes ls -l
            // '/sdcard/it'\''s/', and a null directory becomes ls -l '/'.
            string filePath = string.Format("ls -l '{0}/'", (curDirectory ?? string.Empty).Replace("'", "'\\''"));

            #region 发送请求
            using (var writer = new ProtocalStream())
            {
                var cph = new ProtocalHeader { ModuleId = 59, CommandId = 0, RecordCount = 1 };
                cph.WriteToProtocalStream(writer);
                writer.WriteString(filePath);
                writer.RewritePayloadLength();
                var requestBuffer = writer.ReadRaw();
                errCode = transaction.Send2(requestBuffer, 0, requestBuffer.Length, DefaultTimeout, ref bytesSent);
                if (errCode != 0)
                {
                    _logger.Error("(LsDir)EventSocket Send2 failed. " + errCode);
                    failMessage = "(LsDir)EventSocket Send2 failed. " + errCode;
                    transaction.Dispose();
                    return false;
                }
            }
            #endregion

            #region 接收包头
            {
                var responseHeader = new byte[15];
                // Here the header uses DefaultTimeout and the payload uses LongTimeout, the
                // reverse of FsPullFile and FsGetFileState.
                errCode = transaction.Receive2(responseHeader, 0, responseHeader.Length, DefaultTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.Error("(LsDir)EventSocket Receive2 failed. " + errCode);
                    failMessage = "(LsDir)EventSocket Receive2 failed. " + errCode;
                    transaction.Dispose();
                    return false;
                }

                #region 解析包头
                ProtocalHeader responseHeaderValue = null;
                try
                {
                    responseHeaderValue = new ProtocalHeader(responseHeader);
                }
                catch (Exception ex)
                {
                    _logger.Error("(LsDir)Create ProtocalHeader failed. " + ex.Message);
                    failMessage = "(LsDir)Create ProtocalHeader failed. " + ex.Message;
                    transaction.Dispose();
                    return false;
                }
                // A module or command mismatch returns false with failMessage still empty; only
                // CheckModule and CheckCommand log the reason.
                if (!responseHeaderValue.CheckModule(59, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                if (!responseHeaderValue.CheckCommand(0, _logger))
                {
                    transaction.Dispose();
                    return false;
                }
                #endregion

                #region 检查数据包
                if (responseHeaderValue.RecordCount != 1 || responseHeaderValue.PayloadLength <= 0)
                {
                    _logger.Error("(LsDir)Bad response length " + responseHeaderValue.TotalLength);
                    failMessage = "(LsDir)Bad response length " + responseHeaderValue.TotalLength;
                    transaction.Dispose();
                    return false;
                }
                if (responseHeaderValue.PayloadLength > kMaxPayloadSize)
                {
                    _logger.Error("(LsDir)Too large payload data. " + responseHeaderValue.PayloadLength);
                    failMessage = "(LsDir)Too large payload data. " + responseHeaderValue.PayloadLength;
                    transaction.Dispose();
                    return false;
                }
                byte[] payloadData = new byte[responseHeaderValue.PayloadLength];
                errCode = transaction.Receive2(payloadData, 0, payloadData.Length, LongTimeout, ref bytesReceived);
                if (errCode != 0)
                {
                    _logger.Error("(LsDir)EventSocket Receive2 failed. " + errCode);
                    failMessage = "(LsDir)EventSocket Receive2 failed.";
                    transaction.Dispose();
                    return false;
                }
                transaction.Dispose();
                #endregion

                // Replaces the list created at entry, so dirList is empty on every failure path
                // and filled only on success.
                dirList = new List<string>();

                using (var reader = new ProtocalStream())
                {
                    reader.WriteRaw(payloadData, 0, payloadData.Length);
                    var receivedString = reader.ReadString();

                    #region 将带\n的字符串分割成单个的字符串
                    // Errors are recognised only by these three substrings. Any other output,
                    // including other error messages, is returned as listing lines.
                    if (!receivedString.Contains("No such file or directory") && !receivedString.Contains("no closing quote") && !receivedString.Contains("opendir failed, Permission denied"))
                    {
                        // Both LF and CRLF end a line, and blank entries are dropped; a reply of
                        // a\r\nb\n\n gives the two entries a and b.
                        var ls = receivedString.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        dirList.AddRange(ls);
                    }
                    else
                    {
                        // The full command output becomes failMessage and the method returns
                        // false, leaving dirList empty.
                        failMessage = receivedString;
                        _logger.Error("(LsDir)Without Success, the received_string=" + receivedString);
                        return false;
                    }
                    #endregion
                }
            }
            #endregion
            // True can also come with an empty list, when the output held nothing but line breaks.
            return true;
        }
        #endregion
    }
}
