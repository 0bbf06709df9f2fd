namespace Elvidor.Phone.Internal
{
    public enum AdbDeviceModel
    {
        Offline = 0,
        Device = 2,        //正常连接
        Recovery = 4,       //引导模式
        OpenFailed = 0xFF,
        AuthRequest = 0xFE
    }
}
