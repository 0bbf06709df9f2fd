
/*
 * Delegate for handlers that take a single InstalledApplication.
 */
namespace Elvidor.Phone
{
    public delegate void InstalledApplicationEventHandler(InstalledApplication application);
}
