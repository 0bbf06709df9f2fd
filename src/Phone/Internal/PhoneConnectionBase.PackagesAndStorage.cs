/*
 * Implements package-manager, storage and shell queries against a connected phone as one-shot
 * request/response exchanges over a socket. Every public method follows the same path. It refuses
 * when Serial is null, then opens a new EventSocket to IP and LocalPort. It builds a
 * ProtocalHeader (module id, command id, record count) plus an optional payload in a
 * ProtocalStream and sends it. It reads a fixed 15-byte reply header, requires the reply's module
 * and command to match the request, and bounds the declared payload length. It then reads exactly
 * that many bytes, disposes the socket and decodes the payload field by field. No socket or stream
 * is shared between calls, so the methods don't depend on call order. Results return through out
 * parameters or caller-supplied objects and lists. False signals a connect, transfer, header or
 * device-reported failure.
 */
#region

using System;
using System.Collections.Generic;
using Elvidor.Sockets;

#endregion

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        /// <summary>
        /// Asks the device to install the package file already at pathOnMobile into the given
        /// InstallLocation, and returns true only when the device's reply carries return code 1. On
        /// a failure errorCode stays INSTALL_FAILED_UNKNOWN unless the device's failure text names
        /// an InstallError member in square brackets. failMessage is filled only when the device
        /// itself reports the failure; transport and header failures leave it null.
        /// </summary>
        public virtual bool PmInstallPackage(string pathOnMobile, InstallLocation location, bool coverInstall, out InstallError errorCode,
            out string failMessage)
        {
            // Both out values are assigned before any return, as C# requires for out parameters,
            // so every early exit below reports an unknown error with no message.
            failMessage = null;
            errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
            // Without a Serial the call fails before any socket is opened; the same guard opens
            // every method here.
            if (Serial == null)
                return false;

            // socketError holds the status of the latest Send2 or Receive2; each result is checked
            // right away, with zero as the only value treated as success.
            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // A fresh socket per request; it is not wrapped in using, so each exit path below
            // disposes it by hand, and any new early return has to do the same or the connection
            // stays open.
            var m_sendReceiveSocket = new EventSocket();
            // Connect reports failure as false here; nothing has been sent yet, so only the socket
            // needs releasing.
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(InstallPackage)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_PM,
                    CommandId = (int)PmCommand.COMMAND_PM_INSTALL,
                    RecordCount = 1,
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                //
                // 拼接message String(APO-->Mobile)
                //
                protocalStream.WriteString(pathOnMobile); //安装路径
                // The path string is written first and the location second as an int, so the write
                // order and the enum's numeric values must match what the receiver reads.
                protocalStream.WriteInt((int)location);   //存储位置: External / Internal
                // Runs once the payload is complete and just before ReadRaw takes the bytes, so it
                // sees the finished request body; the header-only requests in this file skip this
                // call.
                protocalStream.RewritePayloadLength();

                // ReadRaw yields everything written to the stream, header then payload, as one
                // array sent in a single Send2 call.
                byte[] sendBuff = protocalStream.ReadRaw();
                // A nonzero return is treated as an error code and is written into the log message
                // before giving up.
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(InstallPackage)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // The reply header is read as exactly 15 bytes before anything else; install waits
                // for it with LongTimeout, while the other operations use their own named or
                // literal timeouts.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, LongTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(InstallPackage)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    // The ProtocalHeader constructor parses the 15 bytes and may throw on a
                    // malformed header; the catch turns that into a logged false return so the
                    // socket is still disposed.
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(InstallPackage)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_PM, _logger))
                {
                    // A reply for another module is not an answer to this request; CheckModule is
                    // given _logger, so no message is added here before giving up.
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)PmCommand.COMMAND_PM_INSTALL, _logger))
                {
                    // The command id must echo the install command that was sent, otherwise the
                    // reply is rejected the same way.
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // The install reply must carry exactly one record and a non-empty payload, since
                // the code below decodes one return code and one description.
                if ((protocalHeaderReceived.RecordCount != 1) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    _logger.Error("(InstallPackage)No payload data.");
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // 4194304 is 4 × 1024 × 1024 bytes; the length comes from the device, so this cap
                // bounds the buffer allocated next. A declared length of 5000000, for instance, is
                // refused before any allocation.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(InstallPackage)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Sized exactly to the declared length, so Receive2 below is asked to fill the
                // whole array; reading the header first and the payload second follows the wire
                // layout.
                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                // The payload wait uses DefaultTimeout, not the LongTimeout used for the header.
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(InstallPackage)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // The full reply is in memory at this point, so the socket is released before
                // decoding; an exception while parsing the payload cannot leave it open.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                var returnCode = 0;
                string returnDesc = string.Empty;
                using (var streamRecv = new ProtocalStream())
                {
                    // The payload bytes are copied into a new ProtocalStream and read back in wire
                    // order: an int return code, then a description string.
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    returnCode = streamRecv.ReadInt();
                    returnDesc = streamRecv.ReadString();
                }
                // Only a return code of 1 counts as success; 0 or any other value takes the
                // failure branch.
                if (returnCode != 1)
                {
                    _logger.ErrorFormat("(InstallPackage) failed desc is {0}.", returnDesc);
                    // 说明是 pm 的结果行，方括号里是错误名，如 "Failure [INSTALL_FAILED_ALREADY_EXISTS]"
                    int pos = returnDesc.IndexOf("[");
                    // Worked example: for "Failure [INSTALL_FAILED_ALREADY_EXISTS]" pos is 8 and
                    // pos2 is 38, so Substring(9, 29) yields INSTALL_FAILED_ALREADY_EXISTS. With
                    // no brackets, or with "]" before "[", errorName stays empty.
                    int pos2 = returnDesc.IndexOf("]");
                    string errorName = pos >= 0 && pos2 > pos ? returnDesc.Substring(pos + 1, pos2 - pos - 1) : string.Empty;
                    // The name must equal an InstallError member exactly, case included; otherwise
                    // errorCode keeps INSTALL_FAILED_UNKNOWN. Checking first keeps Enum.Parse from
                    // throwing on an unknown name.
                    if (Enum.IsDefined(typeof(InstallError), errorName))
                    {
                        errorCode = (InstallError)Enum.Parse(typeof(InstallError), errorName);
                    }
                    // failMessage carries the device's full text, not just the bracketed name, and
                    // is set only on this path.
                    failMessage = returnDesc;
                    return false;
                }
                // Success is reported through both the return value and errorCode.
                errorCode = InstallError.INSTALL_SUCCEEDED;
                return true;
            }
        }

        /// <summary>
        ///     卸载应用包
        /// </summary>
        /// <param name="packageName">包名 / FilePathOnMobile</param>
        public virtual bool PmUninstallPackage(string packageName)
        {
            // Uninstall repeats the install exchange with the package name as the only payload
            // string and the uninstall command id. Success again means return code 1, but no error
            // code or message is handed back; the device's description only goes to the log.
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Own socket per call, disposed by hand on every exit as in install.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(UninstallPackage)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_PM,
                    CommandId = (int)PmCommand.COMMAND_PM_UNINSTALL,
                    RecordCount = 1
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                //
                // 拼接message String(APO-->Mobile)
                //
                protocalStream.WriteString(packageName);
                // Called after the single payload string so it sees the complete request body.
                protocalStream.RewritePayloadLength();

                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(UninstallPackage)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // Unlike install, the uninstall reply header is awaited with DefaultTimeout.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(UninstallPackage)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(UninstallPackage)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_PM, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)PmCommand.COMMAND_PM_UNINSTALL, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Exactly one record and a non-empty payload are required, matching the single
                // return code and description decoded below.
                if ((protocalHeaderReceived.RecordCount != 1) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    _logger.Error("(UninstallPackage)No payload data.");
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Same 4194304-byte cap on the device-declared length before the buffer is
                // allocated.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(UninstallPackage)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(UninstallPackage)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding, so payload parsing runs without the connection held.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                var returnCode = 0;
                string returnDesc = string.Empty;
                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    returnCode = streamRecv.ReadInt();
                    returnDesc = streamRecv.ReadString();
                }
                // Any return code other than 1 is a failure; the decoded description is logged and
                // then dropped.
                if (returnCode != 1)
                {
                    _logger.ErrorFormat("(UninstallPackage) failed desc is {0}.", returnDesc);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        ///     获取系统Ota version号。
        /// </summary>
        public virtual bool SysQueryOtaVersion(out string otaVersion)
        {
            // otaVersion is null on every false return; it is assigned only from a decoded reply.
            otaVersion = null;
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;
            // One socket per query, with the same manual disposal on every exit.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryOtaVersion)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_SHELL,
                    CommandId = 0x00,
                    RecordCount = 1
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                //
                // 设置命令参数到MessageString
                //
                protocalStream.WriteString("getprop ro.build.version.ota");//设置探知命令
                // The single payload string is a shell command line sent to the shell module with
                // command id 0x00; the reply is later checked against that same module and id.
                protocalStream.RewritePayloadLength();

                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QueryOtaVersion)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // DefaultTimeout for the header, the same as for the payload read that follows.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryOtaVersion)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QueryOtaVersion)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_SHELL, _logger))
                {
                    // The reply must come from the shell module, the one the request addressed.
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand(0x00, _logger))
                {
                    // The check uses the same literal 0x00 that was sent; changing one without the
                    // other makes every reply rejected.
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // One record with a non-empty body is required; the command output is carried as a
                // single string.
                if ((protocalHeaderReceived.RecordCount != 1) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    _logger.Error("(QueryOtaVersion)No payload data.");
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Size cap against the declared length, as in the other methods.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(QueryOtaVersion)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryOtaVersion)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Socket released once the whole reply has been read.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    // The payload is read as one string with no return code in front, so the text
                    // is handed back as ReadString decodes it and the call reports true.
                    otaVersion = streamRecv.ReadString();
                }
                return true;
            }
        }

        /// <summary>
        ///     获取手机中已安装的应用的信息。
        /// </summary>
        public bool PmQueryInstalledPackages(List<InstalledApplication> container)
        {
            // Adds one InstalledApplication per record the device reports to the caller's
            // container, without clearing what is already there. Returns true once the reply
            // passes the header checks, even if some records fail to decode.
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request, disposed by hand on every return.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryInstalledPackages)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_PM,
                    CommandId = (int)PmCommand.COMMAND_PM_INSTALLED_PACKAGES,
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // The request is only the header, with RecordCount not set and no payload, so
                // there is no RewritePayloadLength step before ReadRaw.
                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackages)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // The header wait passes a literal -1 rather than a named timeout; the payload
                // read further down uses a literal 10000.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, -1, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackages)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    // Parsing can throw on a malformed header; the catch turns it into a logged
                    // false return with the socket disposed.
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QueryInstalledPackages)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_PM, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)PmCommand.COMMAND_PM_INSTALLED_PACKAGES, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Zero records or an empty body return false with nothing logged and the container
                // untouched, so the caller gets false rather than an empty list.
                if ((protocalHeaderReceived.RecordCount <= 0) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Caps the allocation at 4194304 bytes; the whole package list, icons included,
                // has to fit within it or the query fails.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(PmQueryInstalledPackages)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                // Receive2 is asked to fill the whole declared length; the literal 10000 is this
                // method's own payload timeout.
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, 10000, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackages)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // The socket is released before the records are decoded.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    // All records sit back to back in one payload, so each is read in full, in the
                    // device's field order, before the next begins.
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    InstalledApplication tempPackage;
                    for (var i = 0; i < protocalHeaderReceived.RecordCount; i++)
                    {
                        // Each record is decoded inside its own try, so an exception is logged and
                        // the loop moves on to the next index; the stream continues from wherever
                        // the failed read left it.
                        try
                        {
                            tempPackage = new InstalledApplication();
                            // Field order per record: display name, icon bytes, package name,
                            // version name, version code, built-in flag byte, a timestamp, file
                            // size, path, a source string, storage code, last-used time, removable
                            // flag. Reordering any read misaligns every later field and record.
                            tempPackage.DisplayName = streamRecv.ReadString();
                            tempPackage.Icon = streamRecv.ReadBuffer();
                            tempPackage.PackageName = streamRecv.ReadString();
                            tempPackage.VersionName = streamRecv.ReadString();
                            tempPackage.VersionCode = streamRecv.ReadInt();
                            // IsAppBuildIn turns the single flag byte into the IsBuildIn value.
                            tempPackage.IsBuildIn = IsAppBuildIn(streamRecv.ReadByte());
                            // The timestamp is read only to move past it; no property receives it.
                            streamRecv.ReadDateTime();
                            tempPackage.FileSize = streamRecv.ReadInt();
                            tempPackage.FilePathOnMobile = streamRecv.ReadString();
                            string source = streamRecv.ReadString();
                            // GetAppStorage maps the int storage code to InstalledStorage.
                            tempPackage.InstalledStorage = GetAppStorage(streamRecv.ReadInt());
                            // LastUsedTime receives the long as it arrives, with no conversion.
                            tempPackage.LastUsedTime = streamRecv.ReadLong();
                            // Any nonzero int marks the package removable; only 0 means not
                            // removable.
                            tempPackage.IsCanRemove = (streamRecv.ReadInt() == 0 ? false : true);
                            // One fixed package name is left out of the list even when the device
                            // reports it; its record has already been read in full, so the
                            // following records stay aligned.
                            if (tempPackage != null && tempPackage.PackageName != "com.lanbetec.pcassistant")
                                container.Add(tempPackage);
                        }
                        catch (System.Exception e)
                        {
                            // Only e.Message is logged, without the record index.
                            _logger.Error("(QueryInstalledPackages) Exception:" + e.Message);
                        }
                    }
                }
                // True is returned whether all, some or none of the records decoded.
                return true;
            }

        }

        /// <summary>
        /// Fills the caller's InstalledApplication in place with the device's details for
        /// mobileApp.PackageName, using the same per-record layout as the list query. mobileApp
        /// must be non-null, since its PackageName is read to build the request; PackageName itself
        /// is then overwritten with the value the device returns.
        /// </summary>
        public bool PmQueryInstalledPackageDetail(InstalledApplication mobileApp)
        {
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request with manual disposal on every exit.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryInstalledPackageDetail)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_PM,
                    CommandId = (int)PmCommand.COMMAND_PM_INSTALLED_PACKAGE_DETAIL,
                    RecordCount = 1

                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // The package name is the only payload string, and the header declares one record
                // to match.
                protocalStream.WriteString(mobileApp.PackageName);
                protocalStream.RewritePayloadLength();

                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackageDetail)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // DefaultTimeout for the header; the payload read below uses InfiniteTimeout
                // instead.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackageDetail)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QueryInstalledPackageDetail)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_PM, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)PmCommand.COMMAND_PM_INSTALLED_PACKAGE_DETAIL, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Exactly one record and a non-empty body, since a single package is decoded.
                if ((protocalHeaderReceived.RecordCount != 1) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    _logger.Error("(QueryInstalledPackageDetail)No payload data.");
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // 4194304-byte cap before allocating the payload buffer.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(QueryInstalledPackageDetail)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                // The payload wait uses InfiniteTimeout, unlike the list query's literal 10000.
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, InfiniteTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryInstalledPackageDetail)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    // Decoding runs without a try here, so a short or malformed payload raises an
                    // exception out of this method after mobileApp has been partly filled.
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);

                    // Same field order as a record of the installed-packages list; the two
                    // decoders must change together if the device layout changes.
                    mobileApp.DisplayName = streamRecv.ReadString();
                    mobileApp.Icon = streamRecv.ReadBuffer();
                    mobileApp.PackageName = streamRecv.ReadString();
                    mobileApp.VersionName = streamRecv.ReadString();
                    mobileApp.VersionCode = streamRecv.ReadInt();
                    mobileApp.IsBuildIn = IsAppBuildIn(streamRecv.ReadByte());
                    // Timestamp read only to keep the following reads aligned.
                    streamRecv.ReadDateTime(); //time
                    mobileApp.FileSize = streamRecv.ReadInt();
                    mobileApp.FilePathOnMobile = streamRecv.ReadString();
                    string source = streamRecv.ReadString();
                    mobileApp.InstalledStorage = GetAppStorage(streamRecv.ReadInt());
                    mobileApp.LastUsedTime = streamRecv.ReadLong();
                    // Nonzero means removable, as in the list decoder.
                    mobileApp.IsCanRemove = streamRecv.ReadInt() == 0 ? false : true;
                }
                // The result is only in mobileApp; the return value just confirms the exchange and
                // decode finished.
                return true;
            }

        }

        /// <summary>
        ///     Query the size of SDCard.
        /// </summary>
        public bool SysQuerySdcardStorageInfo(StorageInfo storageInfo)
        {
            // Fills the caller's StorageInfo with the SD card's mount state, path, capacity and
            // free space. It returns true whenever a well-formed reply arrives, even for an
            // unmounted card, so callers must look at storageInfo.Mounted rather than the return
            // value alone.
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QuerySdcardStorageInfo)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_SYS,
                    CommandId = (int)SysCommand.COMMAND_SYS_QUERY_SDCARD_STORAGE_INFO,
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // The request is the header alone; no payload or record count is sent.
                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // DefaultTimeout for both the header and the payload read.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QuerySdcardStorageInfo)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_SYS, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)SysCommand.COMMAND_SYS_QUERY_SDCARD_STORAGE_INFO, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // At least one record and a non-empty body are required; only the first group of
                // four strings is decoded below even if more records are declared.
                if ((protocalHeaderReceived.RecordCount <= 0) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    _logger.Error("(SysQuerySdcardStorageInfo)Bad payload data.");
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // 4194304-byte cap on the declared length.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(SysQuerySdcardStorageInfo)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    // The reply carries four strings in order: state, mount path, capacity,
                    // available; the numbers arrive as text.
                    string state = streamRecv.ReadString();
                    string mountedPath = streamRecv.ReadString();
                    string capacity = streamRecv.ReadString();
                    string available = streamRecv.ReadString();
                    // Exact, case-sensitive comparison with "mounted"; any other state, including
                    // a differently cased one, takes the unmounted branch.
                    if ("mounted" == state)
                    {
                        storageInfo.Mounted = true;
                        storageInfo.MountedPath = mountedPath;
                        // Convert.ToUInt64 parses decimal text, so "1024" becomes 1024;
                        // non-numeric text throws FormatException and the exception leaves this
                        // method.
                        storageInfo.Capacity = Convert.ToUInt64(capacity);
                        storageInfo.Available = Convert.ToUInt64(available);
                    }
                    else
                    {
                        // Only Mounted is set; MountedPath, Capacity and Available keep whatever
                        // the caller's object already held, and the received values go only to the
                        // log.
                        storageInfo.Mounted = false;
                        _logger.Error("(QuerySdcardStorageInfo) return status " + state);
                        _logger.Error("MountedPath=" + mountedPath + ", Capacity=" + capacity + ", Available=" + available);
                    }
                }
                // True here means the exchange succeeded, not that a card is mounted.
                return true;
            }
        }

        /// <summary>
        ///     Query the size of external storage.
        /// </summary>
        public bool SysQueryAllExternalStorageInfo(List<StorageInfo> container)
        {
            // Appends one StorageInfo per mounted external volume to the caller's container,
            // without clearing it. Volumes in any other state are logged and left out, and the
            // method still returns true.
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QuerySdcardStorageInfo)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_SYS,
                    CommandId = (int)SysCommand.COMMAND_SYS_QUERY_ALL_EXTERNAL_STORAGE_INFO,//查询外部存储
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // Header-only request with no payload and no record count.
                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // DefaultTimeout for both the header and the payload.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QuerySdcardStorageInfo)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_SYS, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)SysCommand.COMMAND_SYS_QUERY_ALL_EXTERNAL_STORAGE_INFO, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // At least one record and a non-empty body; this check and the size cap below
                // return false without logging.
                if ((protocalHeaderReceived.RecordCount <= 0) || (protocalHeaderReceived.PayloadLength <= 0))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // Same 4194304-byte cap before allocation.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QuerySdcardStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    // Each record holds nine strings: state, mount path, capacity, available, then
                    // five more that are read only to reach the next record. For RecordCount 2,
                    // eighteen strings are read in total.
                    for (int i = 0; i < protocalHeaderReceived.RecordCount; ++i)
                    {
                        string state = streamRecv.ReadString();
                        string mountedPath = streamRecv.ReadString();
                        string capacity = streamRecv.ReadString();
                        string available = streamRecv.ReadString();
                        // These five reads must stay even though their values are dropped;
                        // removing one shifts every later record by one field.
                        streamRecv.ReadString();
                        streamRecv.ReadString();
                        streamRecv.ReadString();
                        streamRecv.ReadString();
                        streamRecv.ReadString();

                        // A new StorageInfo per record, so entries in the container never share an
                        // object.
                        var storageInfo = new StorageInfo();
                        // Exact match on "mounted", as in the SD card query.
                        if ("mounted" == state)
                        {
                            storageInfo.Mounted = true;
                            storageInfo.MountedPath = mountedPath;
                            // Text to number with Convert.ToUInt64; bad text throws out of the
                            // method, and entries already added for earlier records stay in the
                            // container.
                            storageInfo.Capacity = Convert.ToUInt64(capacity);
                            storageInfo.Available = Convert.ToUInt64(available);

                            // Only mounted volumes are added. Example: with two records, the first
                            // "mounted" and the second in another state, the container grows by
                            // one and the method returns true.
                            container.Add(storageInfo);
                        }
                        else
                        {
                            storageInfo.Mounted = false;
                            _logger.Error("(QuerySdcardStorageInfo) return status " + state);
                            _logger.Error("MountedPath=" + mountedPath + ", Capacity=" + capacity + ", Available=" + available);
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        ///     Query the size of memory storage.
        /// </summary>
        public bool SysQueryMemoryStorageInfo(StorageInfo storageInfo)
        {
            // Fills Capacity and Available of the caller's StorageInfo for internal memory;
            // Mounted and MountedPath are not touched.
            if (Serial == null)
                return false;

            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(QueryMemoryStorageInfo)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_SYS,
                    CommandId = (int)SysCommand.COMMAND_SYS_QUERY_INTERNAL_MEM_STORAGE_INFO,
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // Header-only request, sent as a single buffer.
                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, DefaultTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(QueryMemoryStorageInfo)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // DefaultTimeout for both the header and the payload.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryMemoryStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(QueryMemoryStorageInfo)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // The reply must come from the system module that was addressed.
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_SYS, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // The command id must echo the internal-memory query.
                if (!protocalHeaderReceived.CheckCommand((int)SysCommand.COMMAND_SYS_QUERY_INTERNAL_MEM_STORAGE_INFO, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // The same two conditions as elsewhere, tested in the other order: a non-empty
                // body and at least one record.
                if ((protocalHeaderReceived.PayloadLength <= 0) || (protocalHeaderReceived.RecordCount <= 0))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // 4194304-byte cap on the declared length.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    _logger.Error("(QueryMemoryStorageInfo)Too large payload data. " + protocalHeaderReceived.PayloadLength);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, DefaultTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(QueryMemoryStorageInfo)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding.
                m_sendReceiveSocket.Dispose();

                //解析接收返回值
                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    // Two strings, capacity then available, both as decimal text.
                    string capacity = streamRecv.ReadString();
                    string available = streamRecv.ReadString();
                    // Non-numeric text makes Convert.ToUInt64 throw; if capacity parses but
                    // available does not, Capacity has already been updated when the exception
                    // leaves.
                    storageInfo.Capacity = Convert.ToUInt64(capacity);
                    storageInfo.Available = Convert.ToUInt64(available);
                }
                // This reply has no state field, so true means both numbers were stored.
                return true;
            }
        }

        /// <summary>
        ///     对手机内置外置存储卡进行格式化(清除)
        /// </summary>
        public bool SysFlashDevice(List<string> paths)
        {
            // Sends the system module's COMMAND_SYS_EXEC_DD request with one record per entry in
            // paths. It succeeds only when the device answers with the exact string "OK". The
            // send, header read and payload read all use MiddleTimeout.
            if (Serial == null)
                return false;
            int socketError;
            var bytesSent = 0;
            var bytesReceived = 0;

            // Fresh socket per request, disposed by hand on every return.
            var m_sendReceiveSocket = new EventSocket();
            if (!m_sendReceiveSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(FlashDevice)EventSocket Connect failed.");
                m_sendReceiveSocket.Dispose();
                return false;
            }

            //
            // step1. 发送数据
            // 发送简易包头＋payload
            //
            using (var protocalStream = new ProtocalStream())
            {
                //
                // 发送命令到Mobile
                //
                var protocalHeader = new ProtocalHeader
                {
                    ModuleId = (int)Module.MODULE_SYS,
                    CommandId = (int)SysCommand.COMMAND_SYS_EXEC_DD,
                    RecordCount = paths.Count,
                };

                //发送消息头
                protocalHeader.WriteToProtocalStream(protocalStream);

                // Each path is written as its own string, in list order, matching RecordCount =
                // paths.Count; an empty list sends zero records and no strings, and the outcome is
                // left to the device's reply.
                foreach (string path in paths)
                {
                    protocalStream.WriteString(path);
                }

                protocalStream.RewritePayloadLength();//长度重写

                // Header and all path strings go out together in one Send2 call.
                byte[] sendBuff = protocalStream.ReadRaw();
                socketError = m_sendReceiveSocket.Send2(sendBuff, 0,
                    sendBuff.Length, MiddleTimeout, ref bytesSent);
                if (socketError != 0)
                {
                    _logger.Error("(FlashDevice)EventSocket Send2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
            }

            //
            // step2. 接收数据
            // 接收包头+RealPayload
            //
            {
                //  接收响应包头.
                byte[] recvPayload = new byte[15];
                // MiddleTimeout for the header wait, matching the send.
                socketError = m_sendReceiveSocket.Receive2(recvPayload, 0,
                    recvPayload.Length, MiddleTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(FlashDevice)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查包头
                ProtocalHeader protocalHeaderReceived = null;
                try
                {
                    protocalHeaderReceived = new ProtocalHeader(recvPayload);
                }
                catch (Exception e)
                {
                    _logger.Error("(FlashDevice)Create ProtocalHeader failed. " + e.Message);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                //检查ModuleID
                if (!protocalHeaderReceived.CheckModule((int)Module.MODULE_SYS, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                //检查CommandID
                if (!protocalHeaderReceived.CheckCommand((int)SysCommand.COMMAND_SYS_EXEC_DD, _logger))
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // At least one record and a non-empty body; this check and the size cap below
                // return false without logging.
                if (protocalHeaderReceived.RecordCount <= 0 || protocalHeaderReceived.PayloadLength <= 0)
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                // 4194304-byte cap before the payload buffer is allocated.
                if (protocalHeaderReceived.PayloadLength > 4194304)
                {
                    m_sendReceiveSocket.Dispose();
                    return false;
                }

                byte[] realPayload = new byte[protocalHeaderReceived.PayloadLength];
                // MiddleTimeout for the payload as well.
                socketError = m_sendReceiveSocket.Receive2(realPayload, 0, realPayload.Length, MiddleTimeout, ref bytesReceived);
                if (socketError != 0)
                {
                    _logger.Error("(FlashDevice)EventSocket Receive2 failed. " + socketError);
                    m_sendReceiveSocket.Dispose();
                    return false;
                }
                // Released before decoding.
                m_sendReceiveSocket.Dispose();

                using (var streamRecv = new ProtocalStream())
                {
                    streamRecv.WriteRaw(realPayload, 0, realPayload.Length);
                    // Only the first string of the reply is read, whatever RecordCount declared.
                    var returnString = streamRecv.ReadString();
                    // Exact, case-sensitive comparison; "ok" or "OK " counts as failure and is
                    // logged.
                    if (returnString != "OK")
                    {
                        _logger.Error("(FlashDevice)EventSocket Receive2 received_string:. " + returnString);
                        return false;
                    }
                }
                // True only after the device answered "OK".
                return true;
            }
        }
    }
}
