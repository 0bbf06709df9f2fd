/*
 * Package kind, with Unknown as the zero default.
 */
namespace Elvidor.Phone
{
    public enum PackageType
    {
        Unknown = 0,
        System = 1,
        User = 2,
    }
}
