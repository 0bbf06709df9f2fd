using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Yzf.Http;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// 在后台线程中逐个下载应用图标，并写入本地应用包（UpdateAppPackageIcon）；
    /// 队列下载完时触发Complete
    /// </summary>
    class IconDataLoader : IDisposable
    {
        private ILog _logger = LogManager.GetLogger("AppLocalModule");
        private Queue<KeyValuePair<AppPackage, string>> _queue = new Queue<KeyValuePair<AppPackage, string>>();
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private Thread _worker;

        public event Action Complete;

        public void AppendApp(AppPackage package, string iconUrl)
        {
            lock (_queue)
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                _queue.Enqueue(new KeyValuePair<AppPackage, string>(package, iconUrl));
                if (_worker == null)
                {
                    _worker = new Thread(LoadThreadFunc);
                    _worker.Name = "IconDataLoader";
                    _worker.IsBackground = true;
                    _worker.Start();
                }
            }
        }

        public void Dispose()
        {
            lock (_queue)
            {
                _queue.Clear();
                _cts.Cancel();
            }
        }

        private void LoadThreadFunc()
        {
            while (true)
            {
                KeyValuePair<AppPackage, string> item;
                lock (_queue)
                {
                    if (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    if (_queue.Count == 0)
                    {
                        _worker = null;
                        break;
                    }
                    item = _queue.Dequeue();
                }
                LoadIcon(item.Key, item.Value);
            }

            var handler = Complete;
            if (handler != null)
            {
                handler();
            }
        }

        private void LoadIcon(AppPackage package, string iconUrl)
        {
            if (package.IconData != null)
            {
                return;
            }
            var download = Configurator.GetManager().CreateDownload("OverrideDownloadStrategy");
            if (!download.Invoke(iconUrl, null, _cts.Token))
            {
                _logger.Error("Download icon failed. " + iconUrl + ", " + download.GetLastErrorMessage());
                return;
            }
            var model = LocalModuleInterface.LocalModel;
            if (model != null)
            {
                model.UpdateAppPackageIcon(package, download.GetDownloadedData());
            }
        }
    }
}
