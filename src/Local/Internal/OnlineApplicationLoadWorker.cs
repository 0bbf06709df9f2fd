using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Elvidor.WebService;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 在后台线程中从web服务取推荐应用列表，与本地推荐应用逐个比较，
    /// 通过事件通知需要新建、更新、删除的推荐应用
    /// </summary>
    class OnlineApplicationLoadWorker : IDisposable
    {
        private const int QueryTimeout = 10000;

        private ILog _logger = LogManager.GetLogger("AppLocalModule");
        private volatile bool _canceled;
        private List<ws.RecommendApp> _remoteApps;

        public event Action Completed;
        public event Action Canceled;
        public event Action RecommendAppLoadBegin;
        public event Action RecommendLoadComplete;
        public event Action RecommendLoadFailed;
        public event Action<ws.RecommendApp> RecommendTobeCreated;
        public event Action<RecommendPackage> RecommendTobeRemoved;
        public event Action<RecommendPackage, ws.RecommendApp> RecommendTobeUpdated;

        public void StartAsync(LocalModel2 localModel)
        {
            var thread = new Thread(() => LoadThreadFunc(localModel));
            thread.Name = "OnlineApplicationLoader";
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 最近一次从web服务取到的推荐应用列表（副本），尚未取到时为null
        /// </summary>
        public List<ws.RecommendApp> TakeRemoteRecommendApp()
        {
            var apps = _remoteApps;
            return apps == null ? null : new List<ws.RecommendApp>(apps);
        }

        public void Dispose()
        {
            _canceled = true;
        }

        private void LoadThreadFunc(LocalModel2 localModel)
        {
            try
            {
                localModel.WaitLoadDatabaseComplete();
                Raise(RecommendAppLoadBegin);

                List<ws.RecommendApp> remoteApps = WebServiceApi.QueryRecommendApps(QueryTimeout);
                if (_canceled)
                {
                    Raise(Canceled);
                    return;
                }
                if (remoteApps == null)
                {
                    Raise(RecommendLoadFailed);
                    Raise(Completed);
                    return;
                }
                _remoteApps = remoteApps;

                var remoteNames = new HashSet<string>();
                foreach (ws.RecommendApp remote in remoteApps)
                {
                    if (_canceled)
                    {
                        Raise(Canceled);
                        return;
                    }
                    if (!remote.HasPackageName)
                    {
                        continue;
                    }
                    remoteNames.Add(remote.PackageName);
                    var local = localModel.FindRecommendAppPackage(remote.PackageName) as RecommendPackage;
                    if (local == null)
                    {
                        var handler = RecommendTobeCreated;
                        if (handler != null)
                        {
                            handler(remote);
                        }
                    }
                    else if (IsChanged(local, RecommendAppDbRecordHelper.MakeFromRemote(remote)))
                    {
                        var handler = RecommendTobeUpdated;
                        if (handler != null)
                        {
                            handler(local, remote);
                        }
                    }
                }
                foreach (RecommendPackage local in localModel.TakeRecommendPackage())
                {
                    if (!remoteNames.Contains(local.PackageName))
                    {
                        var handler = RecommendTobeRemoved;
                        if (handler != null)
                        {
                            handler(local);
                        }
                    }
                }

                Raise(RecommendLoadComplete);
                Raise(Completed);
            }
            catch (Exception ex)
            {
                _logger.Error("Load recommend apps failed. " + ex.Message);
                Raise(RecommendLoadFailed);
                Raise(Completed);
            }
        }

        private static void Raise(Action handler)
        {
            if (handler != null)
            {
                handler();
            }
        }

        private static bool IsChanged(RecommendPackage local, RecommendAppDbRecord remote)
        {
            return local.DisplayName != remote.DisplayName
                || local.VersionCode != remote.VersionCode
                || local.FileSize != remote.FileSize
                || local.AppUrl != remote.AppUrl
                || local.DisplayOrder != remote.DisplayOrder
                || local.InstallCount != remote.InstallCount;
        }
    }
}
