namespace Elvidor.Backup
{
    /// <summary>
    /// 短信状态（协议中以一个字节传递）
    /// </summary>
    public enum SmsStatus : byte
    {
        SMS_INIT = 0,//本机发出的短信（含电脑上新建待发送的）
        SMS_RECEIVED = 1,//收到的短信
    }
}
