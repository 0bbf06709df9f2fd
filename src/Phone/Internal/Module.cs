namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 手机服务协议的模块号（ProtocalHeader.ModuleId）。
    /// </summary>
    public enum Module
    {
        MODULE_PM = 2,
        MODULE_SYS = 19,
        MODULE_SHELL = 59
    }

    /// <summary>
    /// Module.MODULE_PM的命令。
    /// </summary>
    public enum PmCommand
    {
        COMMAND_PM_INSTALLED_PACKAGES = 1,
        COMMAND_PM_INSTALL = 2,
        COMMAND_PM_UNINSTALL = 3,
        COMMAND_PM_INSTALLED_PACKAGE_DETAIL = 0x23
    }

    /// <summary>
    /// Module.MODULE_SYS的命令（16=系统信息、65=关闭在代码中直接写成数字）。
    /// </summary>
    public enum SysCommand
    {
        COMMAND_SYS_QUERY_SDCARD_STORAGE_INFO = 1,
        COMMAND_SYS_QUERY_INTERNAL_MEM_STORAGE_INFO = 2,
        COMMAND_SYS_QUERY_ALL_EXTERNAL_STORAGE_INFO = 3,
        COMMAND_SYS_EXEC_DD = 4
    }
}
