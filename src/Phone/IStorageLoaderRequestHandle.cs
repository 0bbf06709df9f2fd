/*
 * A handle on a storage request whose SD card and memory results succeed or fail independently;
 * Wait has a 3000 ms default timeout.
 */
namespace Elvidor.Phone
{
    public interface IStorageLoaderRequestHandle
    {
        bool IsCompleted { get; }
        void Wait(int timeoutInMilliseconds = 3000);
        bool IsSdCardSucceed { get; }
        bool IsMemorySucceed { get; }
        StorageInfo SdCardInfo { get; }
        StorageInfo MemoryInfo { get; }
    }
}
