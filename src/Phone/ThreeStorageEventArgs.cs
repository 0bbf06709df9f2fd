using System;

namespace Elvidor.Phone
{
    public class ThreeStorageEventArgs : EventArgs
    {
        public ThreeStorageEventArgs(StorageInfo sdCard, StorageInfo memory, StorageInfo mergedStorage)
        {
            this.SdCard = sdCard;
            this.Memory = memory;
            this.MergedStorage = mergedStorage;
        }

        public StorageInfo SdCard { get; private set; }
        public StorageInfo Memory { get; private set; }
        public StorageInfo MergedStorage { get; private set; }
    }
}
