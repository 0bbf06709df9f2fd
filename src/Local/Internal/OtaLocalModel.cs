/*
 * Keeps an in-memory map from patch name to PatchModel, filled from the database by LoadDatabase
 * and kept in step with PatchDbAccess as patches are created and deleted. LoadDatabase sets a
 * manual-reset event, so callers of WaitLoadDatabaseComplete block until that first load has
 * finished and then pass straight through. Creates and deletes write to the database first and
 * change the map only when that write succeeds. Reads and changes of the map after loading lock
 * the dictionary object itself.
 */
using log4net;
using System.Collections.Generic;
using System.Threading;
using Elvidor.Business;
using Elvidor.Persistent;
using Elvidor.SystemUpdate;

namespace Elvidor.Local.Internal
{
    class OtaLocalModel : ManagerModelBase, IOtaLocalModel
    {
        #region 成员变量定义

        private ILog _logger;

        /// <summary>
        /// Starts unset and is set by LoadDatabase; nothing shown resets it.
        /// </summary>
        private ManualResetEvent _loadDatabaseCompleted;

        /// <summary>
        /// Keyed by patch name; Dictionary.Add throws on a name already present, both here during
        /// loading and in CreatePatch.
        /// </summary>
        private Dictionary<string, PatchModel> _namedPatchs;

        #endregion

        #region 构造和析构方法

        public OtaLocalModel()
        {
            _logger = LogManager.GetLogger("OtaModule");

            _loadDatabaseCompleted = new ManualResetEvent(false);

            _namedPatchs = new Dictionary<string, PatchModel>();
        }

        ~OtaLocalModel()
        {
            DisposeInternal(false);
        }

        #endregion

        #region 虚函数(Virtual)重载

        public override void SetupEventHandler()
        {

        }

        protected override void UnsetupEventHandler()
        {

        }

        /// <summary>
        /// After this the event field is null, so WaitLoadDatabaseComplete must not be called once
        /// the object has been released.
        /// </summary>
        protected override void FinalizeRelease()
        {
            _namedPatchs.Clear();

            _loadDatabaseCompleted.Dispose();
            _loadDatabaseCompleted = null;
        }

        #endregion

        #region 公共接口实现

        /// <summary>
        /// A null result from SelectAll leaves the map empty, but the event is still set and true
        /// is returned, so waiters are released either way.
        /// </summary>
        public bool LoadDatabase()
        {
            PatchDbAccess patchAccess = new PatchDbAccess();

            List<PatchModel> allRecords = patchAccess.SelectAll();
            if (allRecords != null)
            {
                foreach (PatchModel record in allRecords)
                {
                    _namedPatchs.Add(record.Name, record);
                }
            }

            _loadDatabaseCompleted.Set();

            return true;
        }

        /// <summary>
        /// Copies the values under the lock so callers can iterate without holding it; the
        /// PatchModel objects themselves are shared with the map, not copied.
        /// </summary>
        public List<PatchModel> TakeLocalPatchs()
        {
            List<PatchModel> patches = new List<PatchModel>();

            lock (_namedPatchs)
            {
                foreach (var eachDownload in _namedPatchs.Values)
                {
                    patches.Add(eachDownload);
                }
            }

            return patches;
        }

        private void DeleteUselessPatchs()
        {
        }

        /// <summary>
        /// Blocks until LoadDatabase has run; every later call returns at once because the event
        /// stays set.
        /// </summary>
        public void WaitLoadDatabaseComplete()
        {
            _loadDatabaseCompleted.WaitOne();
        }
        
        /// <summary>
        /// Selects patches that have a usable URL (longer than 10 characters) but no local file; a
        /// path of 2 characters or fewer counts as missing without checking the disk. Jobs are
        /// scheduled after the lock is released, from the copied list.
        /// </summary>
        private void HandleNormalAppDownload()
        {
            IOtaModule otaModule = OtaModuleInterface.OtaSubject;
            // Without a registered OTA module nothing is scheduled.
            if (otaModule == null)
            {
                return;
            }

            List<PatchModel> unfinishedPatchs = new List<PatchModel>();

            lock (_namedPatchs)
            {
                foreach (PatchModel patch in _namedPatchs.Values)
                {
                    string filePath = patch.Path;

                    bool urlReady = (patch.Url != null && patch.Url.Length > 10);
                    bool fileExist = (filePath!=null && filePath.Length > 2 && System.IO.File.Exists(filePath));

                    if (!fileExist)
                    {
                        if (urlReady)
                        {
                            unfinishedPatchs.Add(patch);
                        }
                    }
                }
            }

            foreach (PatchModel mode in unfinishedPatchs)
            {
                otaModule.ScheduleOtaJob(
                   mode.Path,
                   mode.Url,
                   mode.Name,
                   mode.Size
                   );
            }
        }

        public bool UpdatePatchFile(PatchModel patch, string filePath)
        {
            PatchModel newPatch = new PatchModel();
            // The file is copied into the managed directory under the patch name, and the new
            // PatchModel carries only that returned path for UpdateOne to apply.
            newPatch.Path = Elvidor.Directory.ModuleInterface.DirectoryService.CopyRomFileToManagedDir(filePath, patch.Name);

            PatchDbAccess patchAccess = new PatchDbAccess();

            // Locking the patch object serialises concurrent updates of the same patch.
            lock (patch)
            {
                if (patchAccess.UpdateOne(patch, newPatch))
                {
                    return true;
                }
            }

            return false;
        }

        public PatchModel FindPatch(string patchName)
        {
            PatchModel patch = null;

            lock (_namedPatchs)
            {
                // Leaves patch null when the name is absent; a null name makes TryGetValue throw.
                _namedPatchs.TryGetValue(patchName, out patch);
            }

            return patch;
        }

        public PatchModel CreatePatch(string patchName, string fileUrl, int fileSize, string md5, string filePath)
        {
            PatchModel newPatch = new PatchModel()
            {
                Name = patchName,
                Url = fileUrl,
                Size = fileSize,
                Md5 = md5,
                Path = filePath
            };

            PatchDbAccess patchAccess = new PatchDbAccess();
            // The map entry is added only after the database insert succeeds; a failed insert
            // returns null and leaves the map unchanged.
            if (patchAccess.InsertOne(newPatch))
            {
                lock (_namedPatchs)
                {
                    _namedPatchs.Add(patchName, newPatch);
                }

                return newPatch;
            }

            return null;
        }

        public PatchModel CreateOrUpdatePatch(string patchName, string fileUrl, int fileSize, string md5, string filePath)
        {
            PatchModel preDefinedPatch = FindPatch(patchName);

            // When a patch with this name exists it is returned as is, and the given URL, size,
            // md5 and path are ignored.
            if (preDefinedPatch == null)
            {
                return this.CreatePatch(patchName, fileUrl, fileSize, md5, filePath);
            }

            return preDefinedPatch;
        }

        public bool DeletePatch(string patchName)
        {
            PatchDbAccess patchAccess = new PatchDbAccess();

            // The map entry is removed only when the database delete reports success; otherwise
            // false is returned and the map is left as it was.
            if (patchAccess.DeleteOne(patchName))
            {
                lock (_namedPatchs)
                {
                    if (_namedPatchs.ContainsKey(patchName))
                    {
                        _namedPatchs.Remove(patchName);
                    }
                }

                return true;
            }

            return false;
        }

        public bool DeletePatch(PatchModel patch)
        {
            var usePatch = patch;
            PatchDbAccess patchAccess = new PatchDbAccess();

            // Same flow as the name-based overload, keyed by patch.Name; a null patch throws here.
            if (patchAccess.DeleteOne(usePatch.Name))
            {
                lock (_namedPatchs)
                {
                    if (_namedPatchs.ContainsKey(usePatch.Name))
                    {
                        _namedPatchs.Remove(usePatch.Name);
                    }
                }

                return true;
            }

            return false;
        }

        #endregion
    }
}
