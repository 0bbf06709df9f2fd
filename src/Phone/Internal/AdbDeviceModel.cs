/*
 * ADB connection states; Offline and DeviceDisconnect share value 0, and OpenFailed and
 * AuthRequest are 0xFF and 0xFE.
 */
namespace Elvidor.Phone.Internal
{
    public enum AdbDeviceModel
    {
        None = -1,          //无设备状态
        Offline = 0,
        DeviceDisconnect = Offline,
        Device = 2,        //正常连接
        Recovery = 4,       //引导模式
        OpenFailed = 0xFF,
        AuthRequest = 0xFE
    }
}
