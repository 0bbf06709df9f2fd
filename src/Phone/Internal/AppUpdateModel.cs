/*
 * Looks up which installed, non-built-in apps have updates, handling one request at a time. A
 * refresh copies the app list, marks the state as requesting and runs the web request on a task.
 * The task fills the result list, sets the state to loaded or failed, and raises the requesting
 * and loaded events on its own thread. Callers either poll the Is methods or listen for
 * UpdateSummaryLoaded, then take a copy of the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Elvidor.Statis;
using Elvidor.WebService;
using Log = Elvidor.Log.ModuleInterface;
using Elvidor.Business;


namespace Elvidor.Phone.Internal
{
    internal class AppUpdateModel : ManagerModelBase, IAppUpdateModel
    {
        const Int32 LS_None = 0;
        const Int32 LS_FirstRequesting = 1;
        const Int32 LS_ManualRequesting = 2;
        const Int32 LS_Loaded = 3;
        const Int32 LS_LoadFailed = 4;

        // 列表获取
        volatile Int32 _lsUpdatable; // 0-none, 1-FirstRequesting, 2-ManualRequesting, 3-Loaded, 4-LoadFailed

        /// <summary>
        /// Snapshot of the non-built-in apps from the latest refresh; the task reads it to build
        /// the request.
        /// </summary>
        List<InstalledApplication> _cachedInstalledList;

        // 列表对象
        List<ws.AppReturn> _listUpdatables;

        public AppUpdateModel()
        {
            _cachedInstalledList = new List<InstalledApplication>();

            _listUpdatables = new List<ws.AppReturn>();
        }

        ~AppUpdateModel()
        {
            DisposeInternal(false);
        }

        public  Boolean IsUpdatableRequesting()
        {
            return _lsUpdatable == LS_FirstRequesting || _lsUpdatable == LS_ManualRequesting;
        }

        public  Boolean IsUpdatableLoaded()
        {
            return _lsUpdatable == LS_Loaded;
        }

        public Boolean IsUpdatableLoadFailed()
        {
            return _lsUpdatable == LS_LoadFailed;
        }

        /// <summary>
        /// Returns a new list in the Loaded state and null in every other state, including while a
        /// request runs and after a failure. The task fills _listUpdatables before it sets Loaded,
        /// so a copy taken here holds the whole result.
        /// </summary>
        public IList<ws.AppReturn> TakeUpdatableApplications()
        {
            List<ws.AppReturn> ret = null;

            if (_lsUpdatable == LS_Loaded)
            {
                ret = new List<ws.AppReturn>();
                ret.AddRange(_listUpdatables);
            }

            return ret;
        }

        /// <summary>
        /// 刷新升级
        /// </summary>
        public  void RefershUpdatableApplicationsAsync(IList<InstalledApplication> installedList)
        {
            // A refresh asked for while a request is running is dropped, not queued.
            if (_lsUpdatable == LS_FirstRequesting || _lsUpdatable == LS_ManualRequesting)
            {
                return;
            }

            // Set before the lists are cleared and the task starts, so the Is methods report
            // requesting straight away.
            _lsUpdatable = LS_FirstRequesting;

            _listUpdatables.Clear();

            _cachedInstalledList.Clear();
            foreach (var ia in installedList)
            {
                if (!ia.IsBuildIn)
                {
                    _cachedInstalledList.Add(ia);
                }
            }

            // Runs on a pool task, so this method returns before either event is raised.
            Task.Factory.StartNew(this.LoadFromInternet);
        }

        private void LoadFromInternet()
        {
            try
            {
                OnUpdateSummaryRequesting(EventArgs.Empty);

                // request
                var req = new ws.AppUpgradeReq.Builder();

                ws.AppReq.Builder appReq = null;
                foreach (var appinfo in _cachedInstalledList)
                {
                    appReq = new ws.AppReq.Builder();
                    appReq.Package = appinfo.PackageName;
                    appReq.VersionCode = appinfo.VersionCode;
                    req.AddPackages(appReq);
                }

                // A null reply, or one whose Result is false, counts as a failure.
                // UpdateSummaryLoaded is raised for failures too, so handlers must check
                // IsUpdatableLoadFailed.
                var ret = WebServiceApi.AppUpgradeReqApi(req.Build(), 10000);
                if (ret == null || !ret.Result)
                {
                    _lsUpdatable = LS_LoadFailed;
                    OnUpdateSummaryLoaded(EventArgs.Empty);
                    return;
                }
                for (int i = 0; i < ret.UpdatablesCount; ++i)
                {
                    var ar = ret.GetUpdatables(i);
                    _listUpdatables.Add(ar);
                }

                _lsUpdatable = LS_Loaded;
                OnUpdateSummaryLoaded(EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // 出错后不再停在“正在请求”，以后的刷新照常进行
                _lsUpdatable = LS_LoadFailed;
                OnUpdateSummaryLoaded(EventArgs.Empty);
                // When RethrowInGui returns false, the exception is rethrown on the task thread;
                // by then the state and the event have already been set.
                if (!DispatchedException.RethrowInGui(ex, null))
                {
                    throw;
                }
            }
        }

        #region 列表获取

        public event EventHandler UpdateSummaryRequesting;
        private void OnUpdateSummaryRequesting(EventArgs args)
        {
            // Copies the delegate first, so a handler removed on another thread between the null
            // check and the call cannot make the call hit null.
            EventHandler h = UpdateSummaryRequesting;
            if (h != null)
            {
                h(this, args);
            }
        }

        public event EventHandler UpdateSummaryLoaded;
        private void OnUpdateSummaryLoaded(EventArgs args)
        {
            EventHandler h = UpdateSummaryLoaded;
            if (h != null)
            {
                h(this, args);
            }
        }

        #endregion
    }
}
