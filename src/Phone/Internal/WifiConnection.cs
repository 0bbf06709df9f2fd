/*
 * Serves the same phone operations as UsbConnection over Wi-Fi, using socket-based implementations
 * inherited from PhoneConnectionBase instead of an AdbComponent. Most overrides first require
 * PhoneModuleInterface.ConnectionManager to be a ConnectionManager and return false with
 * "SystemHalting" otherwise. They then call either a base method or one of the *2 helpers, and the
 * manager is never used beyond that check. FsGenerateUniqueFileName builds on FsGetFileState, and
 * SysMakeScreenShot runs a shell command over its own EventSocket. The constructor sets all
 * timeouts to 50000 and starts HandleHeartBeatAsync in the background.
 */
using System.Collections.Generic;
using System.IO;
using Elvidor.Sockets;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Elvidor.Phone.Internal
{
    public class WifiConnection : PhoneConnectionBase
    {
        /// <summary>
        /// All three timeouts share the value 50000. HandleHeartBeatAsync is started and not
        /// awaited.
        /// </summary>
        public WifiConnection(ConnectionDeviceAbstract device, EventSocket longConnectionSocket)
            : base(device, longConnectionSocket)
        {          
            DefaultTimeout = 50000;
            MiddleTimeout = 50000;
            LongTimeout = 50000;

            Task.Factory.StartNew(() => HandleHeartBeatAsync());

        }

        public override bool FsPushFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            // FileInfo.Length throws FileNotFoundException when local does not exist, and nothing
            // here catches it. The local size is handed to FsImportFile2 along with both paths.
            FileInfo fi = new FileInfo(local);
            return FsImportFile2(local, remote, fi.Length, cb, out failMessage);
        }

        public override bool FsPullFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }
            return base.FsPullFile(local, remote, cb, out failMessage);
        }

        public override bool FsGetFileState(string filePath, out bool exists, out int length)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                exists = false;
                length = 0;
                return false;
            }

            return base.FsGetFileState(filePath, out exists, out length);
        }

        public override bool FsRmFile(string filePath, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            // Files and directories both go through FsRemoveFile2; the flag is false here and true
            // in FsRmDirectoryRecursion.
            return FsRemoveFile2(filePath, false, out failMessage);
        }

        public override bool FsRmDirectoryRecursion(string folderPath, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            return FsRemoveFile2(folderPath, true, out failMessage);
        }

        public override bool FsMkdir(string parentDirectory, string dirName)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            // TrimEnd strips every trailing slash before one is added. For example, "/sdcard/"
            // with "x" gives "/sdcard/x", and "/" with "x" gives "/x".
            string fullPath = parentDirectory.TrimEnd('/') + "/" + dirName;
            string childPath = string.Empty;
            return FsCreateFile2(fullPath, true, out childPath);
        }

        public override bool FsLsDir(string curDirectory, out List<string> dirList, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                dirList = null;
                failMessage = "SystemHalting";
                return false;
            }

            return base.FsLsDir(curDirectory, out dirList, out failMessage);
        }

        public override bool FsMoveFile(string originalFile, string targetFile)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            return FsMoveFile2(originalFile, targetFile, false);
        }

        public override bool FsCopyFile(string originalFile, string targetFile, out string errorMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                errorMessage = "SystemHalting";
                return false;
            }

            return FsCopyFile2(originalFile, targetFile, 0, false, out errorMessage, null);
        }

        public override bool PmInstallPackage(string pathOnMobile, InstallLocation location, bool coverInstall, out InstallError errorCode, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                failMessage = "SystemHalting";
                return false;
            }

            return base.PmInstallPackage(pathOnMobile, location, coverInstall, out errorCode, out failMessage);
        }

        public override bool PmUninstallPackage(string packageName)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            return base.PmUninstallPackage(packageName);
        }

        // 与USB时相同：取"name.ext"、"name(1).ext" ... "name(19).ext"中第一个不存在的。
        public override bool FsGenerateUniqueFileName(string inputPath, out string outputPath)
        {
            outputPath = null;
            int slash = inputPath.LastIndexOf('/');
            // A path with no '/' or ending in '/' has no file name to vary, so it fails at once
            // with outputPath null.
            if (slash == -1 || slash == inputPath.Length - 1)
                return false;
            int dot = inputPath.LastIndexOf('.');
            // The dot counts as an extension only if it comes after the last slash and is not the
            // final character. For example, "/sdcard/a.txt" gives stem "/sdcard/a" and ext ".txt".
            // In "/sdcard/dir.v2/file" the dot is before the slash, so the whole path is the stem
            // and ext is empty.
            bool hasExt = dot > slash && dot < inputPath.Length - 1;
            string stem = hasExt ? inputPath.Substring(0, dot) : inputPath;
            string ext = hasExt ? inputPath.Substring(dot) : string.Empty;
            string candidate = inputPath;
            // Each pass checks the current candidate, then builds the next numbered one. Pass 1
            // checks inputPath itself and sets "/sdcard/a(1).txt", pass 2 checks that name, and so
            // on. At most 19 state queries are made before false is returned.
            for (int i = 1; i < 20; i++)
            {
                bool exists;
                int length;
                // A failed state query ends the search at once instead of skipping that name.
                // FsGetFileState also applies the ConnectionManager check on this method's behalf.
                if (!FsGetFileState(candidate, out exists, out length))
                    return false;
                if (!exists)
                {
                    outputPath = candidate;
                    return true;
                }
                candidate = string.Format("{0}({1}){2}", stem, i, ext);
            }
            return false;
        }

        // 经shell模块（59/0）执行screencap，应答为命令的输出。
        public override bool SysMakeScreenShot(string targetFileOnMobile)
        {
            int count = 0;
            // Both the socket and the request stream are disposed by using on every exit, so the
            // early returns need no cleanup.
            using (var transaction = new EventSocket())
            using (var writer = new ProtocalStream())
            {
                if (!transaction.Connect(IP, LocalPort))
                    return false;
                new ProtocalHeader { ModuleId = (byte)Module.MODULE_SHELL, CommandId = 0, RecordCount = 1 }.WriteToProtocalStream(writer);
                // The path is wrapped in single quotes, and each embedded ' becomes '\'' so the
                // shell reads it literally. For example, a'b becomes 'a'\''b'.
                writer.WriteString("/system/bin/screencap -p '" + targetFileOnMobile.Replace("'", "'\\''") + "'");
                writer.RewritePayloadLength();
                byte[] request = writer.ReadRaw();
                byte[] headerBuffer = new byte[ProtocalStream.HEADERSIZE];
                // The request is sent with DefaultTimeout, but the reply waits with LongTimeout.
                // Any nonzero result from Send2 or Receive2 fails, and count is shared by all
                // three calls.
                if (transaction.Send2(request, 0, request.Length, DefaultTimeout, ref count) != 0
                    || transaction.Receive2(headerBuffer, 0, headerBuffer.Length, LongTimeout, ref count) != 0)
                    return false;
                var header = new ProtocalHeader(headerBuffer);
                // The reply header must repeat the shell module and command 0, and its payload
                // length must be between 1 and kMaxPayloadSize bytes.
                if (!header.CheckModule((byte)Module.MODULE_SHELL, _logger) || !header.CheckCommand(0, _logger)
                    || header.PayloadLength <= 0 || header.PayloadLength > kMaxPayloadSize)
                    return false;
                byte[] payload = new byte[header.PayloadLength];
                if (transaction.Receive2(payload, 0, payload.Length, LongTimeout, ref count) != 0)
                    return false;
                using (var reader = new ProtocalStream())
                {
                    reader.WriteRaw(payload, 0, payload.Length);
                    // The payload holds one string, read back with ReadString.
                    string output = reader.ReadString();
                    if (!string.IsNullOrEmpty(output))
                        _logger.Error("(ScreenShot)" + output);
                    return string.IsNullOrEmpty(output);  // screencap成功时没有输出
                }
            }
        }

        public override bool SysQueryOtaVersion(out string otaVersion)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                otaVersion = null;
                return false;
            }

            return base.SysQueryOtaVersion(out otaVersion);
        }
    }
}
