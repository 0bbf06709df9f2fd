/*
 * Carries one scan result: its type and state, name, size and path, package and version data, icon
 * bytes, virus fields and a selection flag. The auto-properties raise no change notifications.
 */
using Elvidor.Business;

namespace Elvidor.GarbageClean.Internal
{
    public class ScanReturnInfo : ModelBase
    {
        public ScanState ScanState { get; set; }
        public GarbageTypeEnum GarbageType { get; set; }
        public string Name { get; set; }
        public double FileSize { get; set; }
        public string Path { get; set; }
        public string CurrentVersion { get; set; }
        public string PackgaeName { get; set; }

        public int ApkPackageStatus { get; set; }
        public byte[] IconBytes { get; set; }

        public int VirusType { get; set; }

        public string VirusName { get; set; }

        public string VirusDesc { get; set; }

        public bool IsSelected { get; set; }
    }
}
