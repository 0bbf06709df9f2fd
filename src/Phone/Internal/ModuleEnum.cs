namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// 清理配置导入的模块号。
    /// </summary>
    public enum ModuleEnum
    {
        ModCleanTrash = 61
    }

    public enum CleanCommandEnum
    {
        CmdUpdateGarbage = 1,
        CmdUpdateMemory = 2,
        CmdUpdateAutorunApp = 3
    }
}
