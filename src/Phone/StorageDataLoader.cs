using System;
using System.Threading.Tasks;

namespace Elvidor.Phone
{
    /// <summary>
    /// 按需从当前连接的手机读取SD卡和机身存储信息
    /// </summary>
    public class StorageDataLoader
    {
        private static readonly StorageDataLoader s_instance = new StorageDataLoader();

        public static StorageDataLoader Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// 发起一次查询，查询在后台进行，调用者通过返回的句柄等待结果
        /// </summary>
        public IStorageLoaderRequestHandle Request()
        {
            return new RequestHandle();
        }

        private class RequestHandle : IStorageLoaderRequestHandle
        {
            private readonly Task _task;

            public RequestHandle()
            {
                SdCardInfo = new StorageInfo();
                MemoryInfo = new StorageInfo();
                _task = Task.Factory.StartNew(Load);
            }

            private void Load()
            {
                try
                {
                    IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
                    if (connection == null)
                    {
                        return;
                    }

                    IsSdCardSucceed = connection.SysQuerySdcardStorageInfo(SdCardInfo);
                    IsMemorySucceed = connection.SysQueryMemoryStorageInfo(MemoryInfo);
                }
                catch (Exception ex)
                {
                    if (!DispatchedException.RethrowInGui(ex))
                    {
                        throw;
                    }
                }
            }

            public bool IsCompleted
            {
                get { return _task.IsCompleted; }
            }

            public void Wait(int timeoutInMilliseconds = 3000)
            {
                _task.Wait(timeoutInMilliseconds);
            }

            public bool IsSdCardSucceed { get; private set; }
            public bool IsMemorySucceed { get; private set; }
            public StorageInfo SdCardInfo { get; private set; }
            public StorageInfo MemoryInfo { get; private set; }
        }
    }
}
