namespace Elvidor.Phone.Internal
{
    /// <summary>
    /// Module id of the cleaning configuration import.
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
