/*
 * Drives a phone-garbage scan-and-clean workflow for a WPF view through one shared view model. A
 * bound command calls OperateGarbage, which picks a scan or a clean from GarbageState and runs it
 * as a new task. The scan queries five garbage categories over the open phone connection, sums
 * their sizes into GarbageInfo and compares the total with a threshold of 100. The clean deletes
 * each category marked as found and adds its size to CleanedFiles. A stopwatch restarted after
 * each clean makes scans within three minutes skip the phone, connection events reset state and
 * stopwatch, and VolumeConvertor formats sizes for display.
 */
using Elvidor.Business;
using Elvidor.GarbageClean.Internal;
using Elvidor.Helper;
using Elvidor.Phone;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace Elvidor.GarbageClean
{
    /// <summary>
    /// The private constructor and UniqueInstance give one shared instance; every state property
    /// raises change notifications for bindings, and scans and cleans change the same GarbageInfo
    /// from tasks started by OperateGarbage.
    /// </summary>
    public sealed class GarbageViewModel : ModelBase
    {
        /// <summary>
        /// Created lazily on first read by GetGarbageViewModel, so the first caller also subscribes
        /// the instance to the connection events.
        /// </summary>
        public static GarbageViewModel UniqueInstance
        {
            get { return GetGarbageViewModel(); }
        }

        /// <summary>
        /// Compared with TotolGarbageVolume: CheckGarbage and CleanGarbage use &gt;=, CheckDetail
        /// and ChangeCheckColor use &gt;, so a total of exactly 100 counts as over only in the
        /// first pair.
        /// </summary>
        private const double _GarbageThreshHold = 100;

        /// <summary>
        /// Shared by the scan, the clean and the connection handlers; the setter raises no change
        /// notification, and OnConnectionEstablished replaces it only when it is null.
        /// </summary>
        private GarbageInfo _garbageInfo = new GarbageInfo();
        public GarbageInfo GarbageInfo
        {
            get { return _garbageInfo; }
            set { _garbageInfo = value; }
        }

        GarbageState _garbageState = GarbageState.NotStartCheck;
        /// <summary>
        /// Holds the state OperateGarbage found when last called, recorded before the started task
        /// changes GarbageState.
        /// </summary>
        GarbageState _lastgarbageState = GarbageState.NotStartCheck;
        public GarbageState GarbageState
        {
            get { return _garbageState; }
            set
            {
                _garbageState = value;
                RaisePropertyChanged("GarbageState");
            }
        }

        public GarbageState LastgarbageState
        {
            get { return _lastgarbageState; }
            set
            {
                _lastgarbageState = value;
                RaisePropertyChanged("LastgarbageState");
            }
        }

        /// <summary>
        /// 按钮绑定的具体命令
        /// </summary>
        private RelayCommand _clickCommand;
        /// <summary>
        /// Created on first read; the command parameter is ignored and every execution goes to
        /// OperateGarbage, so the same button scans or cleans depending on GarbageState.
        /// </summary>
        public ICommand ClickCommand
        {
            get
            {
                if (_clickCommand == null)
                {
                    _clickCommand = new RelayCommand(param => this.OperateGarbage());
                }
                return _clickCommand;
            }
        }

        private bool _PhoneConnectStatus = false;
        /// <summary>
        /// Set only by the constructor and the connection handlers; a lost connection just flips
        /// this flag and leaves GarbageState and GarbageInfo as they are.
        /// </summary>
        public bool PhoneConnectStatus
        {
            get { return _PhoneConnectStatus; }
            private set
            {
                _PhoneConnectStatus = value;
                RaisePropertyChanged("PhoneConnectStatus");
            }
        }

        private bool _IsShowGarabeg = true;

        /// <summary>
        /// Cleared when a scan starts and set again when a phone connects.
        /// </summary>
        public bool IsShowGarabeg
        {
            get { return _IsShowGarabeg; }
            set
            {
                _IsShowGarabeg = value;
                RaisePropertyChanged("IsShowGarabeg");
            }
        }
        private bool _IsAutoClean = false;
        public bool IsAutoClean
        {
            get { return _IsAutoClean; }
            set { _IsAutoClean = value; }
        }
        /// <summary>
        /// Restarted at the end of every CleanGarbage call and stopped and zeroed on connection;
        /// while it runs and reads under 180000 ms, CheckGarbage does not query the phone.
        /// </summary>
        private Stopwatch _clearWatcher = new Stopwatch();

        /// <summary>
        /// Private so the only instance comes from GetGarbageViewModel.
        /// </summary>
        private GarbageViewModel()
        {
            _garbageInfo = new GarbageInfo();
            // Reads the current connection so the status is right at creation even if no
            // ConnectionEstablished event follows.
            IPhoneConnection phoneConnection = PhoneModuleInterface.GetOpenedConnection();
            if (phoneConnection != null)
            {
                //连接机器
                PhoneConnectStatus = true;

            }
            // Handlers are attached only here; with a single instance they are attached once, and
            // if the manager is null connection changes are never tracked.
            IConnectionManager handler = PhoneModuleInterface.ConnectionManager;
            if (handler != null)
            {
                handler.ConnectionLosed += OnConnectionLosed;
                handler.ConnectionEstablished += OnConnectionEstablished;
            }
        }

        /// <summary>
        /// 根据当前状态开始扫描或清理
        /// </summary>
        public void OperateGarbage()
        {
            // Saved before the task starts so bindings can tell which state this click began from.
            LastgarbageState = _garbageState;
            Task operateTask = null;
            // Scan-side states (not started, scanning, cleaned, no garbage) start a scan and
            // found-garbage states start a clean; any other value, such as Cleanning or
            // CheckExceed100, starts nothing, so clicks during a clean are ignored.
            switch (_garbageState)
            {
                case GarbageState.NotStartCheck:
                case GarbageState.CheckingGarbage:
                case GarbageState.CleanFinished:
                case GarbageState.NoGarbage:
                case GarbageState.EnhanceNoGarbage:
                    operateTask = new Task(CheckGarbage);
                    break;
                case GarbageState.NotStartedAndHaveGarbage:
                case GarbageState.CheckFinished:
                    operateTask = new Task(CleanGarbage);
                    break;
            }
            if (operateTask != null)
            {
                // Started without awaiting, so the caller returns at once while the scan or clean
                // runs asynchronously.
                operateTask.Start();
            }
        }

        /// <summary>
        /// 线程锁，为了防止多线程都去创建单例
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// 单例
        /// </summary>
        private static GarbageViewModel _garbageViewModel = null;
        /// <summary>
        /// 获取单例
        /// </summary>
        private static GarbageViewModel GetGarbageViewModel()
        {
            // The outer check skips the lock once the instance exists; the inner check stops a
            // second construction when two threads passed the outer check together.
            if (_garbageViewModel == null)
            {
                Monitor.Enter(_lock);
                if (_garbageViewModel == null)
                {
                    GarbageViewModel model = new GarbageViewModel();
                    // Publishes the fully built instance with a full fence so other threads
                    // reading the field see a constructed object.
                    Interlocked.Exchange(ref _garbageViewModel, model);
                }
                Monitor.Exit(_lock);
            }
            return _garbageViewModel;
        }

        /// <summary>
        /// 用于在首次扫描或是手机插上连接时判断某些垃圾类型有没有扫描过，
        /// 如果刚清理过，三分钟内不再重新扫描
        /// </summary>
        public void CheckGarbage()
        {
            // Hides the garbage view and clears earlier results before either path below.
            IsShowGarabeg = false;
            GarbageInfo.Restore();

            // Within three minutes (180000 ms) of the last clean the phone is not queried: a scan
            // 60 s after cleaning takes this branch, one at 200 s or after a reconnect does not.
            if (_clearWatcher.IsRunning && _clearWatcher.ElapsedMilliseconds < 180000)
            {
                GarbageState = GarbageState.CheckingGarbage;
                //刷新表格显示
                _garbageInfo.TotolGarbageVolume = 0;
                // Each category is reset after a 100 ms pause so the table updates row by row; the
                // whole branch takes about half a second.
                System.Threading.Thread.Sleep(100);
                _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                System.Threading.Thread.Sleep(100);
                _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                System.Threading.Thread.Sleep(100);
                _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                System.Threading.Thread.Sleep(100);
                _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                System.Threading.Thread.Sleep(100);
                _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.NotFoundFiles;

                // Ends in NoGarbage, which OperateGarbage maps back to a scan on the next click.
                GarbageState = GarbageState.NoGarbage;
                return;
            }
            GarbageState = GarbageState.CheckingGarbage;
            // CheckDetail sets its own final state, but the check below overwrites it, so that >=
            // comparison decides the state the view ends with.
            CheckDetail();
            // Both outcomes are clean states in OperateGarbage, so the next click cleans whether
            // or not the total reached the threshold; only the displayed state differs.
            if (_garbageInfo.TotolGarbageVolume >= _GarbageThreshHold)
            {
                GarbageState = GarbageState.NotStartedAndHaveGarbage;

            }
            else
            {
                GarbageState = GarbageState.CheckFinished;
            }
        }

        /// <summary>
        /// Cleans each category whose column is FoundFiles, in the same order the scan checks them,
        /// moving the column through Cleanning to CleanFinished.
        /// </summary>
        private void CleanGarbage()
        {
            bool overFlag = false;
            // Captured before any category is cleaned, from the total left by the last scan.
            if (_garbageInfo.TotolGarbageVolume >= _GarbageThreshHold)
            {
                overFlag = true;
            }
            GarbageState = GarbageState.Cleanning;
            // With no open connection nothing is cleaned and the state stays Cleanning, but the
            // stopwatch below is still restarted.
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            if (connection != null)
            {
                /////////将垃圾文件、缓存垃圾、卸载残留、广告垃圾清除；
                bool allSuc = true;
                if (_garbageInfo.CacheFiles.GargageColumnState == GarbageColumnState.FoundFiles)
                {
                    _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.Cleanning;
                    // A failed clean still adds the category's size to CleanedFiles and marks the
                    // column CleanFinished; the result only changes allSuc.
                    if (!connection.SecureCleanGarbage(GarbageType.CacheFiles))
                    {
                        allSuc = false;
                    }
                    _garbageInfo.CleanedFiles += _garbageInfo.CacheFiles.FileSize;
                    _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.CleanFinished;
                }
                if (_garbageInfo.GarbageFiles.GargageColumnState == GarbageColumnState.FoundFiles)
                {
                    _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.Cleanning;
                    if (!connection.SecureCleanGarbage(GarbageType.GarbageFiles))
                    {
                        allSuc = false;
                    }
                    _garbageInfo.CleanedFiles += _garbageInfo.GarbageFiles.FileSize;
                    _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.CleanFinished;
                }
                if (_garbageInfo.MemoryFiles.GargageColumnState == GarbageColumnState.FoundFiles)
                {
                    _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.Cleanning;
                    if (!connection.SecureCleanGarbage(GarbageType.MemoryFiles))
                    {
                        allSuc = false;
                    }
                    _garbageInfo.CleanedFiles += _garbageInfo.MemoryFiles.FileSize;
                    _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.CleanFinished;
                }
                if (_garbageInfo.UninstallRemainFiles.GargageColumnState == GarbageColumnState.FoundFiles)
                {
                    _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.Cleanning;
                    if (!connection.SecureCleanGarbage(GarbageType.UninstallRemainFiles))
                    {
                        allSuc = false;
                    }
                    _garbageInfo.CleanedFiles += _garbageInfo.UninstallRemainFiles.FileSize;
                    _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.CleanFinished;
                }
                if (_garbageInfo.InstalledApks.GargageColumnState == GarbageColumnState.FoundFiles)
                {
                    _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.Cleanning;
                    if (!connection.SecureCleanGarbage(GarbageType.InstalledApks))
                    {
                        allSuc = false;
                    }
                    _garbageInfo.CleanedFiles += _garbageInfo.InstalledApks.FileSize;
                    _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.CleanFinished;
                }
                // After cleaning a total of 100 or more, CleanJustFinished shows for one second
                // before CleanFinished replaces it.
                if (overFlag == true)
                {
                    GarbageState = GarbageState.CleanJustFinished;
                    System.Threading.Thread.Sleep(1000);
                }
                GarbageState = GarbageState.CleanFinished;
                // If CleanedFiles is still zero, for example when no column was FoundFiles,
                // NoGarbage is shown instead.
                if (_garbageInfo.CleanedFiles == 0)
                {
                    GarbageState = GarbageState.NoGarbage;
                }
            }
            // Reset stops and zeroes the stopwatch and Start times from zero, opening the
            // three-minute window that CheckGarbage tests.
            _clearWatcher.Reset();
            _clearWatcher.Stop();
            _clearWatcher.Start();
        }
        /// <summary>
        /// Queries the five categories in a fixed order over the open connection, passing
        /// GarbageInfo each time; the entry's FileSize read afterwards picks FoundFiles or
        /// NotFoundFiles and may update the total.
        /// </summary>
        private void CheckDetail()
        {
            // Passed by reference to ChangeCheckColor for every category of this scan, so the
            // exceed state is raised at most once per scan.
            bool isChanged = false;
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            if (connection != null)
            {
                bool allSuc = true;
                _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.Checking;
                if (connection.SecureQueryGarbageInfo(GarbageInfo, GarbageType.CacheFiles))
                {
                    // Only a nonzero size recomputes the total, so a zero-size category leaves it
                    // unchanged.
                    if (_garbageInfo.CacheFiles.FileSize != 0)
                    {
                        _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.FoundFiles;
                        SetGarbageTotalVolume();
                    }
                    else
                    {
                        _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                    }
                    this.ChangeCheckColor(ref isChanged);
                }
                else
                {
                    // A failed query zeroes the size and shows the column as not found instead of
                    // keeping earlier data.
                    allSuc = false;
                    _garbageInfo.CacheFiles.FileSize = 0;
                    _garbageInfo.CacheFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                }

                _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.Checking;
                if (connection.SecureQueryGarbageInfo(GarbageInfo, GarbageType.GarbageFiles))
                {
                    if (_garbageInfo.GarbageFiles.FileSize != 0)
                    {
                        _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.FoundFiles;
                        SetGarbageTotalVolume();
                    }
                    else
                    {
                        _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                    }
                    this.ChangeCheckColor(ref isChanged);
                }
                else
                {
                    allSuc = false;
                    _garbageInfo.GarbageFiles.FileSize = 0;
                    _garbageInfo.GarbageFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                }
                _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.Checking;
                if (connection.SecureQueryGarbageInfo(GarbageInfo, GarbageType.MemoryFiles))
                {
                    if (_garbageInfo.MemoryFiles.FileSize != 0)
                    {
                        _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.FoundFiles;
                        SetGarbageTotalVolume();
                    }
                    else
                    {
                        _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                    }
                    this.ChangeCheckColor(ref isChanged);
                }
                else
                {
                    allSuc = false;
                    _garbageInfo.MemoryFiles.FileSize = 0;
                    _garbageInfo.MemoryFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                }
                _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.Checking;
                if (connection.SecureQueryGarbageInfo(GarbageInfo, GarbageType.UninstallRemainFiles))
                {
                    if (_garbageInfo.UninstallRemainFiles.FileSize != 0)
                    {
                        _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.FoundFiles;
                        SetGarbageTotalVolume();
                    }
                    else
                    {
                        _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                    }
                    this.ChangeCheckColor(ref isChanged);
                }
                else
                {
                    allSuc = false;
                    _garbageInfo.UninstallRemainFiles.FileSize = 0;
                    _garbageInfo.UninstallRemainFiles.GargageColumnState = GarbageColumnState.NotFoundFiles;
                }
                _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.Checking;
                if (connection.SecureQueryGarbageInfo(GarbageInfo, GarbageType.InstalledApks))
                {
                    if (_garbageInfo.InstalledApks.FileSize != 0)
                    {
                        _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.FoundFiles;
                        SetGarbageTotalVolume();
                    }
                    else
                    {
                        _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.NotFoundFiles;
                    }
                }
                else
                {
                    allSuc = false;
                    _garbageInfo.InstalledApks.FileSize = 0;
                    _garbageInfo.InstalledApks.GargageColumnState = GarbageColumnState.NotFoundFiles;
                }

                // Same decision CheckGarbage makes after this call, but with a strict >: a total
                // of exactly 100 gives CheckFinished here.
                if (_garbageInfo.TotolGarbageVolume > _GarbageThreshHold)
                {
                    GarbageState = GarbageState.NotStartedAndHaveGarbage;
                }
                else
                {
                    GarbageState = GarbageState.CheckFinished;
                }
            }
        }
        /// <summary>
        /// 扫描中扫描出来的累计大小只要超过100M，就马上让扫描的加载框变红色，但只变一次
        /// </summary>
        /// <param name="isChanged"></param>
        private void ChangeCheckColor(ref bool isChanged)
        {
            // Example: sizes 40 then 70 give totals 40 and 110; the second call sets isChanged and
            // raises CheckExceed100, later calls at 150 do nothing.
            if (_garbageInfo.TotolGarbageVolume > _GarbageThreshHold && isChanged == false)
            {
                isChanged = true;
                // The state is set on a separate task so the scanning thread carries on with the
                // next category and later sets its final state.
                new Task(() =>
                    {
                        GarbageState = GarbageState.CheckExceed100;
                        System.Threading.Thread.Sleep(1000);
                    }).Start();
            }
        }
        private void SetGarbageTotalVolume()
        {
            // Recomputed from all five sizes rather than incremented, so repeated calls cannot
            // count a category twice; categories not yet queried add whatever size they still
            // hold.
            _garbageInfo.TotolGarbageVolume = _garbageInfo.GarbageFiles.FileSize + _garbageInfo.CacheFiles.FileSize
                + _garbageInfo.InstalledApks.FileSize + _garbageInfo.MemoryFiles.FileSize + _garbageInfo.UninstallRemainFiles.FileSize;
        }

        /// <summary>
        /// Resets the view for the newly connected phone: results cleared, state NotStartCheck, and
        /// the stopwatch stopped and zeroed so the next scan queries the phone even within three
        /// minutes of a clean.
        /// </summary>
        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            IPhoneConnection phoneConnection = PhoneModuleInterface.GetOpenedConnection();
            if (phoneConnection != null)
            {
                PhoneConnectStatus = true;
                IsShowGarabeg = true;
                if (_garbageInfo != null)
                {
                    _garbageInfo.Restore();
                }
                else
                {
                    _garbageInfo = new GarbageInfo();
                }
                GarbageState = GarbageState.NotStartCheck;
                _clearWatcher.Stop();
                _clearWatcher.Reset();
            }
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            PhoneConnectStatus = false;
        }
    }

    /// <summary>
    /// 垃圾大小转换器要绑定一个double类型的数字
    /// </summary>
    public class VolumeConvertor : System.Windows.Data.IValueConverter
    {
        public object Convert(object value,
           System.Type targetType,
           object parameter,
           System.Globalization.CultureInfo culture)
        {
            // The value must be a boxed double; any other type makes this unboxing cast throw.
            double volumeMegaByte = (double)value; //以MB为单位的大小
            // From 1024 MB the size is shown in GB rounded to one decimal: 1536 gives 1.5GB, 2000
            // gives 2GB (1.953 rounds to 2.0), 512 stays 512MB; both strings use the thread's
            // current culture, not the culture argument.
            if (volumeMegaByte >= 1024)
            {
                return System.Math.Round(volumeMegaByte / 1024, 1).ToString() + "GB";
            }
            return volumeMegaByte.ToString() + "MB";
        }

        public object ConvertBack(object value,
            System.Type targetType,
            object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Display is one-way; any attempt to convert back throws.
            throw new System.NotSupportedException();
        }
    }

}
