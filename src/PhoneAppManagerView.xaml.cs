using System;
using System.Linq;
using System.Text;
using log4net;

namespace Elvidor
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Markup;
    using Elvidor.Phone;
    using Elvidor.Statis;
    using Elvidor.ViewModel;
    using System.Windows.Media.Animation;
    using System.Linq;
    using log4net;
    using System.Windows.Threading;

    [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    public class PhoneAppManagerView : Page, IComponentConnector, IStyleConnector
    {

        internal TabControl AppTab;
        internal GridViewColumn nameColumnUpd;
        internal ListView userAppList;
        internal GridViewColumn nameColumn2;
        internal GridViewColumn storageColumn2;
        internal GridViewColumn sizeColumn2;
        internal GridViewColumn installPath;
        internal GridViewColumn opColumn2;
        internal Button InstallLocalAppButton;
        internal GridViewColumn sizeColumnUpd;
        internal GridViewColumn opColumnUpd;
        internal GridViewColumn updatableSizeColumn;
        internal GridViewColumn lastUsedTimeColumn1;
        internal GridViewColumn lastUsedTimeColumn3;
        internal ListView buildInAppList;
        internal GridViewColumn buildInNameColumn;
        internal GridViewColumn buildInVersionColumn;
        internal GridViewColumn buiildInSizeColumn;
        internal GridViewColumn buiildInStorageColumn;
        private bool _contentLoaded;
        private ILog _logger;

        /// <summary>
        /// 手机应用视图Page的构造函数
        /// </summary>
        public PhoneAppManagerView()
        {
            this._logger = LogManager.GetLogger("PhoneAppManagerView");
            this.InitializeComponent();
            DataContext = PhoneModuleInterface.PhoneAppViewModel;
            ChangetTabControlSelection();
        }

        #region UIEvent

        /// <summary>
        /// 手动刷新按钮时间
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefershButton_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "RefershAppListButton", "");
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null && viewModel.CanRefersh)
            {
                viewModel.CommandRefersh();
            }
        }

        /// <summary>
        /// 刷新失败时手动重试按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefershRetry_Click(object sender, MouseButtonEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "RefershAppListButton", "Retry");
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null && viewModel.CanRefersh)
            {
                viewModel.CommandRefersh();
            }
        }

        /// <summary>
        /// 用户应用全选事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserAppSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var selectAll = sender as CheckBox;
            bool isAll = true;
            if (selectAll.IsChecked.HasValue)
                isAll = selectAll.IsChecked.Value;

            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            viewModel?.UserTabContext.CommandSelectAll(isAll);
        }

        /// <summary>
        /// 卸载所选用户应用按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UninstallSelected_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UninstallSelectedButton", "");
            var result = MessageBoxUI.Show("确定卸载这些软件吗？", "删除软件", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                var viewModel = PhoneModuleInterface.PhoneAppViewModel;
                viewModel?.UserTabContext.CommandUninstallSelected();
            }
        }

        /// <summary>
        /// 卸载单个按钮事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UninstallItem_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UninstallSingleButton", "");
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                var bt = (Button)sender;
                var app = bt.Tag as InstalledApplication;
                viewModel.UserTabContext.CommandUninstall(app);
            }
        }

        /// <summary>
        /// 升级单个应用处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeItem_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UpgradeSingleButton", "");
            var bt = sender as Button;
            var app = bt.Tag as InstalledApplication;
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                viewModel.UpdatableTabContext.CommandUpdate(app);
            }
        }

        /// <summary>
        /// 升级全选事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeSelectAll_Click(object sender, RoutedEventArgs e)
        {
            var selectAll = sender as CheckBox;
            bool isAll = true;
            if (selectAll.IsChecked.HasValue)
                isAll = selectAll.IsChecked.Value;

            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            viewModel?.UpdatableTabContext.CommandSelectAll(isAll);
        }

        /// <summary>
        /// 升级所选事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeSelected_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UpgradeSelectedButton", "");
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            viewModel?.UpdatableTabContext.CommandUpdateSelected();
        }

        /// <summary>
        /// 取消更新按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeItemCancel_Click(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as TextBlock;
            var bt = tb.Tag as Button;
            var app = bt.Tag as InstalledApplication;
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                viewModel.UpdatableTabContext.CommandCancelUpdate(app);
            }
        }

        /// <summary>
        /// 重试更新按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpgradeItemRetry_Click(object sender, MouseButtonEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UpgradeSingleButton", "Retry");
            var tb = sender as TextBlock;
            var bt = tb.Tag as Button;
            var app = bt.Tag as InstalledApplication;
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                viewModel.UpdatableTabContext.CommandRetryUpdate(app);
            }
        }

        /// <summary>
        /// 可升级应用的选择事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdatableListSelChecked(object sender, MouseButtonEventArgs e)
        {
            var listView = sender as ListView;
            var app = listView.SelectedItem as InstalledApplication;
            if (app != null)
            {
                app.Checked = !app.Checked;
            }
            listView.SelectedIndex = -1;

        }

        /// <summary>
        /// 用户应用的选择事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UserListSelClecked(object sender, MouseButtonEventArgs e)
        {
            var listView = sender as ListView;
            var app = listView.SelectedItem as InstalledApplication;
            if (app != null)
            {
                app.Checked = !app.Checked;
            }
            listView.SelectedIndex = -1;
        }

        /// <summary>
        /// 用户应用列表Tab视图卸载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            DataContext = null;

            PhoneModuleInterface.PhoneAppViewModel.AppManageSelectionhangedAction -= new Action(ChangetTabControlSelection);
        }

        /// <summary>
        /// 用户应用列表Tab视图装载事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13001, 1, 0, "", "");

            PhoneModuleInterface.PhoneAppViewModel.AppManageSelectionhangedAction += new Action(ChangetTabControlSelection);
        }

        /// <summary>
        /// 本地安装软件按钮事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void InstallLocalApp_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "InstallLocalButton", "");
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                int num = viewModel.CommandInstallLocalApp();
                if (num > 0)
                {
                    string tip = string.Format("已添加至任务管理");
                    CommonTipUI.ShowTip(tip, this.InstallLocalAppButton);
                }
            }
        }

        /// <summary>
        /// Tab栏切换的事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl control = (TabControl)sender;
            switch (control.SelectedIndex)
            {
                case 0:
                    Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UpdatableTabButton", "");
                    PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.UpdatableApp;
                    break;
                case 1:
                    Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "UserAppTabButton", "");
                    PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.UserApp;
                    break;
                case 2:
                    Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "SystemAppTabButton", "");
                    PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.SystemApp;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 选择列表
        /// </summary>
        public void ChangetTabControlSelection()
        {
            //切换
            AppManageSelectedChildModule selectType = PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo;
            switch (selectType)
            {
                case AppManageSelectedChildModule.UpdatableApp:
                    //可升级应用列表
                    AppTab.SelectedIndex = 0;
                    break;
                case AppManageSelectedChildModule.UserApp:
                    //用户应用
                    AppTab.SelectedIndex = 1;
                    break;
                case AppManageSelectedChildModule.SystemApp:
                    //系统应用
                    AppTab.SelectedIndex = 2;
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// 移动应用
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_MoveAppToSD_Click(object sender, RoutedEventArgs e)
        {

            string imei = string.Empty;
            IPhoneConnection task = PhoneModuleInterface.GetOpenedConnection();

            if (task != null)
            {
                imei = task.IMEI;
            }
            var result = MessageBoxUI.Show("确定转移这些软件吗？", "转移软件", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                var viewModel = PhoneModuleInterface.PhoneAppViewModel;
                int moveNum;
                if (viewModel != null)
                {
                    Elvidor.Converters.IsInstalledAppMoveable testCanMove = new Elvidor.Converters.IsInstalledAppMoveable();
                    moveNum =
                        viewModel.UserTabContext.UserApplicationList.Where(
                            app =>
                                app.Checked &&
                                (bool)
                                    testCanMove.Convert(new object[] { app.IsCanRemove, app.OperationState },
                                        typeof(InstalledApplication), null, null))
                            .Count();
                    Elvidor.Statis.ModuleInterface.Action(13004, moveNum, 0, "MoveSDCardSelectedButton", imei);
                    viewModel.UserTabContext.CommandMoveSelected();
                }
            }
        }

        private void moveButton_Click(object sender, RoutedEventArgs e)
        {
            string imei = string.Empty;
            IPhoneConnection task = PhoneModuleInterface.GetOpenedConnection();

            if (task != null)
            {
                imei = task.IMEI;
            }
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "MoveSDCardSingleButton", imei);
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                var bt = (Button)sender;
                var app = bt.Tag as InstalledApplication;
                viewModel.UserTabContext.CommandMoveSDCard(app);
            }
        }

        private void cancelMoveButton_Click(object sender, RoutedEventArgs e)
        {
            string imei = string.Empty;
            IPhoneConnection task = PhoneModuleInterface.GetOpenedConnection();

            if (task != null)
            {
                imei = task.IMEI;
            }
            Elvidor.Statis.ModuleInterface.Action(13004, 1, 0, "MoveSDCardSingleCancelButton", imei);
            var viewModel = PhoneModuleInterface.PhoneAppViewModel;
            if (viewModel != null)
            {
                var bt = (Button)sender;
                var app = bt.Tag as InstalledApplication;
                viewModel.UserTabContext.CommandCancelMoveSDCard(app);
            }
        }

        #endregion

        #region IComponentConnector

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/MisaVan;component/pagemobilemanager.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// 创建委托
        /// </summary>
        /// <param name="delegateType">委托类型</param>
        /// <param name="handler">指定要使用委托包装的静态方法的名称或实例方法的名称</param>
        /// <remarks>使用指定的第一个参数调用实例方法。</remarks>
        /// <returns>返回委托</returns>
        [DebuggerNonUserCode]
        internal Delegate _CreateDelegate(Type delegateType, string handler)
        {
            return Delegate.CreateDelegate(delegateType, this, handler);
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    {
                        ((PhoneAppManagerView)(target)).Loaded += new RoutedEventHandler(this.Page_Loaded);
                        ((PhoneAppManagerView)(target)).Unloaded += new RoutedEventHandler(this.Page_Unloaded);
                        return;
                    }

                case 2:
                    {
                        ((TextBlock)(target)).MouseLeftButtonUp += new MouseButtonEventHandler(this.RefershRetry_Click);
                        return;
                    }
                case 3:
                    {
                        this.InstallLocalAppButton = (Button)target;
                        this.InstallLocalAppButton.Click += new RoutedEventHandler(this.InstallLocalApp_Click);
                        return;
                    }
                case 4:
                    {
                        this.AppTab = (TabControl)target;
                        this.AppTab.SelectionChanged += new SelectionChangedEventHandler(this.TabControl_SelectionChanged);
                        return;
                    }
                case 5:
                    {
                        ((CheckBox)(target)).Click += new RoutedEventHandler(this.UpgradeSelectAll_Click);
                        return;
                    }
                case 6:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.UpgradeSelected_Click);
                        return;
                    }
                case 7:
                    {
                        ((System.Windows.Controls.ListView)(target)).MouseLeftButtonUp += new MouseButtonEventHandler(this.UpdatableListSelChecked);
                        return;
                    }
                case 8:
                    {
                        this.nameColumnUpd = (GridViewColumn)target;
                        return;
                    }
                case 9:
                    {
                        this.updatableSizeColumn = (GridViewColumn)target;
                        return;
                    }
                case 10:
                    {
                        this.sizeColumnUpd = (GridViewColumn)target;
                        return;
                    }
                case 11:
                    {
                        this.lastUsedTimeColumn1 = (GridViewColumn)target;
                        return;
                    }
                case 12:
                    {
                        this.opColumnUpd = (GridViewColumn)target;
                        return;
                    }
                case 16:
                    {
                        ((CheckBox)(target)).Click += new RoutedEventHandler(this.UserAppSelectAll_Click);
                        return;
                    }
                case 17:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.UninstallSelected_Click);
                        return;
                    }
                case 18:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.Btn_MoveAppToSD_Click);
                        return;
                    }
                case 19:
                    {
                        this.userAppList = (ListView)target;
                        this.userAppList.MouseLeftButtonUp += new MouseButtonEventHandler(this.UserListSelClecked);
                        return;
                    }
                case 20:
                    {
                        this.nameColumn2 = (GridViewColumn)target;
                        return;
                    }
                case 21:
                    {
                        this.storageColumn2 = (GridViewColumn)target;
                        return;
                    }
                case 22:
                    {
                        this.sizeColumn2 = (GridViewColumn)target;
                        return;
                    }
                case 23:
                    {
                        this.installPath = (GridViewColumn)target;
                        return;
                    }
                case 24:
                    {
                        this.opColumn2 = (GridViewColumn)target;
                        return;
                    }
                case 30:
                    {
                        this.buildInAppList = (ListView)target;
                        return;
                    }
                case 31:
                    {
                        this.buildInNameColumn = (GridViewColumn)target;
                        return;
                    }
                case 32:
                    {
                        this.buildInVersionColumn = (GridViewColumn)target;
                        return;
                    }
                case 33:
                    {
                        this.buiildInSizeColumn = (GridViewColumn)target;
                        return;
                    }
                case 34:
                    {
                        this.lastUsedTimeColumn3 = (GridViewColumn)target;
                        return;
                    }
                case 35:
                    {
                        this.buiildInStorageColumn = (GridViewColumn)target;
                        return;
                    }
                case 36:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.RefershButton_Click);
                        return;
                    }
                default:
                    {
                        this._contentLoaded = true;
                        return;
                    }
            }
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 13:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.UpgradeItem_Click);
                        return;
                    }
                case 14:
                    {
                        ((TextBlock)(target)).MouseLeftButtonUp += new MouseButtonEventHandler(this.UpgradeItemCancel_Click);
                        return;
                    }
                case 15:
                    {
                        ((TextBlock)(target)).MouseLeftButtonUp += new MouseButtonEventHandler(this.UpgradeItemRetry_Click);
                        return;
                    }
                case 25:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.UninstallItem_Click);
                        return;
                    }
                case 27:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.moveButton_Click);
                        return;
                    }
                case 26:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.UninstallItem_Click);
                        return;
                    }
                case 28:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.moveButton_Click);
                        return;
                    }
                case 29:
                    {
                        ((Button)(target)).Click += new RoutedEventHandler(this.cancelMoveButton_Click);
                        return;
                    }
            }
        }
        #endregion

    }
}
