/*
 * States of a driver download and install.
 */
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
        ReadyToInstall,
        /// <summary>
        /// Shares the value of downloading, so the two cannot be told apart at run time.
        /// </summary>
        ReadyToDownload = downloading   //尚未下载完成（初始状态或正在下载）
    }
}
