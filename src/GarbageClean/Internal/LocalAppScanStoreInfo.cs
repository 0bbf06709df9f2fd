/*
 * Serializable record of a version number and an update time string.
 */
using System;

namespace Elvidor.GarbageClean.Internal
{
    [Serializable]
    public class LocalAppScanStoreInfo
    {
        public int Version { get; set; }

        public string UpdateTime { get; set; }
    }
}
