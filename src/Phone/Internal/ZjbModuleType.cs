namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 以流的方式返回结果的垃圾扫描与清理的模块号。
    /// </summary>
    public enum ZjbModuleType
    {
        GarbageCleanModule = 60
    }

    public enum GarbageCleanCommandId
    {
        QueryGarbageInfoReq = 1,
        CleanGarbageInfoReq = 2
    }
}
