/*
 * Read-only view of a recommended app: its identity, size, download and icon sources, display
 * order and install count.
 */
using System.ComponentModel;

namespace Elvidor.Local
{
    public interface IRecommendPackage
    {
        string PackageName { get; }
        string DisplayName { get; }
        int VersionCode { get; }
        int FileSize { get; }
        string AppUrl { get; }
        byte[] IconData { get; }
        string IconUrl { get; }
        int DisplayOrder { get; }
        int InstallCount { get; }
    }
}
