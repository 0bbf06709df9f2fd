using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvidor.Business;
using Elvidor.Phone;

namespace Elvidor.ViewModel
{
    /// <summary>
    /// 主窗口的数据模型：标题栏显示的手机型号和升级提示、“更多”菜单、搜索联想词、
    /// 手机管理页要打开的子模块，并把主窗口的激活/反激活转告给页面
    /// </summary>
    public class MainWindowModel : ModelBase
    {
        private const int MaxSuggestionCount = 10;

        private static readonly MainWindowModel _uniqueInstance = new MainWindowModel();

        private string _phoneModel;
        private bool _isShowUpgradeInfo = false;
        private bool _keyForOneAutoAnimation = true;
        private MobileManageSelectedChildModule _mobileManageSelectedChildModule = MobileManageSelectedChildModule.AppManage;
        private int _suggestionRequestId = 0;

        private MainWindowModel()
        {
            this.MoreSettingItems = new ObservableCollection<MoreSettingItem>
            {
                new MoreSettingItem("意见反馈"),
                new MoreSettingItem("设置"),
                new MoreSettingItem("关于"),
            };
        }

        public static MainWindowModel UniqueInstance
        {
            get { return _uniqueInstance; }
        }

        /// <summary>
        /// 搜索联想词已加载，sender是联想词列表 List&lt;string&gt;
        /// </summary>
        public event EventHandler SuggestionListLoaded;

        public event EventHandler MainWindowActivatedEvent;

        public event EventHandler MainWindowDeactivatedEvent;

        /// <summary>
        /// “更多”菜单的项目
        /// </summary>
        public ObservableCollection<MoreSettingItem> MoreSettingItems { get; private set; }

        /// <summary>
        /// 已连接手机的“品牌 型号”
        /// </summary>
        public string PhoneModel
        {
            get { return _phoneModel; }
            set
            {
                if (_phoneModel != value)
                {
                    _phoneModel = value;
                    this.RaisePropertyChanged("PhoneModel");
                }
            }
        }

        /// <summary>
        /// 手机连接后提示有可升级信息，进入手机管理页后取消
        /// </summary>
        public bool IsShowUpgradeInfo
        {
            get { return _isShowUpgradeInfo; }
            set
            {
                if (_isShowUpgradeInfo != value)
                {
                    _isShowUpgradeInfo = value;
                    this.RaisePropertyChanged("IsShowUpgradeInfo");
                }
            }
        }

        /// <summary>
        /// 自动动画只播放一次：用户切换过页面后置为false
        /// </summary>
        public bool KeyForOneAutoAnimation
        {
            get { return _keyForOneAutoAnimation; }
            set
            {
                if (_keyForOneAutoAnimation != value)
                {
                    _keyForOneAutoAnimation = value;
                    this.RaisePropertyChanged("KeyForOneAutoAnimation");
                }
            }
        }

        public void SetMoreItemUnselected()
        {
            foreach (MoreSettingItem item in this.MoreSettingItems)
            {
                item.Selected = false;
            }
        }

        /// <summary>
        /// 记下手机管理页下次要打开的子模块
        /// </summary>
        public void SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule childModule)
        {
            _mobileManageSelectedChildModule = childModule;
        }

        /// <summary>
        /// 手机管理页要打开的子模块
        /// </summary>
        public MobileManageSelectedChildModule GetWhichChildModuleToSelect()
        {
            return _mobileManageSelectedChildModule;
        }

        /// <summary>
        /// 记下手机管理页要打开的应用管理子页（用户、可升级或系统应用）
        /// </summary>
        public void SetPageAppManageSelectedChildModule1(AppManageSelectedChildModule childModule)
        {
            if (childModule == AppManageSelectedChildModule.UpdatableApp)
            {
                SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.UpdatableApp);
            }
            else if (childModule == AppManageSelectedChildModule.SystemApp)
            {
                SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.SystemApp);
            }
            else
            {
                SetPageMobileManageSelectedChildModule(MobileManageSelectedChildModule.AppManage);
            }

            PhoneAppManagerViewModel appViewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (appViewModel != null)
            {
                appViewModel.AppManageSelectedChildModuleInfo = childModule;
            }
        }

        public void RaiseMainWindowActivatedEvent()
        {
            EventHandler handler = this.MainWindowActivatedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void RaiseMainWindowDeactivatedEvent()
        {
            EventHandler handler = this.MainWindowDeactivatedEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 在后台查找包含关键字的联想词，完成后发出SuggestionListLoaded；输入更新后，旧的结果不再通知。
        /// 联想词来自排行榜缓存AppTop.txt（主窗口每7天从服务器更新一次）。
        /// </summary>
        public void BeginLoadSuggestionList(string keyword)
        {
            int requestId = Interlocked.Increment(ref _suggestionRequestId);
            Task.Factory.StartNew(() =>
            {
                try
                {
                    List<string> suggestionList = LoadSuggestionList(keyword);
                    EventHandler handler = this.SuggestionListLoaded;
                    if (handler != null && requestId == _suggestionRequestId)
                    {
                        handler(suggestionList, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    if (!DispatchedException.RethrowInGui(ex, null))
                    {
                        throw;
                    }
                }
            });
        }

        private static List<string> LoadSuggestionList(string keyword)
        {
            List<string> suggestionList = new List<string>();
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return suggestionList;
            }

            string installDir = Elvidor.Directory.ModuleInterface.DirectoryService.GetInstalledPath();
            string appTopTxt = Path.Combine(installDir, "AppTop.txt");
            if (File.Exists(appTopTxt))
            {
                string key = keyword.Trim();
                suggestionList.AddRange(File.ReadAllLines(appTopTxt)
                    .Where(line => line.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct()
                    .Take(MaxSuggestionCount));
            }
            return suggestionList;
        }
    }
}
