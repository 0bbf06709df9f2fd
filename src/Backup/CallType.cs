namespace Elvidor.Backup
{
    /// <summary>
    /// 通话类型（取值同 Android CallLog.Calls.TYPE，协议中以一个字节传递）
    /// </summary>
    public enum CallType : byte
    {
        CALL_INCOMING = 1,//来电
        CALL_OUTGOING = 2,//去电
        CALL_MISSED = 3,//未接
    }
}
