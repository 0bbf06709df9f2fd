namespace Elvidor.Business.Model
{
    public enum DriverInstallState
    {
        downloading,
        download_failed,
        download_cancled,
        installing,
        install_failed,
        install_succeed,
        ReadyToInstall
    }
}
