using Elvidor.SystemUpdate;

namespace Elvidor.Local
{
    public interface IOtaLocalModel
    {
        /// <summary>
        /// 尝试更新补丁包的FilePath字段
        /// </summary>
        /// <param name="patch"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        bool UpdatePatchFile(PatchModel patch, string filePath);

        /// <summary>
        /// Looks up a patch by patchName, the same key that DeletePatch(string) takes.
        /// </summary>
        PatchModel FindPatch(string patchName);
        PatchModel CreatePatch(string patchName, string fileUrl, int fileSize, string md5, string filePath);
        PatchModel CreateOrUpdatePatch(string patchName, string fileUrl, int fileSize, string md5, string filePath);
        bool DeletePatch(string patchName);
        /// <summary>
        /// Overload that deletes by model instance instead of by name.
        /// </summary>
        bool DeletePatch(PatchModel patchImpl);
        /// <summary>
        /// Blocking until the internet apk information was loaded.
        /// </summary>
        void WaitLoadDatabaseComplete();
    }
}
