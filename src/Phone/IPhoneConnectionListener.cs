/*
 * Defines the file-transfer progress callback and the enums for connection lifecycle, connection
 * type, device state and file category.
 */
namespace Elvidor.Phone
{
    /// <summary>
    /// Receives the total and current progress counts; bConnectionOpened is true when the caller
    /// leaves it out.
    /// </summary>
    public delegate bool AdbFileTransportCallback(long total, long current, bool bConnectionOpened = true);

    public enum ConnectionState
    {
        Ready,	        //初始状态
        Connecting,		// 因此事件，UI可以显示正在连接手机的画面
        ConnectFailed,	// 连接失败，会返回具体的错误描述
        ConnectCanceled,	// 连接取消
         
        Connected,		// 连接成功，此时可以进行手机数据相关操作
        SoketBroken,	// 建立连接后，如果socket连接被关闭，就发出“连接断开”事件
        /// <summary>
        /// Closing comes after the socket break, and Closed follows once the connection object is
        /// destroyed.
        /// </summary>
        Closing,		// 连接已经断开，UI处于显示“是否保存备份”的状态，在发完该事件后，connection object会马上销毁
         
        Closed		// connection object 销毁
    }

    public enum ConnectionType
    {
        /// <summary>
        /// Zero, so it is the default for an unassigned ConnectionType.
        /// </summary>
        CT_UNKNOWN = 0,
        CT_ADB,
        CT_ODB,
        CT_WIFI
    };

    public enum ConnDeviceState
    {
        /// <summary>
        /// Starts at 1, so the default value zero matches no member.
        /// </summary>
        AdbOnline = 1,
        AdbAuthRequest,
        OdbOnline,
        WifiRecognized
    };

    public enum FileType
    {
        Music,
        Photo,
        Video,
        Other
    }
}
