/*
 * Result of comparing a package with the version already installed.
 */
namespace Elvidor.Phone
{
    public enum InstallHitTestResult
    {
        NotInstalled = 0,
        SameVersionInstalled = 1,
        HighVersionInstalled = 2,
        LowVersionInstalled = 3,
    }
}
