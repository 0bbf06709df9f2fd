/*
 * Runs an OTA information query and file-system commands on the phone over a request/response
 * socket protocol, opening a fresh EventSocket to IP and LocalPort for each call. Every method
 * follows the same sequence: refuse when Serial is null, connect, write a ProtocalHeader plus any
 * records into a ProtocalStream, send it, and read a 15-byte reply header. The header's module and
 * command must echo the request, and its payload length must lie from 1 to 4194304 bytes. The
 * payload is then received and decoded by writing it back into a ProtocalStream and reading the
 * fields in protocol order. Import then streams the local file on the same socket, and copy keeps
 * reading progress replies until the phone stops reporting status 2.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.IO;
using Elvidor.Sockets;
using log4net;

namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 手机连接对象的抽象类，实现一些共用方法
    /// </summary>
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        #region 继承IPhoneConnection
        /// <summary>
        /// Asks the phone for its OTA information with a header-only request and returns the seven
        /// reply fields through out parameters. It returns true only when the whole exchange
        /// succeeds. On every false return the outs keep the defaults assigned first: 0, false and
        /// null strings.
        /// </summary>
        public virtual bool SysQueryOtaInfo(out int otaAppVersion, out bool permission,out string reqeustBetaV2, out string reqeustMode, out string otaVersion, out string reqeustBetaV1, out string reqeustAccount)
        {
            otaAppVersion = 0;
            permission = false;
            reqeustBetaV2 = null;
            reqeustMode = null;
            otaVersion = null;
            reqeustBetaV1 = null;
            reqeustAccount = null;

            // Serial only acts as a gate in this method: without it no connection is attempted,
            // and false is returned with the default outputs.
            if (this.Serial == null) return false;

            //准备需要的一些变量
            int sendTimes = 0;
            // The same counters are handed by reference to each Send2 and Receive2 call of this
            // exchange. status is 0 after a successful call, and any other value is treated as
            // failure.
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            // Each call opens its own connection and disposes it on every return path below,
            // failures included, so nothing is left open between calls.
            if (!evtSocket.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(SysQueryOtaInfo)EventSocket Connect failed.");
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            var header = new ProtocalHeader { ModuleId = (int)ModuleDef.SYSTEM, CommandId = (int)Protocal_System.REQ_QUERY_OTA_INFO };
            // The request carries only the header: no records are written and RewritePayloadLength
            // is not called, unlike the file-system requests that append records after the header.
            using (var data = new ProtocalStream())
            {
                header.WriteToProtocalStream(data);

                // ReadRaw yields the bytes written so far, which are exactly what goes on the
                // wire.
                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, DefaultTimeout, ref sendTimes);
                // This query uses DefaultTimeout, while the file-system exchanges below use
                // LongTimeout.
                if (status != 0)
                {
                    _logger.Error("(SysQueryOtaInfo)EventSocket Send2 failed. " + status);
                    evtSocket.Dispose();
                    return false;
                }
            }

            // Every reply starts with a fixed 15-byte header, read in full first so that its
            // payload length tells how many more bytes to wait for.
            byte[] buf = new byte[15];
            status = evtSocket.Receive2(buf, 0, buf.Length, DefaultTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(SysQueryOtaInfo)EventSocket Receive2 failed. " + status);
                evtSocket.Dispose();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                // Parsing can throw on malformed bytes; that is turned into a logged false return
                // rather than an exception to the caller.
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(SysQueryOtaInfo)Create ProtocalHeader failed. " + e.Message);
                evtSocket.Dispose();
                return false;
            }

            // CheckModule and CheckCommand receive the logger so they can report a mismatch
            // themselves; this method only disposes the socket and returns false.
            if (false == recvHeader.CheckModule((int)ModuleDef.SYSTEM, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_System.REQ_QUERY_OTA_INFO, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            // This reply needs at least one record and a non-empty payload because seven fields
            // are decoded from it; the file-system methods check only the payload length.
            if (recvHeader.RecordCount <= 0 || recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(SysQueryOtaInfo)No payload data.");
                evtSocket.Dispose();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(SysQueryOtaInfo)Too large payload data. " + recvHeader.PayloadLength);
                evtSocket.Dispose();
                return false;
            }

            // The buffer is sized from the header only after both bounds pass, so at most 4194304
            // bytes are allocated; a header announcing 120 bytes makes Receive2 wait for exactly
            // 120 more.
            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, DefaultTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(QueryOtaVersion)EventSocket Receive2 failed. " + status);
                evtSocket.Dispose();
                return false;
            }
            // The socket is released before decoding because no more traffic is expected; decoding
            // works only on the local buffer.
            evtSocket.Dispose();


            using (var data = new ProtocalStream())
            {
                // Replies are decoded by writing the payload into a fresh ProtocalStream and
                // reading it back, so the reads must follow the phone's field order: an int, a
                // bool, then five strings.
                data.WriteRaw(buf, 0, buf.Length);
                otaAppVersion = data.ReadInt();
                permission = data.ReadBool();
                reqeustBetaV2 = data.ReadString();
                reqeustMode = data.ReadString();
                otaVersion = data.ReadString();
                reqeustBetaV1 = data.ReadString();
                reqeustAccount = data.ReadString();
                // Returning inside the using block still disposes the stream.
                return true;
            }
        }

        /// <summary>
        /// 导入文件，将指定的文件内容复制到指定的目录下（若目标文件不存在，则创建它）
        /// !!注意：TcpClient，ye sok.Send（）方法，实际上不是完全立即返回的，因为操作系统要复制一次数据包（从
        /// 缓冲区到内核区），所以数据包很大时，ce sok.Send（）方法，感觉要过一段时间才返回，所以底层操作系统
        /// 复制的过程决定了执行时间不能太小，不然很可能导致操作系统还没来得及复制，而Send方法就返回了，起码5秒
        /// 是有保证的，其他文件导入代码也类似，该注释就不重复了
        /// </summary>
        /// <param name="localPath">要导入的本地文件路径</param>
        /// <param name="remotePath">目标文件路径</param>
        /// <param name="errorMessage">出错信息</param>
        /// <returns>成功导入返回true</returns>
        public bool FsImportFile2(string localPath, string remotePath, long size, AdbFileTransportCallback progress, out string errorMessage)
        {
            // Sends a put request describing remotePath and the local file's size, waits for the
            // phone to echo the path, then streams the raw file content on the same connection in
            // 8192-byte chunks. errorMessage stays empty when the reply fails the module or
            // command check or the user cancels, so callers should rely on the return value.
            errorMessage = "";

            //若序列号为空，则直接返回失败
            if (this.Serial == null)
            {
                _logger.Error("(ImportFile)Serial is null ");
                errorMessage = "Serial is null";
                return false;
            }

            //打开本地文件
            FileStream localFile = null;
            try
            {
                // The local file is opened before connecting so that a missing or locked file
                // fails without touching the network; from here on, each failure path closes the
                // file as well as the socket.
                localFile = new FileStream(localPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                _logger.Error("(ImportFile)Open local file failed. " + e.Message);
                errorMessage = "导入文件失败：" + "遇到未知错误";
                return false;
            }

            // The size announced to the phone comes from the opened file's Length, and it is also
            // the total handed to the progress callback.
            long totalSize = localFile.Length;

            //准备需要的一些变量
            int sendTimes = 0;
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            if (!evtSocket.Connect(IP, LocalPort))
            {
                _logger.Error("(ImportFile)EventSocket Connect failed.");
                errorMessage = "导入文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            using (var data = new ProtocalStream())
            {
                // RecordCount 1 matches the single file record appended next: path, size,
                // timestamp, type and an extra string.
                new ProtocalHeader { ModuleId = (int)ModuleDef.FILE_SYSTEM, CommandId = (int)Protocal_FileSystem.REQ_FS_PUT, RecordCount = 1 }.WriteToProtocalStream(data);

                //在数据负载段中加上要导入的文件的相对路径和文件信息
                data.WriteString(remotePath);
                data.WriteLong(totalSize);
                data.WriteDateTime(DateTime.Now);
                data.WriteLong((long)EFileType.TYPE_32); //TYPE_32 = 普通文件，不改变现有协议，保证兼容
                data.WriteString(null); //暂时不用，传空字符串过去

                // RewritePayloadLength updates the header's length field to cover the records just
                // written. It must run after the last write and before ReadRaw, otherwise the
                // bytes sent would carry a stale length.
                data.RewritePayloadLength();

                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, LongTimeout, ref sendTimes);
                if (status != 0)
                {
                    _logger.Error("(ImportFile)EventSocket Send2 failed. " + status);
                    errorMessage = "导入文件失败：" + "遇到未知错误";
                    evtSocket.Dispose();
                    localFile.Close();
                    return false;
                }
            }

            byte[] buf = new byte[15];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(ImportFile)EventSocket Receive2 failed. " + status);
                errorMessage = "导入文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(ImportFile)Create ProtocalHeader failed. " + e.Message);
                errorMessage = "导入文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
            {
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_PUT, _logger))
            {
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            // Any non-empty payload passes here; its first string is then compared with the
            // requested path.
            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(ImportFile)Bad response length " + recvHeader.TotalLength);
                errorMessage = "导入文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(ImportFile)Too large payload data. " + recvHeader.PayloadLength);
                // Only an oversized payload is reported to the user as a data-transfer error; the
                // other failures say an unknown error occurred.
                errorMessage = "导入文件失败：" + "数据传输错误";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(ImportFile)EventSocket Receive2 failed. " + status);
                errorMessage = "导入文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            string retfileNameDest = "";
            using (var data = new ProtocalStream())
            {
                data.WriteRaw(buf, 0, buf.Length);
                // Only the leading string of the reply is read; any further fields are ignored.
                retfileNameDest = data.ReadString();
            }

            //为什么response.file_name和cmd.file_name不一样?
            if (retfileNameDest != remotePath)
            {
                _logger.Error("(ImportFile)Bad response status. remoteDestPath= " + remotePath);
                _logger.Error("(ImportFile)Bad response status. retfileNameDest=" + retfileNameDest);
                // A different path coming back stops the import before any file data is sent.
                errorMessage = "导入文件失败：" + "导入的文件的路径和实际导入的路径不一致";
                evtSocket.Dispose();
                localFile.Close();
                return false;
            }

            // totalSent counts bytes already handed to the socket. n is the count returned by the
            // last Read, which can be below 8192 for the final chunk.
            long totalSent = 0;
            buf = new byte[8192];
            int n;

            // !!Note that there is no need for asynchronous network calls; .Write will block until send blocks
            while (0 < (n = localFile.Read(buf, 0, 8192)))
            {
                // The callback with false is consulted only when a callback was given and
                // PhoneModuleInterface.GetOpenedConnection() returns null. A false answer stops
                // the transfer before this chunk is sent.
                if (PhoneModuleInterface.GetOpenedConnection() == null && progress != null && !progress(totalSize, totalSent, false))
                {
                    evtSocket.Dispose();
                    localFile.Close();
                    _logger.Debug("(ImportFile)ImportFile: User canceled");
                    return false;
                }
                try
                {
                    // Each chunk gets a fixed 30000 timeout rather than LongTimeout, and both an
                    // exception from Send2 and a non-zero status end the import.
                    status = evtSocket.Send2(buf, 0, n, 30000, ref sendTimes);
                }
                catch (Exception e)
                {
                    _logger.Error("(ImportFile)EventSocket Send2 failed. " + e.Message);
                    errorMessage = "导入文件失败：遇到未知错误";
                    evtSocket.Dispose();
                    localFile.Close();
                    return false;
                }

                if (status != 0)
                {
                    _logger.Error("(ImportFile)EventSocket Send2 failed. " + status);
                    errorMessage = "导入文件失败：遇到未知错误";
                    evtSocket.Dispose();
                    localFile.Close();
                    return false;
                }

                totalSent += n;

                // After each successful chunk the callback receives the running total and true;
                // returning false cancels the rest of the transfer.
                if (progress != null && !progress(totalSize, totalSent, true))
                {
                    evtSocket.Dispose();
                    localFile.Close();
                    _logger.Error("(ImportFile)ImportFile: User canceled");
                    return false;
                }
            }

            // No confirmation reply is read after the last chunk: success means the whole file was
            // handed to Send2 without error.
            localFile.Close();
            evtSocket.Dispose();

            return true;
        }

        /// <summary>
        /// 删除指定的文件或目录及其子目录和文件（如果远程路径存在）
        /// </summary>
        /// <param name="remotePath">远程文件或目录路径</param>
        /// <param name="errorMessage">出错信息</param>
        /// <returns>成功删除返回true</returns>
        public bool FsRemoveFile2(string remotePath, bool isDirectory, out string errorMessage)
        {
            // Sends a delete request for one path and succeeds only when the phone echoes that
            // same path back. A module or command mismatch returns false with errorMessage left
            // empty.
            errorMessage = "";
            if (this.Serial == null)
            {
                errorMessage = "Serial is null.";
                return false;
            }

            //准备需要的一些变量
            int sendTimes = 0;
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            if (!evtSocket.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(DeleleFile)EventSocket Connect failed.");
                errorMessage = "删除文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            using (var data = new ProtocalStream())
            {
                // The request has one record: the path, a size of 0, the current time, 16 for a
                // directory or 32 otherwise, and a null extra string. This is the same layout the
                // put request uses.
                new ProtocalHeader { ModuleId = (int)ModuleDef.FILE_SYSTEM, CommandId = (int)Protocal_FileSystem.REQ_FS_DELETE, RecordCount = 1 }.WriteToProtocalStream(data);


                data.WriteString(remotePath);
                data.WriteLong(0); // totalSize
                data.WriteDateTime(DateTime.Now);
                data.WriteLong(isDirectory ? 16 : 32); //protocal.fs.EFileType
                data.WriteString(null); //暂时没用，传空字符串即可

                data.RewritePayloadLength();

                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, LongTimeout, ref sendTimes);
                if (status != 0)
                {
                    _logger.Error("(DeleleFile)EventSocket Send2 failed. " + status);
                    errorMessage = "删除文件失败：" + "遇到未知错误";
                    evtSocket.Dispose();
                    return false;
                }
            }
            byte[] buf = new byte[15];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(DeleleFile)EventSocket Receive2 failed. " + status);
                errorMessage = "删除文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(DeleleFile)Create ProtocalHeader failed. " + e.Message);
                errorMessage = "删除文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_DELETE, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(DeleleFile)Bad response length " + recvHeader.TotalLength);
                errorMessage = "删除文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(DeleleFile)Too large payload data. " + recvHeader.PayloadLength);
                errorMessage = "删除文件失败：" + "数据传输错误";
                evtSocket.Dispose();
                return false;
            }

            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(DeleleFile)EventSocket Receive2 failed. " + status);
                errorMessage = "删除文件失败：" + "遇到未知错误";
                evtSocket.Dispose();
                return false;
            }

            // The socket is disposed as soon as the payload is in, before the path comparison, so
            // that comparison's failure path has nothing left to release.
            evtSocket.Dispose();

            string retfileNameDest = "";
            using (var data = new ProtocalStream())
            {
                data.WriteRaw(buf, 0, buf.Length);
                retfileNameDest = data.ReadString();
            }

            // The check is plain string equality, so a reply naming any other path counts as
            // failure even though the exchange itself succeeded.
            if (retfileNameDest != remotePath)
            {
                _logger.Error("(DeleleFile)Bad response status. remoteDestPath= " + remotePath);
                _logger.Error("(DeleleFile)Bad response status. retfileNameDest=" + retfileNameDest);
                errorMessage = "(DeleleFile)删除文件失败：删除的文件与实际删除的文件不一致.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// 移动手机文件或目录（静默）
        /// </summary>
        /// <param name="remoteSourcePath">源文件或目录路径</param>
        /// <param name="remoteDestPath">目标路径</param>
        /// <param name="isDirectory">如果为目录，则为true</param>
        /// <returns>成功移动返回true</returns>
        public bool FsMoveFile2(string remoteSourcePath, string remoteDestPath, bool isDirectory)
        {
            // Sends a move request with a source record and a destination record, and succeeds
            // when the phone echoes the destination path. It has no errorMessage output; a null
            // Serial returns false without logging, and other reasons are only written to the log.
            if (this.Serial == null)
            {
                return false;
            }
            //准备需要的一些变量
            int sendTimes = 0;
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            if (!evtSocket.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(MoveFile)EventSocket Connect failed.");
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            using (var data = new ProtocalStream())
            {
                // RecordCount 2 matches the two records that follow. Both records use the same
                // isDirectory type, a size of 0 and the current time.
                new ProtocalHeader { ModuleId = (int)ModuleDef.FILE_SYSTEM, CommandId = (int)Protocal_FileSystem.REQ_FS_MOVE, RecordCount = 2 }.WriteToProtocalStream(data);



                data.WriteString(remoteSourcePath);
                data.WriteLong(0); // totalSize
                data.WriteDateTime(DateTime.Now);
                data.WriteLong(isDirectory ? 16 : 32); //protocal.fs.EFileType
                data.WriteString(null); //暂时没用，传空字符串即可

                // The destination record follows the source, and this order is what tells the two
                // paths apart.
                data.WriteString(remoteDestPath);
                data.WriteLong(0); // totalSize
                data.WriteDateTime(DateTime.Now);
                data.WriteLong(isDirectory ? 16 : 32); //protocal.fs.EFileType
                data.WriteString(null); //暂时没用，传空字符串即可

                data.RewritePayloadLength();

                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, LongTimeout, ref sendTimes);
                if (status != 0)
                {
                    _logger.Error("(MoveFile)EventSocket Send2 failed. " + status);
                    evtSocket.Dispose();
                    return false;
                }
            }
            byte[] buf = new byte[15];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(MoveFile)EventSocket Receive2 failed. " + status);
                evtSocket.Dispose();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(MoveFile)Create ProtocalHeader failed. " + e.Message);
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_MOVE, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(MoveFile)Bad response length " + recvHeader.TotalLength);
                evtSocket.Dispose();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(MoveFile)Too large payload data. " + recvHeader.PayloadLength);
                evtSocket.Dispose();
                return false;
            }

            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(MoveFile)EventSocket Receive2 failed. " + status);
                evtSocket.Dispose();
                return false;
            }

            evtSocket.Dispose();

            string retfileNameDest = "";
            using (var data = new ProtocalStream())
            {
                data.WriteRaw(buf, 0, buf.Length);
                retfileNameDest = data.ReadString();
            }

            // Only the destination path is compared with the reply.
            if (retfileNameDest != remoteDestPath)
            {
                _logger.Error("(MoveFile)Bad response status. remoteDestPath= " + remoteDestPath);
                _logger.Error("(MoveFile)Bad response status. retfileNameDest=" + retfileNameDest);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 复制手机文件或目录（静默）
        /// </summary>
        /// <param name="remoteSourcePath">源文件或目录路径</param>
        /// <param name="remoteDestPath">目标路径</param>
        /// <param name="isDirectory">如果为目录，则为true</param>
        /// <returns>成功复制返回true</returns>
        public bool FsCopyFile2(string remoteSourcePath, string remoteDestPath, long totalSize, bool isDirectory, out string errorMessage, AdbFileTransportCallback progress)
        {
            // Starts a copy on the phone and follows its progress. After an initial reply with
            // status 2, the phone keeps sending progress messages on the same connection until a
            // status other than 2 arrives. Statuses 0, 3 and 4 fail with their own messages, and
            // any other non-2 status ends the loop with success.
            errorMessage = "";
            if (this.Serial == null)
            {
                errorMessage = "Serial is null.";
                return false;
            }
            //准备需要的一些变量
            int sendTimes = 0;
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            if (!evtSocket.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(CopyFile)EventSocket Connect failed.");
                errorMessage = "复制失败: " + "遇到未知错误 ";
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            using (var data = new ProtocalStream())
            {
                // Unlike move, the two records here are bare path strings, with no size, time or
                // type fields.
                new ProtocalHeader { ModuleId = (int)ModuleDef.FILE_SYSTEM, CommandId = (int)Protocal_FileSystem.REQ_FS_COPY, RecordCount = 2 }.WriteToProtocalStream(data);


                data.WriteString(remoteSourcePath);

                data.WriteString(remoteDestPath);

                data.RewritePayloadLength();

                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, LongTimeout, ref sendTimes);
                if (status != 0)
                {
                    _logger.Error("(CopyFile)EventSocket frist Send2 failed. " + status);
                    errorMessage = "复制失败: " + "遇到未知错误 ";
                    evtSocket.Dispose();
                    return false;
                }
            }

            byte[] buf = new byte[15];
            // The first reply header is awaited with InfiniteTimeout, while every later receive
            // uses LongTimeout.
            status = evtSocket.Receive2(buf, 0, buf.Length, InfiniteTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(CopyFile)EventSocket frist Receive2 failed. " + status);
                errorMessage = "复制失败: " + "遇到未知错误 ";
                evtSocket.Dispose();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(CopyFile)Create ProtocalHeader failed. " + e.Message);
                errorMessage = "复制失败: " + "遇到未知错误 ";
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_COPY, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(CopyFile)Bad response length " + recvHeader.TotalLength);
                errorMessage = "复制失败: " + "遇到未知错误 ";
                evtSocket.Dispose();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(CopyFile)Too large payload data. " + recvHeader.PayloadLength);
                errorMessage = "复制失败: " + "数据传输错误 ";
                evtSocket.Dispose();
                return false;
            }

            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(CopyFile)EventSocket frist Receive2 body failed. " + status);
                errorMessage = "复制失败: " + "遇到未知错误 ";
                evtSocket.Dispose();
                return false;
            }

            string retfileNameDest = "";
            int copyStatus;
            using (var data = new ProtocalStream())
            {
                data.WriteRaw(buf, 0, buf.Length);
                // The reply layout is a path string, a long and a status byte. The long is read
                // only to reach the byte, and the path is not compared with the request here.
                retfileNameDest = data.ReadString();
                data.ReadLong();
                copyStatus = data.ReadByte();
            }

            // Any value other than 2 in the first reply fails at once, including values that would
            // count as completion inside the loop.
            if (copyStatus != 2)
            {
                _logger.Error("(CopyFile)Bad response status. remoteDestPath= " + remoteDestPath);
                _logger.Error("(CopyFile)Bad response status. retfileNameDest=" + retfileNameDest);
                errorMessage = "复制失败: " + "遇到未知错误 " + copyStatus.ToString();
                evtSocket.Dispose();
                return false;
            }

            // finishedSize holds the cumulative count from the latest message and lastFinishedSize
            // the one before it, so their difference is the growth since the previous message.
            bool finished = false;
            long finishedSize = 0;
            long lastFinishedSize = 0;
            while (!finished)
            {
                // As in import, the callback with false is consulted only when a callback was
                // given and GetOpenedConnection() returns null.
                if (PhoneModuleInterface.GetOpenedConnection() == null && progress != null && !progress(totalSize, finishedSize, false))
                {
                    evtSocket.Dispose();
                    _logger.Debug("(ImportFile)PutFile: User canceled");
                    return false;
                }

                // Each progress message is a complete header-plus-payload reply, validated the
                // same way as the first one.
                buf = new byte[15];
                status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
                if (status != 0)
                {
                    _logger.Error("(CopyFile)EventSocket second Receive2 header failed. " + status);
                    errorMessage = "复制失败: " + "遇到未知错误 ";
                    evtSocket.Dispose();
                    return false;
                }

                recvHeader = null;
                try
                {
                    recvHeader = new ProtocalHeader(buf);
                }
                catch (Exception e)
                {
                    _logger.Error("(CopyFile)Create ProtocalHeader failed. " + e.Message);
                    errorMessage = "复制失败: " + "遇到未知错误 ";
                    evtSocket.Dispose();
                    return false;
                }

                if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
                {
                    evtSocket.Dispose();
                    return false;
                }

                if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_COPY, _logger))
                {
                    evtSocket.Dispose();
                    return false;
                }

                if (recvHeader.PayloadLength <= 0)
                {
                    _logger.Error("(CopyFile) Second reveived Bad response 2. length " + recvHeader.TotalLength);
                    errorMessage = "复制失败: " + "遇到未知错误 ";
                    evtSocket.Dispose();
                    return false;
                }

                //检查有效长度，最大支持4MB的业务数据
                if (recvHeader.PayloadLength > 4194304)
                {
                    _logger.Error("(CopyFile)Too large payload data. " + recvHeader.PayloadLength);
                    errorMessage = "复制失败: " + "数据传输错误 ";
                    evtSocket.Dispose();
                    return false;
                }

                buf = new byte[recvHeader.PayloadLength];
                status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
                if (status != 0)
                {
                    _logger.Error("(CopyFile) EventSocket Second Receive2 body failed. " + status);
                    errorMessage = "复制失败: " + "遇到未知错误 ";
                    evtSocket.Dispose();
                    return false;
                }

                using (var data = new ProtocalStream())
                {
                    data.WriteRaw(buf, 0, buf.Length);
                    retfileNameDest = data.ReadString();
                    finishedSize = data.ReadLong();
                    copyStatus = data.ReadByte();
                    // The callback receives the increment, not the running total: reported sizes
                    // of 1000, 3000 and 3000 yield 1000, 2000 and 0. It runs before the status is
                    // inspected, so the final message is reported too, even one carrying an error
                    // status.
                    if (progress != null && !progress(totalSize, finishedSize - lastFinishedSize, true))
                    {
                        evtSocket.Dispose();
                        _logger.Debug("(CopyFile)PutFile: User canceled");
                        return false;
                    }
                    lastFinishedSize = finishedSize;
                }

                // The end of the loop is decided first. The checks below then turn statuses 0, 3
                // and 4 into a false return, so only other non-2 statuses reach the success return
                // after the loop.
                if (copyStatus != 2 /*protocal.fs.ECopyStatus.CS_NEXTWAIT*/)//当次复制完成
                {
                    finished = true;
                }

                if (copyStatus == 0 /*protocal.fs.ECopyStatus.CS_ERROR*/)
                {
                    errorMessage = "复制失败: " + "遇到未知错误";
                    evtSocket.Dispose();
                    return false;
                }

                if (copyStatus == 3 /*protocal.fs.ECopyStatus.CS_NOSPACE */)
                {
                    errorMessage = "复制失败: " + "手机存储空间不足";
                    evtSocket.Dispose();
                    return false;
                }

                if (copyStatus == 4 /*protocal.fs.ECopyStatus.CS_ILLEGAL */)
                {
                    errorMessage = "复制失败: " + "请求参数无效";
                    evtSocket.Dispose();
                    return false;
                }

                // Logged on each pass with status 2 and once for a successful final status.
                _logger.Info("(CopyFile) copyStatus:" + copyStatus.ToString());
            }

            // The connection stays open for the whole progress loop and is released only after the
            // final status is in.
            evtSocket.Dispose();
            return true;
        }

        /// <summary>
        /// 创建目录
        /// </summary>
        /// <param name="remoteDestPath">目标路径</param>
        /// <param name="isDirectory">如果为目录，则为true</param>
        /// <returns>成功创建返回true</returns>
        public bool FsCreateFile2(string remoteDestPath, bool isDirectory, out string errorMessage)
        {
            // Sends a make-directory request for one path and succeeds when the phone echoes it
            // back. Here errorMessage carries technical text, including the socket status code,
            // rather than the user-facing wording of the other methods. It stays empty on a module
            // or command mismatch.
            errorMessage = "";
            if (this.Serial == null)
            {
                errorMessage = "Serial is null.";
                return false;
            }
            //准备需要的一些变量
            int sendTimes = 0;
            int recvTimes = 0;
            int status = 0;

            //Connect to the Server
            EventSocket evtSocket = new EventSocket();
            if (!evtSocket.Connect(this.IP, this.LocalPort))
            {
                _logger.Error("(CreateFile)EventSocket Connect failed.");
                errorMessage = "EventSocket Connect failed.";
                evtSocket.Dispose();
                return false;
            }

            //创建请求数据包
            using (var data = new ProtocalStream())
            {
                // The command is REQ_FS_MKDIR whatever isDirectory is; the flag only selects 16 or
                // 32 for the record's type field.
                new ProtocalHeader { ModuleId = (int)ModuleDef.FILE_SYSTEM, CommandId = (int)Protocal_FileSystem.REQ_FS_MKDIR, RecordCount = 1 }.WriteToProtocalStream(data);

                data.WriteString(remoteDestPath);
                data.WriteLong(0); // totalSize
                data.WriteDateTime(DateTime.Now);
                data.WriteLong(isDirectory ? 16 : 32); //protocal.fs.EFileType
                data.WriteString(null); //暂时没用，传空字符串即可

                data.RewritePayloadLength();

                byte[] dataBytes = data.ReadRaw();

                //发送请求包
                status = evtSocket.Send2(dataBytes, 0, dataBytes.Length, LongTimeout, ref sendTimes);
                if (status != 0)
                {
                    _logger.Error("(CreateFile)EventSocket Send2 failed. " + status);
                    errorMessage = "(CreateFile)EventSocket Send2 failed. " + status;
                    evtSocket.Dispose();
                    return false;
                }
            }

            byte[] buf = new byte[15];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(CreateFile)EventSocket Receive2 failed. " + status);
                errorMessage = "(CreateFile)EventSocket Receive2 failed. " + status;
                evtSocket.Dispose();
                return false;
            }

            ProtocalHeader recvHeader = null;
            try
            {
                recvHeader = new ProtocalHeader(buf);
            }
            catch (Exception e)
            {
                _logger.Error("(CreateFile)Create ProtocalHeader failed. " + e.Message);
                errorMessage = "(CreateFile)Create ProtocalHeader failed. " + e.Message;
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckModule((int)ModuleDef.FILE_SYSTEM, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (false == recvHeader.CheckCommand((int)Protocal_FileSystem.REQ_FS_MKDIR, _logger))
            {
                evtSocket.Dispose();
                return false;
            }

            if (recvHeader.PayloadLength <= 0)
            {
                _logger.Error("(CreateFile)Bad response length " + recvHeader.TotalLength);
                errorMessage = "(CreateFile)Bad response length " + recvHeader.TotalLength;
                evtSocket.Dispose();
                return false;
            }

            //检查有效长度，最大支持4MB的业务数据
            if (recvHeader.PayloadLength > 4194304)
            {
                _logger.Error("(CreateFile)Too large payload data. " + recvHeader.PayloadLength);
                errorMessage = "(CreateFile)Too large payload data. " + recvHeader.PayloadLength;
                evtSocket.Dispose();
                return false;
            }

            buf = new byte[recvHeader.PayloadLength];
            status = evtSocket.Receive2(buf, 0, buf.Length, LongTimeout, ref recvTimes);
            if (status != 0)
            {
                _logger.Error("(CreateFile)EventSocket Receive2 failed. " + status);
                errorMessage = "(CreateFile)EventSocket Receive2 failed.";
                evtSocket.Dispose();
                return false;
            }

            evtSocket.Dispose();

            string retfileNameDest = "";
            using (var data = new ProtocalStream())
            {
                data.WriteRaw(buf, 0, buf.Length);
                retfileNameDest = data.ReadString();
            }

            // As with delete, this equality check alone decides the result once the exchange has
            // succeeded.
            if (retfileNameDest != remoteDestPath)
            {
                _logger.Error("(CreateFile)Bad response status. remoteDestPath= " + remoteDestPath);
                _logger.Error("(CreateFile)Bad response status. retfileNameDest=" + retfileNameDest);
                errorMessage = "(CreateFile)Bad response status.";
                return false;
            }

            return true;
        }
        #endregion
    }

}
