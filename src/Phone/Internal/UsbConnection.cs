/*
 * Sends file, package and system operations for a USB-attached phone to an AdbComponent obtained
 * from the ConnectionManager, instead of using the socket protocol. Every override repeats one
 * pattern. It casts PhoneModuleInterface.ConnectionManager to ConnectionManager, picks the odb
 * component when ConnType is CT_ODB and the adb component otherwise, and forwards the call with
 * this connection's Serial. A missing manager or component ends the call with false,
 * "SystemHalting" as the message where the method has one, and neutral out values. The constructor
 * sets short timeouts and starts PushReceiverAsync in the background.
 */
using System.Collections.Generic;
using Elvidor.Sockets;
using System.Threading.Tasks;

namespace Elvidor.Phone.Internal
{
    public class UsbConnection : PhoneConnectionBase
    {
        /// <summary>
        /// True only for CT_ODB, and every component choice below tests this flag alone.
        /// </summary>
        public bool IsOdb
        {
            get
            {
                return this.ConnType == ConnectionType.CT_ODB;
            }
        }

        public bool IsAdb
        {
            get
            {
                return this.ConnType == ConnectionType.CT_ADB;
            }
        }

        /// <summary>
        /// Timeouts are 2000, 5000 and 20000, whereas WifiConnection uses 50000 for all three.
        /// PushReceiverAsync is started with Task.Factory.StartNew and not awaited, so the
        /// constructor returns while it runs.
        /// </summary>
        public UsbConnection(ConnectionDeviceAbstract device, EventSocket longConnectionSocket)
            : base(device, longConnectionSocket)
        {
            DefaultTimeout = 2000;
            MiddleTimeout = 5000;
            LongTimeout = 20000;

            Task.Factory.StartNew(() => PushReceiverAsync());
        }

        public override bool FsPushFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage)
        {
            // The as-cast yields null both when the manager is null and when it is of another
            // type, and both cases become the "SystemHalting" failure.
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            // Only IsOdb is tested, so any ConnType other than CT_ODB is served by the adb
            // component, including CT_ADB and any other value.
            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            // Both the result and failMessage come straight from the component.
            return component.PutFile(Serial, local, remote, cb, out failMessage);
        }

        public override bool FsPullFile(string local, string remote, AdbFileTransportCallback cb, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            return component.GetFile(Serial, local, remote, cb, out failMessage);
        }

        /// <summary>
        /// On a missing manager or component, exists is false and length is 0 alongside the false
        /// result. Callers must check the return value before trusting exists.
        /// </summary>
        public override bool FsGetFileState(string filePath, out bool exists, out int length)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                exists = false;
                length = 0;
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                exists = false;
                length = 0;
                return false;
            }

            return component.GetFileState(Serial, filePath, out exists, out length);
        }

        /// <summary>
        /// The unique name is chosen entirely by the component here, whereas WifiConnection probes
        /// candidate names itself.
        /// </summary>
        public override bool FsGenerateUniqueFileName(string inputPath, out string outputPath)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                outputPath = null;
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                outputPath = null;
                return false;
            }

            return component.GenerateUniqueFileName(Serial, inputPath, out outputPath);
        }

        public override bool FsRmFile(string filePath, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            return component.RmFile(Serial, filePath, out failMessage);
        }

        /// <summary>
        /// Removing the folder together with everything under it is a single RmDirectoryAndSubFiles
        /// call.
        /// </summary>
        public override bool FsRmDirectoryRecursion(string folderPath, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                failMessage = "SystemHalting";
                return false;
            }

            return component.RmDirectoryAndSubFiles(Serial, folderPath, out failMessage);
        }

        /// <summary>
        /// No failure message exists on this path, so false is the only signal.
        /// </summary>
        public override bool FsMkdir(string parentDirectory, string dirName)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                return false;
            }

            return component.MakeDirectory(Serial, parentDirectory, dirName);
        }

        /// <summary>
        /// dirList is null, not an empty list, on the early-failure paths.
        /// </summary>
        public override bool FsLsDir(string curDirectory, out List<string> dirList, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                dirList = null;
                failMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                dirList = null;
                failMessage = "SystemHalting";
                return false;
            }

            return component.ListDirectory(Serial, curDirectory, out dirList, out failMessage);
        }

        /// <summary>
        /// Returns only a bool, so neither a missing manager nor a component failure carries a
        /// message.
        /// </summary>
        public override bool FsMoveFile(string originalFile, string targetFile)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                return false;
            }

            return component.Move(Serial, originalFile, targetFile);
        }

        /// <summary>
        /// errorMessage plays the role that failMessage plays in the other methods and gets the
        /// same "SystemHalting" value on early failure.
        /// </summary>
        public override bool FsCopyFile(string originalFile, string targetFile, out string errorMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                errorMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                errorMessage = "SystemHalting";
                return false;
            }

            return component.Copy(Serial, originalFile, targetFile, out errorMessage);
        }

        /// <summary>
        /// Early failures report INSTALL_FAILED_UNKNOWN with "SystemHalting". Otherwise location
        /// and coverInstall are passed through unchanged, and errorCode and failMessage come from
        /// the component.
        /// </summary>
        public override bool PmInstallPackage(string pathOnMobile, InstallLocation location, bool coverInstall, out InstallError errorCode, out string failMessage)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                failMessage = "SystemHalting";
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                errorCode = InstallError.INSTALL_FAILED_UNKNOWN;
                failMessage = "SystemHalting";
                return false;
            }

            return component.InstallPackage(Serial, pathOnMobile, location, coverInstall, out errorCode, out failMessage);
        }

        public override bool PmUninstallPackage(string packageName)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                return false;
            }

            return component.UninstallPackage(Serial, packageName);
        }

        /// <summary>
        /// Relays the component's result for targetFileOnMobile unchanged.
        /// </summary>
        public override bool SysMakeScreenShot(string targetFileOnMobile)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                return false;
            }

            return component.CommandMobileScreenShot(Serial, targetFileOnMobile);
        }

        /// <summary>
        /// otaVersion is null on early failure; otherwise GetOTAInfo fills it.
        /// </summary>
        public override bool SysQueryOtaVersion(out string otaVersion)
        {
            ConnectionManager cm = PhoneModuleInterface.ConnectionManager as ConnectionManager;
            if (cm == null)
            {
                otaVersion = null;
                return false;
            }

            AdbComponent component = IsOdb ? cm.GetOdbComponent() : cm.GetAdbComponent();
            if (component == null)
            {
                otaVersion = null;
                return false;
            }

            return component.GetOTAInfo(Serial, out otaVersion);
        }
    }
}
