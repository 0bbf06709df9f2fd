/*
 * Fixed text labels for each step that can fail while connecting to a phone and setting up its
 * service: reading device properties, pushing and installing a package, starting the service,
 * getting and forwarding ports, and reading versions or system info. Each field is static readonly
 * and set once in its initializer, so every caller compares against or reports the same text.
 */
namespace Elvidor.Statis
{
    static class StaticConnectFailed
    {
        public static readonly string CfrReadBrandFailed = "ReadMobileBrand Failed";
        public static readonly string CfrReadModelFailed = "ReadMobileModel Failed";
        public static readonly string CfrReadInstalledFailed = "ReadMobileServiceInstalled Failed";
        public static readonly string CfrLanbetecApkNotExist = "LANBETEC.APK NotExists";
        public static readonly string CfrPutFileFailed = "PutFile Failed";
        public static readonly string CfrInstallExternalFailed = "InstallPackage external Failed";
        public static readonly string CfrInstallInternalFailed = "InstallPackage internal Failed";
        public static readonly string CfrStartServiceFailed = "StartElfService Failed";
        public static readonly string CfrStartServiceForAssertFailed = "StartElfService for assert Failed";
        public static readonly string CfrGetFreePortFailed = "GetFreePort Failed";
        public static readonly string CfrGetFreePortForAssertFailed = "GetFreePort for assert Failed";
        public static readonly string CfrForwardPortFailed = "ForwardPort Failed";
        public static readonly string CfrForwardPortForAssertFailed = "ForwardPort for assert Failed";
        public static readonly string CfrConnectAssertFailed = "ConnectAssert Failed";
        public static readonly string CfrReadSVersionFailed = "ReadServiceVersion Failed";
        public static readonly string CfrUninstallSAppFailed = "UninstallServiceApp Failed";
        public static readonly string CfrReadSysInfoFailed = "ReadSystemInfo Failed";
    }
}
