namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Module ids of the phone service protocol, as the file-system and OTA requests name them.
    /// </summary>
    public enum ModuleDef
    {
        FILE_SYSTEM = 1,
        SYSTEM = 19
    }

    /// <summary>
    /// Commands of ModuleDef.FILE_SYSTEM (1 = state and 84 = pull are written as numbers).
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
    /// Commands of ModuleDef.SYSTEM besides SysCommand and SocketSystemCommandId.
    /// </summary>
    public enum Protocal_System
    {
        REQ_QUERY_OTA_INFO = 7
    }

    /// <summary>
    /// File record type (16 = directory).
    /// </summary>
    public enum EFileType
    {
        TYPE_32 = 32  // regular file
    }
}
