using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvidor.Business;
using Elvidor.Phone;
using log4net;

namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// 垃圾清理页面的数据模型（单例）。EntryType记录用户从哪里进入垃圾清理（弹窗要求扫描或清理时由主窗口设置），
    /// 页面据此决定是否自动开始扫描、扫描后是否自动清理。
    /// 扫描：缓存垃圾（应用缓存、临时文件、卸载残留）、多余安装包和大文件、运行中的程序和自启软件，逐类向手机查询；
    /// 清理：把选中的文件路径（用分号分开）交给手机删除。
    /// </summary>
    public class GarbageInfor : ModelBase
    {
        private static readonly GarbageInfor _uniqueInstance = new GarbageInfor();

        private readonly ILog _logger = LogManager.GetLogger("GarbageModule");

        private EntryType _entryType = EntryType.Normal;

        private GarbageState _garbageState = GarbageState.NotStartCheck;

        private bool _isConnected;

        private bool _isShowShadow;

        private readonly SubCacheInfo _listCacheFiles = new SubCacheInfo(GarbageTypeEnum.CacheFiles);

        private readonly BaseGarbageModel _listBigFiles = new BaseGarbageModel(GarbageTypeEnum.BigFileInfo);

        private readonly BaseGarbageModel _listRunPrograms = new BaseGarbageModel(GarbageTypeEnum.RunningProgramInfo);

        private readonly UpdatableInfo _listUpdatableInfos = new UpdatableInfo(GarbageTypeEnum.UpdatableInfo);

        // 依次扫描、清理的三栏
        private readonly BaseGarbageModel[] _columns;

        private GarbageInfor()
        {
            _columns = new[] { _listCacheFiles, _listBigFiles, _listRunPrograms };
        }

        public static GarbageInfor UniqueInstance
        {
            get { return _uniqueInstance; }
        }

        public EntryType EntryType
        {
            get { return _entryType; }
            set
            {
                if (_entryType != value)
                {
                    _entryType = value;
                    this.RaisePropertyChanged("EntryType");
                }
            }
        }

        /// <summary>
        /// 整体的扫描/清理状态
        /// </summary>
        public GarbageState GarbageState
        {
            get { return _garbageState; }
            set
            {
                _garbageState = value;
                this.RaisePropertyChanged("GarbageState");
            }
        }

        /// <summary>
        /// 手机是否连接；连接断开时正在进行的扫描随之停止
        /// </summary>
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                this.RaisePropertyChanged("IsConnected");
            }
        }

        public bool IsShowShadow
        {
            get { return _isShowShadow; }
            set
            {
                _isShowShadow = value;
                this.RaisePropertyChanged("IsShowShadow");
            }
        }

        /// <summary>
        /// 扫描完成后显示详细信息（由GarbageDetail设置）
        /// </summary>
        public Action ShowDetailAction { get; set; }

        /// <summary>
        /// 扫描到某一栏时滚动到该栏（参数为栏目标题，由GarbageDetail设置）
        /// </summary>
        public Action<string> ShowCurrentColumn { get; set; }

        /// <summary>
        /// 缓存垃圾：应用缓存、临时文件、卸载残留
        /// </summary>
        public SubCacheInfo ListCacheFiles
        {
            get { return _listCacheFiles; }
        }

        /// <summary>
        /// 多余安装包、大文件
        /// </summary>
        public BaseGarbageModel ListBigFiles
        {
            get { return _listBigFiles; }
        }

        /// <summary>
        /// 运行加速：正在运行的程序、自启软件
        /// </summary>
        public BaseGarbageModel ListRunPrograms
        {
            get { return _listRunPrograms; }
        }

        public UpdatableInfo ListUpdatableInfos
        {
            get { return _listUpdatableInfos; }
        }

        /// <summary>
        /// 扫描（isClean为false）或清理全部选中的垃圾（isClean为true），在后台进行
        /// </summary>
        public void OperateGarbage(bool isClean)
        {
            IPhoneConnection connection = BeginOperation(isClean ? GarbageState.Cleanning : GarbageState.CheckingGarbage, "OperateGarbage");
            if (connection == null)
            {
                return;
            }

            SynchronizationContext context = SynchronizationContext.Current;
            Task.Factory.StartNew(() =>
            {
                if (isClean)
                {
                    _columns.ToList().ForEach(model =>
                        model.ListGroupInfor.ToList().ForEach(group => CleanGroup(connection, context, model, group)));
                    InvokeOnPage(context, () => GarbageState = GarbageState.CleanFinished);
                }
                else
                {
                    ScanGarbage(connection, context);
                }
            });
        }

        /// <summary>
        /// 清理某一类（一组）中选中的垃圾，在后台进行
        /// </summary>
        public void CleanGarbageByType(GarbageTypeEnum garbageTypeEnum)
        {
            IPhoneConnection connection = BeginOperation(GarbageState.Cleanning, "CleanGarbageByType");
            if (connection == null)
            {
                return;
            }

            SynchronizationContext context = SynchronizationContext.Current;
            Task.Factory.StartNew(() =>
            {
                foreach (BaseGarbageModel model in _columns)
                {
                    GarbageGroupInfor group = model.ListGroupInfor.FirstOrDefault(g => g.GarbageTypeEnum == garbageTypeEnum);
                    if (group != null)
                    {
                        CleanGroup(connection, context, model, group);
                    }
                }
                InvokeOnPage(context, () => GarbageState = GarbageState.CleanFinished);
            });
        }

        /// <summary>
        /// 没有扫描或清理在进行且手机已连接时进入state，返回手机的连接；否则返回null
        /// </summary>
        private IPhoneConnection BeginOperation(GarbageState state, string caller)
        {
            if (GarbageState == GarbageState.CheckingGarbage || GarbageState == GarbageState.Cleanning)
            {
                return null;
            }
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            IsConnected = connection != null;
            if (connection == null)
            {
                _logger.Warn("(" + caller + ") No phone connected.");
                return null;
            }

            GarbageState = state;
            return connection;
        }

        private void ScanGarbage(IPhoneConnection connection, SynchronizationContext context)
        {
            InvokeOnPage(context, () =>
            {
                _columns.ToList().ForEach(model =>
                {
                    model.ClearGroupInfor();
                    model.TotolGarbageVolume = 0;
                    model.TotalCleanGarbageVolume = 0;
                    model.GarbageState = GarbageState.NotStartCheck;
                });
            });

            string errorMessage = "";
            QueryGarbageInfoCallback callback = (info, opened) => OnGarbageReturn(context, info, false);
            bool finished = ScanColumn(context, _listCacheFiles, "缓存垃圾", () =>
                        connection.SecureQueryAppCacheInfo(callback, out errorMessage)
                        && connection.SecureQueryTemporayFileInfo(callback, out errorMessage)
                        && connection.SecureQueryAppUninstallRemainingInfo(callback, out errorMessage))
                && ScanColumn(context, _listBigFiles, "多余安装包,大文件", () => connection.SecureQueryUselessApkAndBigFileInfo(callback, out errorMessage))
                && ScanColumn(context, _listRunPrograms, "运行加速", () =>
                        connection.SecureQueryAppMemoryUsingInfo(callback, out errorMessage)
                        && connection.SecureQueryAutorunAppInfo(callback, out errorMessage));

            if (!finished)
            {
                _logger.Error("(ScanGarbage) Scan garbage stopped. " + errorMessage);
            }
            InvokeOnPage(context, () =>
            {
                GarbageState = finished ? GarbageState.CheckFinished : GarbageState.NotStartCheck;
                _columns.ToList().ForEach(model => model.GlobalGarbageState = GarbageState);
            });
            if (finished && ShowDetailAction != null)
            {
                InvokeOnPage(context, ShowDetailAction);
            }
        }

        private bool ScanColumn(SynchronizationContext context, BaseGarbageModel model, string caption, Func<bool> scan)
        {
            InvokeOnPage(context, () =>
            {
                model.GarbageState = GarbageState.CheckingGarbage;
                if (ShowCurrentColumn != null)
                {
                    ShowCurrentColumn(caption);
                }
            });
            bool result = scan();
            InvokeOnPage(context, () =>
            {
                model.ScanPath = string.Empty;
                model.GarbageState = result ? GarbageState.CheckFinished : GarbageState.NotStartCheck;
            });
            return result;
        }

        private void CleanGroup(IPhoneConnection connection, SynchronizationContext context, BaseGarbageModel model, GarbageGroupInfor group)
        {
            // 一组里可能有几类垃圾（缓存组里有缓存、临时文件、卸载残留），每类交给手机对应的清理请求
            foreach (GarbageTypeEnum detailType in group.ListDetailInfor.Select(gdi => gdi.GarbageTypeEnum).Distinct().ToList())
            {
                string cleanPath = string.Empty;
                group.ListDetailInfor.Where(gdi => gdi.GarbageTypeEnum == detailType && gdi.IsChecked && !string.IsNullOrEmpty(gdi.FilePath))
                    .ToList().ForEach(gdi => cleanPath += gdi.FilePath + ";");
                if (cleanPath == string.Empty)
                {
                    continue;
                }

                InvokeOnPage(context, () => model.GarbageState = GarbageState.Cleanning);
                string errorMessage = "";
                QueryGarbageInfoCallback callback = (info, opened) => OnGarbageReturn(context, info, true);
                bool result = false;
                switch (detailType)
                {
                    case GarbageTypeEnum.CacheFiles:
                        result = connection.SecureCleanAppCacheInfo(callback, cleanPath, out errorMessage);
                        break;
                    case GarbageTypeEnum.TemporaryFiles:
                        result = connection.SecureCleanTemporayFileInfo(callback, cleanPath, out errorMessage);
                        break;
                    case GarbageTypeEnum.UninstallRemainFiles:
                        result = connection.SecureCleanAppUninstallRemainingInfo(callback, cleanPath, out errorMessage);
                        break;
                    case GarbageTypeEnum.UselessAPKsAndBigFileInfo:
                        result = connection.SecureCleanUselessApkAndBigFileInfo(callback, cleanPath, out errorMessage);
                        break;
                    case GarbageTypeEnum.RunningProgramInfo:
                        result = connection.SecureCleanAppMemoryUsingInfo(callback, cleanPath, out errorMessage);
                        break;
                    case GarbageTypeEnum.AutorunAppInfo:
                        result = connection.SecureCleanAutorunAppInfo(callback, cleanPath, out errorMessage);
                        break;
                }
                if (!result)
                {
                    _logger.Error("(CleanGroup) Clean " + detailType + " failed. " + errorMessage);
                }
                InvokeOnPage(context, () => model.GarbageState = GarbageState.CleanFinished);
            }
        }

        /// <summary>
        /// 手机每返回一条扫描或清理结果调用一次；返回false时停止（手机已断开）
        /// </summary>
        private bool OnGarbageReturn(SynchronizationContext context, ScanReturnInfo info, bool isClean)
        {
            if (!IsConnected)
            {
                return false;
            }
            BaseGarbageModel model = ModelOf(info.GarbageType);
            if (model == null || string.IsNullOrEmpty(info.Path))
            {
                return true;
            }

            InvokeOnPage(context, () =>
            {
                GarbageGroupInfor group = model.ListGroupInfor.FirstOrDefault(g => g.GarbageTypeEnum == info.GarbageType) ?? model.ListGroupInfor.First();
                if (info.ScanState == ScanState.IsScanning)
                {
                    model.ScanPath = info.Path;
                }
                else if (isClean)
                {
                    // 清理掉的文件从列表中去掉
                    group.ListDetailInfor.Where(gdi => gdi.FilePath == info.Path).ToList().ForEach(gdi => group.ListDetailInfor.Remove(gdi));
                    model.TotalCleanGarbageVolume += info.FileSize;
                    model.TotolGarbageVolume -= info.FileSize;
                }
                else
                {
                    GarbageDetailInfor detail = new GarbageDetailInfor(info.GarbageType)
                    {
                        FilePath = info.Path,
                        Desc = string.IsNullOrEmpty(info.Name) ? System.IO.Path.GetFileName(info.Path.TrimEnd('/')) : info.Name,
                        Number = info.FileSize,
                        Icon = info.IconBytes,
                        IsChecked = info.IsSelected,
                    };
                    group.ListDetailInfor.Add(detail);
                    model.TotolGarbageVolume += info.FileSize;
                }
            });
            return true;
        }

        private BaseGarbageModel ModelOf(GarbageTypeEnum garbageType)
        {
            switch (garbageType)
            {
                case GarbageTypeEnum.CacheFiles:
                case GarbageTypeEnum.TemporaryFiles:
                case GarbageTypeEnum.UninstallRemainFiles:
                    return _listCacheFiles;
                case GarbageTypeEnum.UselessAPKsAndBigFileInfo:
                    return _listBigFiles;
                case GarbageTypeEnum.RunningProgramInfo:
                case GarbageTypeEnum.AutorunAppInfo:
                    return _listRunPrograms;
                default:
                    return null;
            }
        }

        /// <summary>
        /// 列表绑定在界面上，改动放到页面所在的线程上进行
        /// </summary>
        private static void InvokeOnPage(SynchronizationContext context, Action action)
        {
            if (context != null)
            {
                context.Send(state => action(), null);
            }
            else
            {
                action();
            }
        }
    }
}
