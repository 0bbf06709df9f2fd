
/*
 * Callback signature and state values used while scanning for garbage.
 */
namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// bConnectionOpened is true when the caller leaves it out.
    /// </summary>
    public delegate bool QueryGarbageInfoCallback(ScanReturnInfo scanReturnInfo, bool bConnectionOpened = true);

    public enum ScanState
    {
        IsScanning = 1,
        ReturnResult,
        Done,
        /// <summary>
        /// Alias of Done; the two compare equal.
        /// </summary>
        Finished = Done
    }

    public enum ScanType
    {
        SystemCacheGarbage = 1,
        RunningProgram = 2,
        UselessAPKsOrBigFile = 3,
        Virus = 4,
    }
}
