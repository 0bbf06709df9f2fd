namespace Elvidor.Phone.Internal
{
    public enum SocketError
    {
        SUCCESS = 0
    }

    /// <summary>
    /// Module ids of the phone service protocol, as the storage and move-package requests name them.
    /// </summary>
    public enum SocketModuleId
    {
        SMI_PACKAGE = 2,
        SMI_SYSTEM = 19
    }

    public enum SocketSystemCommandId
    {
        SSCI_QUERY_ALL_STORAGE = 8,
        SSCI_QUERY_ALL_MEMORY = 9
    }

    public enum SocketPackageCommandId
    {
        SPCI_MOVE_PACKAGE = 5
    }

    public enum SocketPackageMoveType
    {
        SPMMT_APP_TO_SD = 1
    }

    /// <summary>
    /// Status of a package move (0 = moved).
    /// </summary>
    public enum SocketPackageMoveError
    {
        SPME_FAILED = 1,
        SPME_EXSIT = 2,
        SPME_SPACE_INSUFFICIENT = 3
    }
}
