namespace Elvidor.Backup
{
    /// <summary>
    /// 通话号码的类型（取值同 Android Phone.TYPE，协议中以一个字节传递）
    /// </summary>
    public enum CallLabel : byte
    {
        LABEL_CUSTOM = 0,//自定义，名称见 CallRecord.NumberLabel
        LABEL_HOME = 1,//住宅
        LABEL_MOBILE = 2,//手机
        LABEL_WORK = 3,//单位
        LABEL_OTHER = 7,//其他
    }
}
