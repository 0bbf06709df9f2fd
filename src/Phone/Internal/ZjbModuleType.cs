namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Module id of the garbage scan and clean that streams its results.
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
