namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 手机服务协议的模块号，文件系统与OTA请求按此命名。
    /// </summary>
    public enum ModuleDef
    {
        FILE_SYSTEM = 1,
        SYSTEM = 19
    }

    /// <summary>
    /// ModuleDef.FILE_SYSTEM的命令（1=取状态、84=拉取文件在代码中直接写成数字）。
    /// </summary>
    public enum Protocal_FileSystem
    {
        REQ_FS_PUT = 2,
        REQ_FS_DELETE = 3,
        REQ_FS_MOVE = 4,
        REQ_FS_COPY = 5,
        REQ_FS_MKDIR = 6
    }

    /// <summary>
    /// ModuleDef.SYSTEM中SysCommand与SocketSystemCommandId之外的命令。
    /// </summary>
    public enum Protocal_System
    {
        REQ_QUERY_OTA_INFO = 7
    }

    /// <summary>
    /// 文件记录的类型（16=目录）。
    /// </summary>
    public enum EFileType
    {
        TYPE_32 = 32  // 普通文件
    }
}
