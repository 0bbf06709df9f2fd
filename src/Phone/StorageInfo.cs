/*
 * Plain holder for a storage volume's mount state, mount path, available size and capacity, with
 * no logic.
 */
namespace Elvidor.Phone
{
    public class StorageInfo
    {
        public bool Mounted
        {
            get;
            set;
        }

        public string MountedPath
        {
            get;
            set;
        }

        public ulong Available
        {
            get;
            set;
        }

        public ulong Capacity
        {
            get;
            set;
        }

        /// <summary>
        /// Starts unmounted, with a null path and zero sizes.
        /// </summary>
        public StorageInfo()
        {
            Mounted = false;
            MountedPath = null;
            Available = 0;
            Capacity = 0;
        }
    }
}
