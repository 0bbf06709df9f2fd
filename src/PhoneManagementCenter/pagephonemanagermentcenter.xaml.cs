/*
 * Hosts the phone-management screen, where a column of radio buttons picks a child module and one
 * Frame, phoneMgrFrame, shows that module's page. The constructor reads the starting module from
 * MainWindowModel, checks its radio and loads the matching page, or the disconnection page when no
 * phone connection is open. RadioButton_Checked does the same when the user picks a radio, and
 * also records the choice in view models and reports it through Statis.ModuleInterface.Action. The
 * current choice is kept in _childModule, which the connection handlers read to switch the frame
 * between the module's page and the disconnection page. Connection handlers are attached in the
 * constructor and the contact view model's event in Page_Loaded, and Page_Unloaded detaches both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;


using Elvidor.Local.Internal;
using Elvidor.Phone;
using Elvidor.ViewModel;
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Statis;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// 手机管理中心的页面
    /// </summary>
    public partial class PagePhoneManagermentCenter : Page
    {
        /// <summary>
        /// Static, so it is shared by every instance of this page. When it is non-null, the
        /// constructor, the connect handler and the radio handler put this object into the frame as
        /// Content instead of loading PageGarbage.xaml by URI, so the same page object is reused.
        /// </summary>
        public static Elvidor.GarbageClean.Internal.PageGarbage pageGabage = null;
        /// <summary>
        /// Shared static counterpart of pageGabage for the OTA page. When it is non-null it is
        /// shown as Content; when it is null, PageOtaManager.xaml is loaded by URI.
        /// </summary>
        public static PageOtaManager pageOta = null;
        /// <summary>
        /// Child module currently shown in the frame. It is set once in the constructor and again
        /// by every matched branch of RadioButton_Checked, and pb_ConnectionEstablished reads it to
        /// decide which page to reload.
        /// </summary>
        private MobileManageSelectedChildModule _childModule;
        public PagePhoneManagermentCenter()
        {
            // The named controls used below (the radios and phoneMgrFrame) only exist after this
            // call, so it must come first.
            InitializeComponent();
            // Bindings on this page resolve against the shared home view model singleton, the same
            // object whose tab-clicked flags RadioButton_Checked sets.
            this.DataContext = PageHomeViewModel.UniqueInstance;
            // The connection is read once here. A null value means no open connection, and every
            // module except OTA then shows the disconnection page instead of its own page.
            IPhoneConnection curConn = PhoneModuleInterface.GetOpenedConnection();
            
            // The starting module comes from the same MainWindowModel singleton that
            // RadioButton_Checked writes its selection into.
            MobileManageSelectedChildModule display = MainWindowModel.UniqueInstance.GetWhichChildModuleToSelect();
            _childModule = display;
            // Each case checks the module's radio so the UI matches the frame, then chooses the
            // page. There is no default case, so an unlisted value leaves no radio checked and the
            // frame empty.
            switch (display)
            {
                // OTA is the only case that does not look at curConn, so its page is shown even
                // with no phone connected. pb_ConnectionLosed also leaves it in place.
                case MobileManageSelectedChildModule.OtaManage:
                    OtaUpdateRadio.IsChecked = true;
                    if (pageOta != null)
                    {
                        phoneMgrFrame.Content = pageOta;
                    }
                    else
                    {
                        // The URI is relative, unlike the Content branch, so the frame creates a
                        // new PageOtaManager here.
                        phoneMgrFrame.Source = new Uri("Internel/PageOtaManager.xaml", UriKind.Relative);
                    }
                    break;
                case MobileManageSelectedChildModule.GarbageManage:
                    AppGarbageRadio.IsChecked = true;
                    // Garbage cleaning needs a connection. With one, it prefers the cached static
                    // page over a fresh load.
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                    {
                        if (PagePhoneManagermentCenter.pageGabage != null)
                            phoneMgrFrame.Content = PagePhoneManagermentCenter.pageGabage;
                        else
                        {
                            phoneMgrFrame.Source = new Uri("../GarbageClean/Internal/PageGarbage.xaml", UriKind.Relative);
                        }
                    }
                    break;
                // The three app cases (user, updatable, system) all load the same
                // PageMobileManager.xaml. Here the constructor does not set which kind to show,
                // unlike RadioButton_Checked, so the page shows whatever
                // AppManageSelectedChildModuleInfo already holds.
                case MobileManageSelectedChildModule.AppManage:
                    AppMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.UpdatableApp:
                    UpdatableAppRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.SystemApp:
                    SystemAppRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.SdCardManage:
                    SDCardMrgRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageSDCardFileManager.xaml", UriKind.Relative);
                    break;
                // The three picture cases share PagePhotoManager.xaml, and the two video cases
                // below share PageVideoManager.xaml. The constructor does not set PhotoType or
                // VideoType, so the shared page keeps the kind the view model last held.
                case MobileManageSelectedChildModule.PictureManage:
                    PictureMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.SnapShotPicMgr:
                    SnapShotPicMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.OtherPicMgr:
                    OtherPicMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.VideoManage:
                    VideoMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.WeChatVideoManage:
                    WechatVideoMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.MusicManage:
                    MusicMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageMusicManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.ContactManage:
                    ContactMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageContactManager.xaml", UriKind.Relative);
                    break;
                case MobileManageSelectedChildModule.SmsManage:
                    SmsMgrRadio.IsChecked = true;
                    if (curConn == null)
                        phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
                    else
                        phoneMgrFrame.Source = new Uri("Internel/PageSmsManager.xaml", UriKind.Relative);
                    break;
            }
            // The handlers are attached once per instance and removed in Page_Unloaded. If the
            // manager is null, this page gets no connection events and the frame keeps the page
            // chosen above.
            var conManager = PhoneModuleInterface.ConnectionManager;
            if (conManager != null)
            {
                conManager.ConnectionEstablished += pb_ConnectionEstablished;
                conManager.ConnectionLosed += pb_ConnectionLosed;
            }
        }

        /// <summary>
        /// Runs when the phone connection is lost. It switches the frame to the disconnection page
        /// unless the OTA page is showing, which stays usable without a phone.
        /// </summary>
        private void pb_ConnectionLosed(ConnectionDeviceAbstract device)
        {
            // Dispatcher.Invoke runs the lambda on the UI thread and blocks the caller until it
            // finishes. The Frame can only be touched from that thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The check uses the page object in Content, so it covers both the cached pageOta
                // and an OTA page loaded from its URI.
                if (!(phoneMgrFrame.Content is PageOtaManager))
                    phoneMgrFrame.Source = new Uri("Internel/PageDisConnection.xaml", UriKind.Relative);
            }));
        }

        /// <summary>
        /// Runs when a connection is made. It reloads the page for _childModule, replacing the
        /// disconnection page shown while there was no phone.
        /// </summary>
        private void pb_ConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // This check runs on the calling thread before the UI thread is involved. It skips the
            // reload if the frame control does not exist.
            if (phoneMgrFrame == null)
            {
                return; ;
            }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The chain maps each module to the same page the constructor's switch uses,
                // without the connection check, because a connection now exists. For example,
                // _childModule = VideoManage reloads PageVideoManager.xaml. A value not in the
                // chain changes nothing.
                if (_childModule.Equals(MobileManageSelectedChildModule.AppManage))
                    phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                else if (_childModule.Equals(MobileManageSelectedChildModule.UpdatableApp))
                {
                    phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.SystemApp))
                {
                    phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.SdCardManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageSDCardFileManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.PictureManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.SnapShotPicMgr))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.OtherPicMgr))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.VideoManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.WeChatVideoManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.MusicManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageMusicManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.ContactManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageContactManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.SmsManage))
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageSmsManager.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.GarbageManage))
                {
                    // This uses the same cache-first rule as the constructor: the cached page
                    // object is shown if there is one, otherwise the page is loaded from its URI.
                    if (pageGabage != null)
                        phoneMgrFrame.Content = pageGabage;
                    else
                        phoneMgrFrame.Source = new Uri("../GarbageClean/Internal/PageGarbage.xaml", UriKind.Relative);
                }
                else if (_childModule.Equals(MobileManageSelectedChildModule.OtaManage))
                {
                    if (pageOta != null)
                    {
                        phoneMgrFrame.Content = pageOta;
                    }
                    else
                    {
                        phoneMgrFrame.Source = new Uri("Internel/PageOtaManager.xaml", UriKind.Relative);
                    }
                }
            }));
        }

        /// <summary>
        /// Runs when a module radio is checked. The radio's Tag string picks the branch. Each
        /// branch stores the module in MainWindowModel and _childModule, sets any view-model state
        /// the target page needs, points the frame at the page, then reports the tag text through
        /// Statis.ModuleInterface.Action with the fixed arguments 13009, 1, 0.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The as casts turn a sender that is not a RadioButton, or a Tag that is not a string,
            // into null instead of throwing.
            RadioButton radio = sender as RadioButton;
            // If the frame does not exist yet, there is nowhere to navigate, so the handler does
            // nothing.
            if (phoneMgrFrame == null || radio == null)
                return;
            // A null or unknown Tag matches no branch, so nothing is recorded, navigated or
            // reported.
            string childmodule = radio.Tag as string;
            // The literal is compared through Equals on the constant, so a null childmodule just
            // returns false.
            if ("用户应用".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.AppManage);
                _childModule = MobileManageSelectedChildModule.AppManage;
                // All three app radios load the same PageMobileManager.xaml, so which list it
                // shows depends only on this value, set before the frame navigates.
                PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.UserApp;
                phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);

                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "用户应用", "");
            }
            else if ("可升级应用".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.UpdatableApp);
                _childModule = MobileManageSelectedChildModule.UpdatableApp;
                PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.UpdatableApp;
                phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "可升级应用", "");
                // Besides the usual steps, this branch sets BUpdatableAppTabClicked on the home
                // view model. Only the updatable and OTA branches set such a flag.
                PageHomeViewModel.UniqueInstance.BUpdatableAppTabClicked = true;
            }
            else if ("系统应用".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.SystemApp);
                _childModule = MobileManageSelectedChildModule.SystemApp;
                PhoneModuleInterface.PhoneAppViewModel.AppManageSelectedChildModuleInfo = AppManageSelectedChildModule.SystemApp;
                phoneMgrFrame.Source = new Uri("../PageMobileManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "系统应用", "");
            }
            else if ("文件管理".Equals(childmodule))
            {
                // Unlike the constructor and the connect handler, the radio branches do not check
                // for an open connection before loading the module page.
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.SdCardManage);
                _childModule = MobileManageSelectedChildModule.SdCardManage;
                phoneMgrFrame.Source = new Uri("Internel/PageSDCardFileManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "文件管理", "");
            }
            else if ("手机相册".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.PictureManage);
                _childModule = MobileManageSelectedChildModule.PictureManage;
                // The three picture radios share PagePhotoManager.xaml. Only PhotoType tells them
                // apart, and it is set before navigation starts.
                PhotoManage.PhotoViewModel.UniqueInstance.PhotoType = PhotoType.MobilePhoto;
                phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "手机相册", "");
            }
            else if ("手机截图".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.SnapShotPicMgr);
                _childModule = MobileManageSelectedChildModule.SnapShotPicMgr;
                PhotoManage.PhotoViewModel.UniqueInstance.PhotoType = PhotoType.SnapshotPhoto;
                phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "手机截图", "");
            }
            else if ("其他图片".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.OtherPicMgr);
                _childModule = MobileManageSelectedChildModule.OtherPicMgr;
                PhotoManage.PhotoViewModel.UniqueInstance.PhotoType = PhotoType.OtherPhoto;
                phoneMgrFrame.Source = new Uri("Internel/PagePhotoManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "其他图片", "");
            }
            else if ("手机视频".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.VideoManage);
                _childModule = MobileManageSelectedChildModule.VideoManage;
                // The video radios share PageVideoManager.xaml. The type is set first, then
                // ControlSelectedAllState is called on the same view model, and only then does the
                // frame navigate.
                ModuleInterface.GetVideoViewModelUniqueInstance().SetCurVideoType(VideoType.MobileVideo);
                ModuleInterface.GetVideoViewModelUniqueInstance().ControlSelectedAllState();
                phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "手机视频", "");
            }
            else if ("微信视频".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.WeChatVideoManage);
                _childModule = MobileManageSelectedChildModule.WeChatVideoManage;
                ModuleInterface.GetVideoViewModelUniqueInstance().SetCurVideoType(VideoType.WechatVideo);
                ModuleInterface.GetVideoViewModelUniqueInstance().ControlSelectedAllState();
                phoneMgrFrame.Source = new Uri("Internel/PageVideoManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "微信视频", "");
            }
            else if ("音乐".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.MusicManage);
                _childModule = MobileManageSelectedChildModule.MusicManage;
                phoneMgrFrame.Source = new Uri("Internel/PageMusicManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "音乐", "");
            }
            else if ("联系人".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.ContactManage);
                _childModule = MobileManageSelectedChildModule.ContactManage;
                phoneMgrFrame.Source = new Uri("Internel/PageContactManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "联系人", "");
            }
            else if ("短信".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.SmsManage);
                _childModule = MobileManageSelectedChildModule.SmsManage;
                phoneMgrFrame.Source = new Uri("Internel/PageSmsManager.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "短信", "");
            }
            else if ("手机优化".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.GarbageManage);
                _childModule = MobileManageSelectedChildModule.GarbageManage;
                // The garbage branch returns right after showing the cached page, so in that case
                // the Statis call below it is not made. The OTA branch below has no such return.
                if (pageGabage != null)
                {
                    phoneMgrFrame.Content = pageGabage;
                    return;
                }
                else
                    phoneMgrFrame.Source = new Uri("../GarbageClean/Internal/PageGarbage.xaml", UriKind.Relative);
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "手机优化", "");
            }
            else if ("系统升级".Equals(childmodule))
            {
                MainWindowModel.UniqueInstance.SetPageMobileManageSelectedChildModule(
                    MobileManageSelectedChildModule.OtaManage);
                _childModule = MobileManageSelectedChildModule.OtaManage;
                // The cache check is written the other way round from the garbage branch, but the
                // rule is the same: a null pageOta means a fresh load by URI.
                if (pageOta == null)
                {
                    phoneMgrFrame.Source = new Uri("Internel/PageOtaManager.xaml", UriKind.Relative);
                }
                else
                {
                    phoneMgrFrame.Content = pageOta;
                }
                Elvidor.Statis.ModuleInterface.Action((UInt32)13009, (UInt32)1, (UInt32)0, "系统升级", "");
                // Like the updatable-app branch, it also sets a tab-clicked flag on the home view
                // model.
                PageHomeViewModel.UniqueInstance.BOtaTabClicked = true;
            }
        }

        /// <summary>
        /// Only new navigations are let through. Back, Forward and Refresh are cancelled, so the
        /// frame's journal cannot move it to an earlier module page. Setting Source or Content as
        /// this page does counts as a new navigation.
        /// </summary>
        private void phoneMgrFrame_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            if (e.NavigationMode != NavigationMode.New)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Undoes both subscriptions. The connection handlers were attached in the constructor, not
        /// in Page_Loaded, so loading the page again after an unload does not attach them again.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            var conManager = PhoneModuleInterface.ConnectionManager;
            if (conManager != null)
            {
                conManager.ConnectionEstablished -= pb_ConnectionEstablished;
                conManager.ConnectionLosed -= pb_ConnectionLosed;
            }
            // Which ModuleInterface this is depends on the using directives; it supplies the
            // shared contact view model.
            var conViewModel = ModuleInterface.GetContactViewModelUniqueInstance();
            if (conViewModel != null)
            {
                // Removal works with a new delegate because delegates compare equal when they have
                // the same target and method.
                conViewModel.ToSelectItemRoute -= new EventHandler(OnToSelectItemRouteEvent);
            }
        }

        /// <summary>
        /// Subscribes to the contact view model's ToSelectItemRoute event, so that view model can
        /// switch this page to the contact module.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var conViewModel = ModuleInterface.GetContactViewModelUniqueInstance();
            if (conViewModel != null)
            {
                // This is paired with the removal in Page_Unloaded, so each load and unload cycle
                // adds and removes exactly one handler.
                conViewModel.ToSelectItemRoute += new EventHandler(OnToSelectItemRouteEvent);
            }
        }

        /// <summary>
        /// Handles the contact view model's ToSelectItemRoute event.
        /// </summary>
        private void OnToSelectItemRouteEvent(Object sender, EventArgs e)
        {
            // Setting IsChecked to true raises the radio's Checked event only when the radio was
            // not already checked. If contacts are already selected, this does nothing.
            ContactMgrRadio.IsChecked = true;
        }
    }
}
