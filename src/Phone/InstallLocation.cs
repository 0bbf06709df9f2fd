/*
 * Install target passed to PmInstallPackage; Auto is the zero default.
 */
namespace Elvidor.Phone
{
    public enum InstallLocation
    {
        Auto = 0,
        Internal = 1,
        External = 2
    }
}
