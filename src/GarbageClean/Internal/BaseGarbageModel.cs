/*
 * Models one category of scan results as groups of detail items, chosen by the type passed to the
 * constructor. The constructor creates the groups for that type and subscribes to each group's
 * detail list. Any add or remove then refreshes the model's flags and each group's selection
 * flags, and gives new items a callback so later check-box changes refresh the groups too.
 * AllSelectedFiles and IsHaveGarbage are recomputed from the groups on every read. The
 * TotolGarbageVolume setter also calls into the home page view model for the memory and big-file
 * types.
 */
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Elvidor.Business;

namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// 基础垃圾模型
    /// </summary>
    public class BaseGarbageModel : Elvidor.Business.ModelBase
    {
        private bool _isExtend = true;
        private string _allSelectedFiles = string.Empty;


        private GarbageState _garbageState = GarbageState.NotStartCheck;

        private GarbageState _globalGarbageState = GarbageState.NotStartCheck;

        private GarbageTypeEnum _garbageTypeEnum = GarbageTypeEnum.CacheFiles;

        private string _scanPath = string.Empty;

        /// <summary>
        /// Protected so a subclass that overrides TotolGarbageVolume can still store into it.
        /// </summary>
        protected double _totolGarbageVolume = 0;

        private double _totalCleanGarbageVolume = 0;

        private ObservableCollection<GarbageGroupInfor> _listGroupInfor = new ObservableCollection<GarbageGroupInfor>();

        public bool IsMenuClean { get; set; }

        public double TempTotalGarbage { get; set; }

        public int ReduceScore { get; set; }

        public string AllSelectedFiles
        {
            get
            {
                // Rebuilt from scratch on each read, so the field only holds the last result.
                // Groups are walked in order, then their items, and every checked item with a
                // non-empty path is appended followed by ';'. Checked paths a and b give "a;b;",
                // and nothing checked gives an empty string.
                _allSelectedFiles = string.Empty;
                ListGroupInfor.ToList().ForEach(ggi =>
                {
                    ggi.ListDetailInfor.ToList().ForEach(gdi =>
                    {
                        if (gdi.FilePath != string.Empty && gdi.IsChecked == true)
                        {
                            _allSelectedFiles += gdi.FilePath + ";";
                        }

                    });
                });
                return _allSelectedFiles;
            }
        }

        public virtual bool IsHaveGarbage
        {
            get
            {
                // True when any group holds at least one item, checked or not; a model whose type
                // added no groups returns false.
                return ListGroupInfor.ToList().Exists(ggi => ggi.ListDetailInfor.Count > 0);
            }
        }

        public GarbageState GlobalGarbageState
        {
            get { return _globalGarbageState; }
            set
            {
                // The value is pushed to every group currently in the list before the model's own
                // notification is raised.
                _globalGarbageState = value;
                ListGroupInfor.ToList().ForEach(ggi => ggi.GlobalGarbageState = value);
                RaisePropertyChanged("GlobalGarbageState");
            }
        }

        public GarbageState GarbageState
        {
            get { return _garbageState; }
            set
            {
                _garbageState = value;
                RaisePropertyChanged("GarbageState");
            }
        }


        public virtual double TotolGarbageVolume
        {
            get { return _totolGarbageVolume; }
            set
            {
                _totolGarbageVolume = value;
                RaisePropertyChanged("TotolGarbageVolume");
                // After storing and notifying, only RunningProgramInfo and BigFileInfo trigger a
                // home-page refresh, of memory or storage respectively; the early return keeps the
                // two calls exclusive.
                if (_garbageTypeEnum == GarbageTypeEnum.RunningProgramInfo)
                {
                    Local.Internal.PageHomeViewModel.UniqueInstance.GetMemoryGarbage();
                    return;
                }
                if (_garbageTypeEnum == GarbageTypeEnum.BigFileInfo)
                {
                    Local.Internal.PageHomeViewModel.UniqueInstance.GetStorageGarbage();
                }

            }
        }

        public double TotalCleanGarbageVolume
        {
            get { return _totalCleanGarbageVolume; }
            set
            {
                _totalCleanGarbageVolume = value;
                RaisePropertyChanged("TotalCleanGarbageVolume");
            }
        }

        public GarbageTypeEnum GarbageTypeEnum
        {
            get { return _garbageTypeEnum; }
            set
            {
                _garbageTypeEnum = value;
                RaisePropertyChanged("GarbageTypeEnum");
            }
        }

        public string ScanPath
        {
            get { return _scanPath; }
            set
            {
                _scanPath = value;
                RaisePropertyChanged("ScanPath");
            }
        }

        public bool IsExtend
        {
            get { return _isExtend; }
            set
            {
                _isExtend = value;
                RaisePropertyChanged("IsExtend");
            }
        }

        /// <summary>
        /// The base always reports true; UpdatableInfo overrides this with a check on its items.
        /// </summary>
        public virtual bool IsHaveSystemUpdateInfo
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The setter raises no notification and attaches no handler; only the constructor
        /// subscribes, and only to the detail lists of the groups it created.
        /// </summary>
        public ObservableCollection<GarbageGroupInfor> ListGroupInfor
        {
            get { return _listGroupInfor; }
            set { _listGroupInfor = value; }
        }

        public BaseGarbageModel(GarbageTypeEnum gte)
        {
            GarbageTypeEnum = gte;
            switch (gte)
            {
                case GarbageTypeEnum.CacheFiles:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.CacheFiles, ""));
                    break;
                case GarbageTypeEnum.RunningProgramInfo:
                    // RunningProgramInfo is the only type that gets two groups, the second typed
                    // AutorunAppInfo; each other listed type gets one group with an empty caption.
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.RunningProgramInfo, "占用内存"));
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.AutorunAppInfo, "自启软件"));
                    break;
                case GarbageTypeEnum.BigFileInfo:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.BigFileInfo, ""));
                    break;
                case GarbageTypeEnum.BackUpInfo:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.BackUpInfo, ""));
                    break;
                case GarbageTypeEnum.VirusInfo:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.VirusInfo, ""));
                    break;
                case GarbageTypeEnum.UpdatableInfo:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.UpdatableInfo, ""));
                    break;
                case GarbageTypeEnum.RecommendAppInfo:
                    ListGroupInfor.Add(new GarbageGroupInfor(GarbageTypeEnum.RecommendAppInfo, ""));
                    break;
                // Any other type, such as TemporaryFiles, gets no groups, so IsHaveGarbage stays
                // false and the handler below is never attached.
                default:
                    break;
            }
            ListGroupInfor.ToList().ForEach(ggi =>
            {
                ggi.ListDetailInfor.CollectionChanged += _listDetailInfor_CollectionChanged;
            });
        }

        /// <summary>
        /// Runs for every change to any group's detail list. It also raises names declared only in
        /// UpdatableInfo, so that subclass's counts refresh through this single handler.
        /// </summary>
        private void _listDetailInfor_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("IsHaveGarbage");
            RaisePropertyChanged("IsHaveSystemUpdateInfo");
            RaisePropertyChanged("TotolGarbageVolume");
            RaisePropertyChanged("TotalUpdateSoftware");
            RaisePropertyChanged("IsHaveGarbage");
            RaisePropertyChanged("IsHaveUpdateGarbage");
            ListGroupInfor.ToList().ForEach(ggi => { ggi.RaiseIsHaveSelectedFileProperty(); });
            // Added items get a callback that refreshes every group's IsHaveSelectedFile and
            // DetailInfoCount when their IsChecked changes; it replaces any callback they already
            // had.
            if (e.NewItems != null && e.NewItems.Count > 0)
            {
                foreach (GarbageDetailInfor gdi in e.NewItems)
                {
                    gdi.RaisePropertyAction = () => { ListGroupInfor.ToList().ForEach(ggi => { ggi.RaiseIsHaveSelectedFileProperty(); }); };
                }
            }
            // Removed items drop the callback so they no longer refresh this model.
            if (e.OldItems != null && e.OldItems.Count > 0)
            {
                foreach (GarbageDetailInfor gdi in e.OldItems)
                {
                    gdi.RaisePropertyAction = null;
                }
            }
        }

        public void ClearGroupInfor()
        {
            // Each Clear fires the collection handler once per group, refreshing the counts and
            // flags.
            ListGroupInfor.ToList().ForEach(g => g.ListDetailInfor.Clear());
        }
    }
}
