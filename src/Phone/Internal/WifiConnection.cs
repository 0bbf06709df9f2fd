using System.Collections.Generic;
using System.IO;
using Elvidor.Sockets;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Elvidor.Phone.Internal
{
    public class WifiConnection : PhoneConnectionBase
    {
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

            string fullPath = Path.Combine(parentDirectory, dirName);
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

            FileInfo fi = new FileInfo(originalFile);
            return FsCopyFile2(originalFile, targetFile, fi.Length, false, out errorMessage, null);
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
