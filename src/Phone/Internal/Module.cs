namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Module ids of the phone service protocol (ProtocalHeader.ModuleId).
    /// </summary>
    public enum Module
    {
        MODULE_PM = 2,
        MODULE_SYS = 19,
        MODULE_SHELL = 59
    }

    /// <summary>
    /// Commands of Module.MODULE_PM.
    /// </summary>
    public enum PmCommand
    {
        COMMAND_PM_INSTALLED_PACKAGES = 1,
        COMMAND_PM_INSTALL = 2,
        COMMAND_PM_UNINSTALL = 3,
        COMMAND_PM_INSTALLED_PACKAGE_DETAIL = 0x23
    }

    /// <summary>
    /// Commands of Module.MODULE_SYS (16 = system info and 65 = close are written as numbers).
    /// </summary>
    public enum SysCommand
    {
        COMMAND_SYS_QUERY_SDCARD_STORAGE_INFO = 1,
        COMMAND_SYS_QUERY_INTERNAL_MEM_STORAGE_INFO = 2,
        COMMAND_SYS_QUERY_ALL_EXTERNAL_STORAGE_INFO = 3,
        COMMAND_SYS_EXEC_DD = 4
    }
}
