using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Elvidor.Business.Model;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 在后台清理PC上的缓存文件：删除托管目录中不在使用列表里的文件
    /// </summary>
    class CleanGarbageWorker
    {
        private ILog _logger = LogManager.GetLogger("AppLocalModule");

        /// <summary>
        /// 启动清理任务
        /// </summary>
        /// <param name="fileType">缓存文件类型，目前只有应用包(GarbageFile_Apk)</param>
        /// <param name="usedFiles">仍在使用、需要保留的文件</param>
        public void StartTask(GarbageFileType fileType, List<string> usedFiles)
        {
            if (fileType != GarbageFileType.GarbageFile_Apk)
            {
                _logger.Warn("CleanGarbageWorker does not clean file type " + fileType);
                return;
            }
            string directory = Elvidor.Directory.ModuleInterface.DirectoryService.GetManagedApplicationPath();
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in usedFiles)
            {
                keep.Add(Path.GetFullPath(path));
            }
            Task.Factory.StartNew(() => CleanDirectory(directory, "*.apk", keep));
        }

        private void CleanDirectory(string directory, string pattern, HashSet<string> keep)
        {
            if (!System.IO.Directory.Exists(directory))
            {
                return;
            }
            foreach (string file in System.IO.Directory.GetFiles(directory, pattern))
            {
                if (keep.Contains(Path.GetFullPath(file)))
                {
                    continue;
                }
                try
                {
                    File.Delete(file);
                    _logger.Info("Garbage file deleted. " + file);
                }
                catch (Exception ex)
                {
                    _logger.Error("Delete garbage file failed. " + file + ", " + ex.Message);
                }
            }
        }
    }
}
