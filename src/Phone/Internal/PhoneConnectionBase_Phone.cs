/*
 * Runs single request/response exchanges with a phone over a fresh EventSocket for photo listing,
 * thumbnail fetch, delete, import and update, and for listing contact groups. Each method returns
 * false at once when Serial is null, then connects to IP and LocalPort, builds a request from a
 * ProtocalHeader plus optional record fields, reads a fixed 15-byte response header, checks its
 * module and command, bounds the payload length, then receives the payload. The socket is disposed
 * before the payload is parsed, so parsing works only on the local byte array. Photo records share
 * one field order on the wire, used both when reading and when writing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvidor.Backup;
using Elvidor.Sockets;
using Elvidor.Statis;
using System.Diagnostics;
using ModuleInterface = Elvidor.Statis.ModuleInterface;

namespace Elvidor.Phone.Internal
{
    public abstract partial class PhoneConnectionBase : IPhoneConnection
    {
        #region 图片管理

        /// <summary>
        /// Appends every photo the phone reports to container, then reorders the whole container
        /// and reports counts through ModuleInterface. Returns true also when the phone reports
        /// zero records, leaving container untouched in that case.
        /// </summary>
        public bool MmLoadPhotoList(List<Photo> container)
        {
            // Without a Serial no socket is created and the caller simply gets false.
            if (null == Serial) { return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            // Each call opens its own socket and disposes it before every return below, so no
            // connection state is shared between calls.
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadPhotoList)EventSocket Connect failed.");
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 1)EventSocket Connect failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                // The list request is a bare header with no record body, so no payload length
                // needs rewriting before ReadRaw.
                new ProtocalHeader { ModuleId = 13, CommandId = 1 }.WriteToProtocalStream(ps);

                // 发送命令
                var reqBuffer = ps.ReadRaw();
                // Send2 reports failure through a non-zero return code rather than an exception,
                // so each step checks errorCode and bails out with the socket disposed.
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, DefaultTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(LoadPhotoList)EventSocket Send2 failed. " + errorCode);
                    ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 2)EventSocket Send2 failed. " + errorCode);
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            // The header is always read as exactly 15 bytes, before the payload; its PayloadLength
            // tells how many more bytes to receive. The header wait uses LongTimeout, while the
            // send and the body receive use DefaultTimeout.
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadPhotoList)EventSocket Receive2 failed. " + errorCode);
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 3)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            // A header that cannot be parsed is caught here and turned into a false return, so bad
            // bytes never reach the module and command checks.
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(LoadPhotoList)Create ProtocalHeader failed. " + ex.Message);
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 4)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(13, _logger)) { socket.Dispose(); return false; }
            // The response must echo module 13 and command 1; a mismatch returns false, and only
            // the checks' own logging records why.
            if (!respHeader.CheckCommand(1, _logger)) { socket.Dispose(); return false; }

            // 没有记录
            if (0 == respHeader.RecordCount)
            {
                // Zero records is a valid empty result: the method returns true without reading
                // any payload.
                _logger.Debug("(LoadPhotoList)Load Photo without data.");
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 5)Load Photo without data.");
                socket.Dispose();
                return true;
            }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                // Records were announced but there is no body to read them from, so the response
                // is rejected.
                _logger.Error("(LoadPhotoList)Load Photo with " + respHeader.RecordCount + " record(s), but no playload data.");
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 6))Load Photo with " + respHeader.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }
            // 超大图片处理
            if (respHeader.PayloadLength > 4194304)
            {
                // 4194304 bytes is 4 MiB; the check runs before the payload buffer is allocated,
                // so an oversized length never causes a large allocation.
                _logger.ErrorFormat("(LoadPhotoList)Too large payload data. {0}", respHeader.PayloadLength);
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 6))Too large payload data. " + respHeader.PayloadLength);
                socket.Dispose();
                return false;
            }

            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            // Receive2 is asked for exactly PayloadLength bytes into a buffer sized to match.
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, DefaultTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadPhotoList)EventSocket Receive2 failed. " + errorCode);
                ModuleInterface.Action(16014, 1, 0, "FAILED", "(LoadPhotoList 7)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // The socket is closed before parsing; everything after this works only on respBuffer.
            socket.Dispose();
            {
                var ps = new ProtocalStream();
                try
                {
                    // The payload is written into the stream and then read back from it field by
                    // field.
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);

                    // Exactly RecordCount records are read; if the payload is shorter or a read
                    // throws, the exception propagates after ps is disposed, and records already
                    // added stay in container.
                    for (var i = 0; i < respHeader.RecordCount; i++)
                    {
                        var photo = new Photo();
                        // Field order must match the phone's record layout: id, path, size, width,
                        // height, format byte, thumbnail name, then seconds since the epoch.
                        photo.RecordId = ps.ReadLong();
                        photo.FullPath = ps.ReadString();
                        photo.FileSize = ps.ReadLong();
                        photo.Width = ps.ReadInt();
                        photo.Height = ps.ReadInt();
                        photo.Format = ps.ReadByte();
                        photo.ThumbnailFile = ps.ReadString();
                        // The Unspecified 1970-01-01 value is treated as UTC by ToLocalTime, so
                        // the seconds are added to the epoch expressed in local time; 86400 yields
                        // one day after the local-time epoch.
                        photo.GenerateDate = (new DateTime(1970, 1, 1)).ToLocalTime().AddSeconds(ps.ReadLong());
                        // 初始化Photo，只添加成功的记录
                        if (photo.Initialize())
                            container.Add(photo);
                    }
                }
                finally
                {
                    ps.Dispose();
                }

                // 整理结果
                var mobilePhotoList = container.FindAll((p) =>
                {
                    // FindAll runs over the whole container, so items the caller put in before
                    // this call are reordered along with the new ones. Photo.Initialize has
                    // already set PhotoType, ImageDateTime and Directory, which the grouping below
                    // depends on.
                    return PhotoType.MobilePhoto == p.PhotoType;
                });
                var snapshotPhotoList = container.FindAll((p) =>
                {
                    return PhotoType.SnapshotPhoto == p.PhotoType;
                });
                var otherPhotoList = container.FindAll((p) =>
                {
                    return PhotoType.OtherPhoto == p.PhotoType;
                });

                // 按时间倒序排列
                var mobilePhotoGroups = mobilePhotoList.GroupBy((p) => { return p.ImageDateTime; })
                    .OrderByDescending((g) => { return g.Key; }).ToList();
                // 按时间倒序排列
                var snapshotPhotoGroups = snapshotPhotoList.GroupBy((p) => { return p.ImageDateTime; })
                    .OrderByDescending((g) => { return g.Key; }).ToList();
                // 按名称正序排列
                var otherPhotoGroups = otherPhotoList.GroupBy((p) => { return p.Directory; })
                    .OrderBy((g) => { return g.Key; }).ToList();

                // Clear drops everything, then the list is rebuilt in three blocks: mobile photos
                // first, then snapshots, then others. Any photo whose PhotoType matches none of
                // the three filters is not added back.
                container.Clear();
                mobilePhotoGroups.ForEach((g) =>
                {
                    // Inside each group photos run from highest RecordId to lowest. For example,
                    // mobile photos with ImageDateTime of day 2 (ids 5 and 9) and day 1 (id 7)
                    // come out as 9, 5, 7.
                    container.AddRange(g.ToList().OrderByDescending((p) => { return p.RecordId; }));
                });
                snapshotPhotoGroups.ForEach((g) =>
                {
                    container.AddRange(g.ToList().OrderByDescending((p) => { return p.RecordId; }));
                });
                otherPhotoGroups.ForEach((g) =>
                {
                    container.AddRange(g.ToList().OrderByDescending((p) => { return p.RecordId; }));
                });

                // 上报加载的照片信息
                ModuleInterface.Action(16014, 1, 0, "OK", String.Empty);
                // The total is counted after the rebuild, so it equals the sum of the three
                // category counts that follow.
                ModuleInterface.Action(16010, 1, 0, container.Count.ToString(), String.Empty);
                ModuleInterface.Action(16011, 1, 0, mobilePhotoList.Count.ToString(), String.Empty);
                ModuleInterface.Action(16012, 1, 0, snapshotPhotoList.Count.ToString(), String.Empty);
                ModuleInterface.Action(16013, 1, 0, otherPhotoList.Count.ToString(), String.Empty);

                // ps in this block is not wrapped in using; the try/finally above is what disposes
                // it, even when a read throws.
                return true;
            }
        }

        /// <summary>
        /// 载入某个照片
        /// </summary>
        public bool MmLoadPhotoThumb(Photo photo)
        {
            // Fetches thumbnail data for one photo by its RecordId and stores it on the same Photo
            // object. Returns true on an empty response, in which case ThumbData is left
            // unchanged.
            if (null == Serial) { return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadPhotoThumb)EventSocket Connect failed.");
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 1)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                // RecordCount 1 announces a single body field, the photo's RecordId.
                new ProtocalHeader { ModuleId = 13, CommandId = 55, RecordCount = 1 }.WriteToProtocalStream(ps);
                ps.WriteLong(photo.RecordId);
                // Called after the last body write and before ReadRaw, so the header sent reflects
                // the body just appended.
                ps.RewritePayloadLength();
                // 发送命令
                var reqBuffer = ps.ReadRaw();
                // This exchange uses MiddleTimeout for the send and both receives, unlike the list
                // call.
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, MiddleTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(LoadPhotoThumb 1)EventSocket Send2 failed. " + errorCode);
                    ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 1)EventSocket Send2 failed. " + errorCode);
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, MiddleTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadPhotoThumb 2)EventSocket Receive2 failed. " + errorCode);
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 2)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(LoadPhotoThumb 3)Create ProtocalHeader failed. " + ex.Message);
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 3))Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(13, _logger)) { socket.Dispose(); return false; }
            // Command 55 must be echoed back, or the response is rejected.
            if (!respHeader.CheckCommand(55, _logger)) { socket.Dispose(); return false; }

            // 没有记录
            if (0 == respHeader.RecordCount)
            {
                _logger.Debug("(LoadPhotoThumb 4)Load Photo without data.");
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 4)Load Photo without data. ");
                socket.Dispose();
                // Zero records returns true with photo.ThumbData left as it was before the call.
                return true;
            }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                _logger.Error("(LoadPhotoThumb 5)Load Photo with " + respHeader.RecordCount + " record(s), but no playload data.");
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 5)Load Photo with " + respHeader.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }

            if (respHeader.PayloadLength > 4194304)
            {
                _logger.Error("(LoadPhotoThumb 5)Too large payload data. " + respHeader.PayloadLength);
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 5)Too large payload data. " + respHeader.PayloadLength);
                socket.Dispose();
                return false;
            }
            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, MiddleTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadPhotoThumb 6)EventSocket Receive2 failed. " + errorCode);
                ModuleInterface.Action(16015, 1, 0, "", "(LoadPhotoThumb 6)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            socket.Dispose();
            {
                var ps = new ProtocalStream();
                try
                {
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);

                    for (var i = 0; i < respHeader.RecordCount; i++)
                    {
                        // The response repeats the full photo record ahead of the thumbnail bytes;
                        // each field is read and discarded only to move the stream position past
                        // it.
                        ps.ReadLong();
                        ps.ReadString();
                        ps.ReadLong();
                        ps.ReadInt();
                        ps.ReadInt();
                        ps.ReadByte();
                        ps.ReadString();
                        ps.ReadLong();
                        // If more than one record arrives, each overwrites ThumbData, so the last
                        // record's buffer is the one kept.
                        photo.ThumbData = ps.ReadBuffer();
                    }
                }
                finally
                {
                    ps.Dispose();
                }
                return true;

            }
        }

        /// <summary>
        /// Asks the phone to delete the given photo and reports success only when the response
        /// echoes the same RecordId. errorMessage is set on the connect, send, receive,
        /// header-parse, length and id-mismatch failures.
        /// </summary>
        public bool MmDeletePhoto(Photo photo, out string errorMessage)
        {
            // errorMessage starts empty so every return leaves the out parameter assigned.
            errorMessage = "";
            if (null == Serial) { errorMessage = "Serial is null."; return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(DeletePhoto)EventSocket Connect failed.");
                errorMessage = "EventSocket Connect failed.";
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = 13, CommandId = 3, RecordCount = 1 }.WriteToProtocalStream(ps);
                // The body repeats the photo record in the same field order the list response
                // uses.
                ps.WriteLong(photo.RecordId);
                ps.WriteString(photo.FullPath);
                ps.WriteLong(photo.FileSize);
                ps.WriteInt(photo.Width);
                ps.WriteInt(photo.Height);
                ps.WriteByte(photo.Format);
                ps.WriteString(photo.ThumbnailFile);
                // The date slot is sent as zero rather than the photo's GenerateDate.
                ps.WriteLong(0);
                // Must follow the last body write so the header announces this record's length.
                ps.RewritePayloadLength();
                // 发送命令
                var reqBuffer = ps.ReadRaw();
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, LongTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(DeletePhoto)EventSocket Send2 failed. " + errorCode);
                    errorMessage = "(DeletePhoto)EventSocket Send2 failed. " + errorCode;
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(DeletePhoto)EventSocket Receive2 failed. " + errorCode);
                errorMessage = "(DeletePhoto)EventSocket Receive2 failed. " + errorCode;
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(DeletePhoto)Create ProtocalHeader failed. " + ex.Message);
                errorMessage = "(DeletePhoto)Create ProtocalHeader failed. " + ex.Message;
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(13, _logger)) { socket.Dispose(); return false; }
            // Unlike the list calls there is no zero-record shortcut; an empty payload falls into
            // the length check below and fails.
            if (!respHeader.CheckCommand(3, _logger)) { socket.Dispose(); return false; }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                // The message shows TotalLength although the test is on PayloadLength.
                _logger.Error("(DeletePhoto)Bad response length " + respHeader.TotalLength);
                errorMessage = "(DeletePhoto)Bad response length " + respHeader.TotalLength;
                socket.Dispose();
                return false;
            }
            if (respHeader.PayloadLength > 4194304)
            {
                _logger.Error("(DeletePhoto)Too payload data. " + respHeader.PayloadLength);
                errorMessage = "(DeletePhoto)Too payload data. " + respHeader.PayloadLength;
                socket.Dispose();
                return false;
            }
            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(DeletePhoto)EventSocket Receive2 failed. " + errorCode);
                errorMessage = "(DeletePhoto)EventSocket Receive2 failed. " + errorCode;
                socket.Dispose();
                return false;
            }

            socket.Dispose();
            {
                var id = 0L;
                var ps = new ProtocalStream();
                try
                {
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);
                    // Only the first long of the payload is read; any remaining bytes are ignored.
                    id = ps.ReadLong();
                }
                finally
                {
                    ps.Dispose();

                }
                if (id != photo.RecordId)
                {
                    errorMessage = "(DeletePhoto)Delete photo failed. ";

                }
                // 判断响应码
                return id == photo.RecordId;

            }

        }

        /// <summary>
        /// Asks the phone to import the file at photoPathOnMobile and returns the record it
        /// creates. photoCreated is null on every false return.
        /// </summary>
        public bool MmImportPhoto(string photoPathOnMobile, out Photo photoCreated)
        {
            photoCreated = null;

            if (null == Serial) { return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(ImportPhoto)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                new ProtocalHeader { ModuleId = 13, CommandId = 2, RecordCount = 1 }.WriteToProtocalStream(ps);
                // Only the path carries a value; the other fields are zero or null, so the request
                // keeps the same record layout as delete.
                ps.WriteLong(0);
                ps.WriteString(photoPathOnMobile);
                ps.WriteLong(0);
                ps.WriteInt(0);
                ps.WriteInt(0);
                ps.WriteByte(0);
                // A null thumbnail name is passed straight to WriteString; how it is encoded is up
                // to ProtocalStream.
                ps.WriteString(null);
                ps.WriteLong(0);
                ps.RewritePayloadLength();
                // 发送命令
                var reqBuffer = ps.ReadRaw();
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, LongTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(ImportPhoto)EventSocket Send2 failed. " + errorCode);
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(ImportPhoto)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(ImportPhoto)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(13, _logger)) { socket.Dispose(); return false; }
            // Command 2 must be echoed, or the reply is treated as a failure.
            if (!respHeader.CheckCommand(2, _logger)) { socket.Dispose(); return false; }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                _logger.Error("(ImportPhoto)Bad response length " + respHeader.TotalLength);
                socket.Dispose();
                return false;
            }
            if (respHeader.PayloadLength > 4194304)
            {
                _logger.Error("(ImportPhoto)Too larget payload data. " + respHeader.PayloadLength);
                socket.Dispose();
                return false;
            }
            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(ImportPhoto)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            socket.Dispose();
            {
                var ps = new ProtocalStream();
                try
                {
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);

                    // The reply is one photo record read in the same order as the list response.
                    photoCreated = new Photo();
                    photoCreated.RecordId = ps.ReadLong();
                    photoCreated.FullPath = ps.ReadString();
                    photoCreated.FileSize = ps.ReadLong();
                    photoCreated.Width = ps.ReadInt();
                    photoCreated.Height = ps.ReadInt();
                    photoCreated.Format = ps.ReadByte();
                    photoCreated.ThumbnailFile = ps.ReadString();
                    photoCreated.GenerateDate = (new DateTime(1970, 1, 1)).ToLocalTime().AddSeconds(ps.ReadLong());

                    // 初始化Photo，只添加成功的记录
                    if (!photoCreated.Initialize())
                        photoCreated = null;
                }
                finally
                {
                    ps.Dispose();
                }

                // true only when a record was parsed and Initialize accepted it.
                return null != photoCreated;

            }
        }
        /// <summary>
        /// Same exchange as import but with command 4, and the reply also carries the thumbnail
        /// bytes after the record.
        /// </summary>
        public bool MmUpdatePhoto(string photoPathOnMobile, out Photo photoCreated)
        {
            photoCreated = null;

            if (null == Serial) { return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(UpdatePhoto)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                // The body is identical to import's; only CommandId differs, and the response
                // check below expects 4.
                new ProtocalHeader { ModuleId = 13, CommandId = 4, RecordCount = 1 }.WriteToProtocalStream(ps);
                ps.WriteLong(0);
                ps.WriteString(photoPathOnMobile);
                ps.WriteLong(0);
                ps.WriteInt(0);
                ps.WriteInt(0);
                ps.WriteByte(0);
                ps.WriteString(null);
                ps.WriteLong(0);
                ps.RewritePayloadLength();
                // 发送命令
                var reqBuffer = ps.ReadRaw();
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, LongTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(UpdatePhoto)EventSocket Send2 failed. " + errorCode);
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(UpdatePhoto)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(UpdatePhoto)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(13, _logger)) { socket.Dispose(); return false; }
            if (!respHeader.CheckCommand(4, _logger)) { socket.Dispose(); return false; }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                _logger.Error("(UpdatePhoto)Bad response length " + respHeader.TotalLength);
                socket.Dispose();
                return false;
            }
            if (respHeader.PayloadLength > 4194304)
            {
                _logger.Error("(UpdatePhoto)Too large payload data. " + respHeader.PayloadLength);
                socket.Dispose();
                return false;
            }
            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(UpdatePhoto)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            socket.Dispose();
            {
                var ps = new ProtocalStream();
                try
                {
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);

                    photoCreated = new Photo();
                    photoCreated.RecordId = ps.ReadLong();
                    photoCreated.FullPath = ps.ReadString();
                    photoCreated.FileSize = ps.ReadLong();
                    photoCreated.Width = ps.ReadInt();
                    photoCreated.Height = ps.ReadInt();
                    photoCreated.Format = ps.ReadByte();
                    photoCreated.ThumbnailFile = ps.ReadString();
                    photoCreated.GenerateDate = (new DateTime(1970, 1, 1)).ToLocalTime().AddSeconds(ps.ReadLong());

                    // The thumbnail buffer follows the date field, so it must be read after it and
                    // before Initialize runs.
                    photoCreated.ThumbData = ps.ReadBuffer();

                    // 初始化Photo，只添加成功的记录
                    if (!photoCreated.Initialize())
                        photoCreated = null;
                }
                finally
                {
                    ps.Dispose();
                }

                // A rejected Initialize has already cleared photoCreated, so this returns false in
                // that case.
                return null != photoCreated;
            }
        }

        #endregion

        #region 联系人分组管理

        /// <summary>
        /// Appends each contact group the phone reports to container, without reordering. Zero
        /// records returns true with container unchanged.
        /// </summary>
        public bool PimLoadContactGroupList(List<ContactGroup> container)
        {
            if (null == Serial) { return false; }

            int inBytes = 0, outBytes = 0, errorCode = 0;
            EventSocket socket = new EventSocket();

            // 连接事件Socket
            if (!socket.Connect(IP, LocalPort))
            {
                _logger.Error("(LoadContactGroupList)EventSocket Connect failed.");
                socket.Dispose();
                return false;
            }

            using (var ps = new ProtocalStream())
            {
                // Module 4 and command 1 select the contact-group list; the request has no body.
                new ProtocalHeader { ModuleId = 4, CommandId = 1 }.WriteToProtocalStream(ps);
                // 发送命令
                var reqBuffer = ps.ReadRaw();
                errorCode = socket.Send2(reqBuffer, 0, reqBuffer.Length, LongTimeout, ref inBytes);
                if (0 != errorCode)
                {
                    _logger.Error("(LoadContactGroupList)EventSocket Send2 failed. " + errorCode);
                    socket.Dispose();
                    return false;
                }
            }

            // 接收响应的头部数据
            var respHeaderBuffer = new byte[15];
            errorCode = socket.Receive2(respHeaderBuffer, 0, respHeaderBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadContactGroupList)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            // 解析头部数据
            ProtocalHeader respHeader = null;
            try { respHeader = new ProtocalHeader(respHeaderBuffer); }
            catch (Exception ex)
            {
                _logger.Error("(LoadContactGroupList)Create ProtocalHeader failed. " + ex.Message);
                socket.Dispose();
                return false;
            }

            // 校验头部数据格式
            if (!respHeader.CheckModule(4, _logger)) { socket.Dispose(); return false; }
            // Both module 4 and command 1 must come back, or the response is rejected.
            if (!respHeader.CheckCommand(1, _logger)) { socket.Dispose(); return false; }

            // 没有记录
            if (0 == respHeader.RecordCount)
            {
                _logger.Debug("(LoadContactGroupList)Load ContactGroup without data.");
                socket.Dispose();
                // Zero groups is a successful, empty result.
                return true;
            }

            // 异常数据
            if (respHeader.PayloadLength <= 0)
            {
                _logger.Error("(LoadContactGroupList)Load ContactGroup with " + respHeader.RecordCount + " record(s), but no playload data.");
                socket.Dispose();
                return false;
            }
            if (respHeader.PayloadLength > 4194304)
            {
                _logger.Error("(LoadContactGroupList)Too larget payload data. " + respHeader.PayloadLength.ToString());
                socket.Dispose();
                return false;
            }
            // 接收响应的数据
            var respBuffer = new byte[respHeader.PayloadLength];
            errorCode = socket.Receive2(respBuffer, 0, respBuffer.Length, LongTimeout, ref outBytes);
            if (0 != errorCode)
            {
                _logger.Error("(LoadContactGroupList)EventSocket Receive2 failed. " + errorCode);
                socket.Dispose();
                return false;
            }

            socket.Dispose();
            {
                var ps = new ProtocalStream();
                try
                {
                    ps.WriteRaw(respBuffer, 0, respBuffer.Length);

                    // Each record is read in full even where fields are discarded, keeping the
                    // stream aligned for the next record.
                    for (var i = 0; i < respHeader.RecordCount; i++)
                    {
                        var cg = new ContactGroup();
                        cg.RecordId = ps.ReadLong();
                        // A buffer sits between the id and the name and is skipped.
                        ps.ReadBuffer();
                        cg.Name = ps.ReadString();
                        ps.ReadString();
                        ps.ReadString();
                        // The two strings after the name are also skipped; only RecordId, Name and
                        // IsDefault are kept.
                        cg.IsDefault = ps.ReadBool();

                        container.Add(cg);
                    }
                }
                finally
                {
                    ps.Dispose();
                }

                // Reached only after every record parsed; a read exception propagates after ps is
                // disposed, leaving groups already added in container.
                return true;
            }
        }

        #endregion
    }
}
