/*
 * Pairs a package name with the operation type to apply to it.
 */
namespace Elvidor.GarbageClean.Internal
{
    public class AppCleanInfo
    {
        public string PackgaeName { get; set; }

        public OperationType Type { get; set; }
    }

}
