namespace Elvidor.Phone.Internal
{
    public enum SocketError
    {
        SUCCESS = 0
    }

    /// <summary>
    /// 手机服务协议的模块号，存储查询与移动应用请求按此命名。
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
    /// 移动应用的状态（0=已移动）。
    /// </summary>
    public enum SocketPackageMoveError
    {
        SPME_FAILED = 1,
        SPME_EXSIT = 2,
        SPME_SPACE_INSUFFICIENT = 3
    }
}
