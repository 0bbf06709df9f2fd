/*
 * Four user-app sort orders: by last use time or by file size, each ascending or descending.
 */
namespace Elvidor.Phone
{
    public enum UserAppSourMode
    {
        ScendingByLastUserTime = 0,
        DescendingByLastUserTime = 1,
        ScendingByFileSize = 2,
        DescendingByFileSize = 3
    }
}
