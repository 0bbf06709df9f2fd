/*
 * Hosts the online store web page in a WPF browser control and links it to the app's install job
 * system. Page_Loaded first navigates to about:blank, so that LoadCompleted can fetch the
 * underlying IWebBrowser2 COM object and attach navigate-error and progress handlers. Until that
 * object exists, NavigateTo only logs. The page's script calls the public methods here through
 * OnlineScriptHost. Job events and main-window activation become JavaScript calls that update
 * install buttons and the task-manager state, sent only after the page reports its script ready. A
 * small view model drives the load progress bar and the web control's visibility.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Runtime.InteropServices;
using SHDocVw;
using log4net;
using Elvidor.JobCenter;
using static Elvidor.Directory.ModuleInterface;
using Elvidor.Statis;
using Elvidor.Phone;
using System.Windows.Input;
using Elvidor.ViewModel;

namespace Elvidor.OnlineStore
{
    public partial class PageWinFormBrowser : Page
    {
        /// <summary>
        /// Service id passed to IServiceProvider.QueryService in winfrmWebBrowser_LoadCompleted to
        /// reach the browser's IWebBrowser2.
        /// </summary>
        private static readonly Guid SID_SWebBrowserApp = new Guid("0002DF05-0000-0000-C000-000000000046");

        /// <summary>
        /// Null until the first LoadCompleted; NavigateTo, ReloadCurrentPage, the Navigating
        /// handler and ExecuteScriptInternal skip their work while it is null.
        /// </summary>
        private IWebBrowser2 _comObjectIWebBrowser2 = null;
        private OnlineScriptHost _scriptHostObject = null;
        private PageWinFormBrowserViewModel _progressBarViewModel = null;

        private ILog _logger;

        /// <summary>
        /// Set by OnWebScriptReadyOkay and cleared at the start of every navigation, so scripts are
        /// only pushed into a page whose own script has announced itself.
        /// </summary>
        private bool _sjzsJavascriptReady = false;
        /// <summary>
        /// The leading backslash lets it be appended to the install path; URI checks compare it
        /// with backslashes turned into slashes.
        /// </summary>
        private const string NAVIGATE_ERROR_HEML = "\\navigate_error.htm";
        /// <summary>
        /// Written under _cancelNavigateLcok: set true by the navigate-error handler and reset on
        /// each Navigating event.
        /// </summary>
        private bool _cancelNavigate = false;

        public PageWinFormBrowser()
        {
            //初始化日志记录
            _logger = LogManager.GetLogger("OnlineStore");
            // Required to initialize variables
            this.InitializeComponent();

            // The script host gets this page so the web script can call the public methods in the
            // region below.
            _scriptHostObject = new OnlineScriptHost(this);

            _progressBarViewModel = new PageWinFormBrowserViewModel();
            // The page binds to this view model for the progress bar and web control visibility.
            this.DataContext = _progressBarViewModel;
        }

        #region 脚本中使用的接口函数

        public void OnWebAppContentChanged()
        {
            // VerifyAccess throws when called from a thread other than the page's dispatcher
            // thread.
            this.Dispatcher.VerifyAccess();
        }

        public void OnWebScriptReadyOkay()
        {
            //JS脚本已经准备就绪，可以执行Web的脚本了
            _sjzsJavascriptReady = true;
        }

        public void ReloadCurrentPage()
        {
            this.Dispatcher.VerifyAccess();

            // Note: 正在刷掉旧的Web，重新拉取
            if (_comObjectIWebBrowser2 != null)
            {
                //读取 80002ee4 NS_ERROR_NOT_AVAILABLE 时停止加载，重启刷新
                _comObjectIWebBrowser2.Stop();
                // Reloads the URL recorded for this page instance, keyed by GetHashCode through
                // SetLastOpenedUrl in NavigateTo, rather than the browser's current address.
                winfrmWebBrowser.Navigate(OnlineStoreStaticModel.GetLastOpenedUrl(GetHashCode()));
            }
        }

        /// <summary>
        /// Button state codes, sent as-is as the second argument of zjb.app.ChangeBtnStateInHtml by
        /// JSChangeButtonState.
        /// </summary>
        private const int BS_Downloading = 0;
        private const int BS_Downloaded = 1;
        private const int BS_Installing = 2;
        private const int BS_Installed = 3;
        private const int BS_DownloadFail = 4;
        private const int BS_InstallFail = 5;
        private const int BS_ToDownload = 6;
        private const int BS_ToInstall = 7;

        /// <summary>
        /// Handles the page's install click: from the job state of the package it either reflects
        /// that state in the button, retries a failed job, or starts a new download with an
        /// animation window.
        /// </summary>
        public void OnWebInstallButtonClick(WebAppInstallArgs args)
        {
            this.Dispatcher.VerifyAccess();

            // Invalid arguments end the call silently, before any statistics are recorded.
            if (!args.Validate())
                return;
            // Statis the host
            NativeMethods.POINT p;
            // The cursor position is read first so the animation window opens where the user
            // clicked.
            NativeMethods.GetCursorPos(out p);

            ModuleInterface.Action(12002, 1, 0, StatisSource.OnlineStore + args.AppSourceId, args.PackageName + "_" + args.DisplayName);

            // Check app job is exists
            IJobModel jobModel = JobModuleInterface.JobSubject;
            // With no job model nothing more happens and no job is queued.
            if (jobModel == null)
                return;

            AppJobQueryResult jobResult = jobModel.QueryAppPackageJobState(args.PackageName);
            // A job already downloading, downloaded or installing only sets the button to
            // installing, so no second job is queued for the package.
            if (jobResult == AppJobQueryResult.AJQR_Installing ||
                jobResult == AppJobQueryResult.AJQR_Downloading || jobResult == AppJobQueryResult.AJQR_DownloadSucceed
                )
            {
                JSChangeButtonState(args.PackageName, BS_Installing);
                return;
            }

            if (jobResult == AppJobQueryResult.AJQR_InstallFailed ||
                jobResult == AppJobQueryResult.AJQR_DownloadFailed)
            {
                // A failed job is retried as the same job; the button is not changed here.
                IAppJob job = jobModel.FindAppJobByPackageName(args.PackageName);
                // 重试
                jobModel.RetrySingleJob(job);
                return;
            }

            if (jobResult == AppJobQueryResult.AJQR_InstallSucceed)
            {
                JSChangeButtonState(args.PackageName, BS_Installed);
                return;
            }

            // Only when no job is known does the code test the device. Not installed, an older
            // version and the same version all go on to install; any other result marks the button
            // installed and stops.
            if (jobResult == AppJobQueryResult.AJQR_Undefined)
            {
                // Test installed
                InstallHitTestResult tr = jobModel.TestApplicationInstalled(args.PackageName, args.VersionCode);
                if (tr != InstallHitTestResult.NotInstalled && tr != InstallHitTestResult.LowVersionInstalled &&
                    tr != InstallHitTestResult.SameVersionInstalled)
                {
                    JSChangeButtonState(args.PackageName, BS_Installed);
                    return;
                }
            }

            // Reached for a fresh install, or when the device has none, an older or the same
            // version of the package.
            ModuleInterface.Action(12008, 1, 0, StatisSource.OnlineStore + args.AppSourceId, args.PackageName + "_" + args.DisplayName);

            // Show app monkey animation in a window
            AnimationWindow animation = new AnimationWindow();
            animation.ImageHref = args.IconUrl;
            animation.AppPackageName = args.PackageName;
            animation.AppDisplayName = args.DisplayName;
            animation.AppVersionCode = args.VersionCode;
            // The size is converted from KB to bytes, e.g. 2048 KB becomes 2,097,152.
            animation.FileSize = args.FileSizeInKb * 1024;
            animation.AppFileUrl = args.ApkFileUrl;
            animation.AppSource = args.AppSourceId;
            animation.Owner = Application.Current.MainWindow;

            animation.Left = p.X;
            animation.Top = p.Y;
            // The button shows installing before the animation schedules the job.
            JSChangeButtonState(args.PackageName, BS_Installing);
            animation.ShowAnimationWithScheduleJob();
        }

        #endregion 脚本中使用的接口函数

        /// <summary>
        /// Starts as about:blank so Page_Loaded's first navigation loads it; afterwards holds the
        /// last URL accepted by NavigateTo.
        /// </summary>
        private string _lastUrl = "about:blank";

        /// <summary>
        /// One flag per store section; GetCorrectUrl clears each on first use, so only that first
        /// navigation gets a timestamp parameter.
        /// </summary>
        private bool _isFirstNavigationApp = true;
        private bool _isFirstNavigationGame = true;
        private bool _isFirstNavigationSearch = true;
        private bool _isFirstNavigationCatenecessary = true;

        /// <summary>
        /// Navigates only when the URL differs from the last one (case-insensitive) or contains
        /// "keyword", so a repeated keyword URL always reloads; in both cases the document window
        /// is focused afterwards.
        /// </summary>
        public void NavigateTo(string url)
        {
            if (null != _comObjectIWebBrowser2)
            {
                _logger.ErrorFormat("NavigateTo current ReadyState is {0}, {1}", _comObjectIWebBrowser2.ReadyState, GetHashCode());

                if (String.Compare(_lastUrl, url, true) != 0 || url.Contains("keyword"))
                {
                    _lastUrl = url;
                    // Recorded per instance so ReloadCurrentPage can reload it.
                    OnlineStoreStaticModel.SetLastOpenedUrl(GetHashCode(), url);

                    _logger.ErrorFormat("Navigate url is {0} _lastUrl is {1} {2}", url, winfrmWebBrowser.Source.AbsoluteUri, GetHashCode());

                    // A page that is still loading is stopped before the new navigation starts.
                    if (_comObjectIWebBrowser2.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
                    {
                        _comObjectIWebBrowser2.Stop();
                        _logger.ErrorFormat("Stop after ReadyState is {0}, {1}", _comObjectIWebBrowser2.ReadyState, GetHashCode());
                    }

                    winfrmWebBrowser.Navigate(GetCorrectUrl(url));
                }

                // The focus step runs even when no new navigation was started.
                mshtml.IHTMLDocument2 document = (mshtml.IHTMLDocument2)_comObjectIWebBrowser2.Document;
                if (null != document && null != document.parentWindow)
                    document.parentWindow.focus();
            }
            else
            {
                _logger.ErrorFormat("NavigateTo _comObjectIWebBrowser2 is null", GetHashCode());
            }
        }

        // Event handlers
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Install com object
            this.winfrmWebBrowser.ObjectForScripting = _scriptHostObject;
            // 先载入空白页，载入完成后才能取得浏览器的COM对象
            if (null == _comObjectIWebBrowser2)
                winfrmWebBrowser.Navigate(new Uri(_lastUrl));
            // 监听安装列表的变化
            IJobModel jm = JobModuleInterface.JobSubject;
            // These subscriptions are removed in Page_Unloaded; new delegate instances still match
            // because delegate equality compares target and method.
            if (null != jm)
            {
                jm.AppJobScheduled += new AppJobEventHandler(OnAppJobScheduled);
                jm.AppJobRetryed += new AppJobEventHandler(OnAppJobRetryed);
                jm.AppJobRemoved += new AppJobEventHandler(OnAppJobRemoved);
                jm.AppJobCompleted += new AppJobEventHandler(OnAppJobCompleted);
            }
            // Statis
            ModuleInterface.Action(12001, 1, 0, null, null);

            //监测窗口激活和反激活
            var mainWindowModel = MainWindowModel.UniqueInstance;
            // Activation changes drive the task-manager state sent to the page.
            if (null != mainWindowModel)
            {
                MainWindowModel.UniqueInstance.MainWindowActivatedEvent += new EventHandler(UniqueInstance_MainWindowActivatedEvent);
                MainWindowModel.UniqueInstance.MainWindowDeactivatedEvent += new EventHandler(UniqueInstance_MainWindowDeactivatedEvent);
            }
        }

        /// <summary>
        /// Mirrors the subscriptions made in Page_Loaded so job and window events stop reaching an
        /// unloaded page.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            IJobModel jm = JobModuleInterface.JobSubject;
            if (null != jm)
            {
                jm.AppJobScheduled -= new AppJobEventHandler(OnAppJobScheduled);
                jm.AppJobRetryed -= new AppJobEventHandler(OnAppJobRetryed);
                jm.AppJobRemoved -= new AppJobEventHandler(OnAppJobRemoved);
                jm.AppJobCompleted -= new AppJobEventHandler(OnAppJobCompleted);
            }

            //监测窗口激活和反激活
            var mainWindowModel = MainWindowModel.UniqueInstance;
            if (null != mainWindowModel)
            {
                MainWindowModel.UniqueInstance.MainWindowActivatedEvent -= new EventHandler(UniqueInstance_MainWindowActivatedEvent);
                MainWindowModel.UniqueInstance.MainWindowDeactivatedEvent -= new EventHandler(UniqueInstance_MainWindowDeactivatedEvent);
            }
        }

        #region Overrides

        /// <summary>
        /// Updated by the main-window activation events; NotifyTaskManagerStateChanged reads it.
        /// </summary>
        private bool _mainWindowIsActivated = true;

        private DateTime _loadWebPageTime = DateTime.MinValue;

        #endregion

        /// <summary>
        /// Runs for every navigation, including the initial blank page and the error page.
        /// </summary>
        private void winfrmWebBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // The ready flag is cleared first so no script is sent into the page that is being
            // left.
            _sjzsJavascriptReady = false;
                              
            lock (_cancelNavigateLcok)
            {
                _cancelNavigate = false;
            }

            // Process the webapp using this object.
            if (null == _comObjectIWebBrowser2)
                return;

            // The progress is reset on each navigation; the web control is hidden only for pages
            // other than the error page.
            _progressBarViewModel.ProgressPercent = 0;

            // 当前页面不是错误提示页面
            if (!e.Uri.ToString().Contains(NAVIGATE_ERROR_HEML.Replace('\\', '/')))
            {
                _progressBarViewModel.WebControlVisible = false;
                _loadWebPageTime = DateTime.Now;
            }

            if (e.Uri != null)
            {
                // 重新导航以次不应该切换
                string webPageUrl = e.Uri.ToString();
                // Only http URLs can switch the main window's store tab; file and about pages
                // cannot.
                if (webPageUrl.StartsWith("http://"))
                {
                    this.SwitchMainframeStoreTabButton(webPageUrl);
                }

            }
        }

        private readonly object _cancelNavigateLcok = new Object();
        /// <summary>
        /// NavigateError handler: logs the status code in hex, stops a load in progress, refreshes,
        /// then shows the local error page from the install directory.
        /// </summary>
        private void wb2Events_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
        {
            uint code = 0;

            try
            {
                // StatusCode arrives boxed; if conversion fails, code stays 0 and is still logged.
                code = Convert.ToUInt32(StatusCode);
            }
            catch (Exception ex)
            {
                _logger.Error("winfrmWebBrowser_NavigateError. StatusCode ToUInt32 failed. Error ：" + ex.Message);
            }
            _logger.Error("winfrmWebBrowser_NavigateError. [" + (null == URL ? "null" : URL.ToString()) + "] code = " + code.ToString("x"));

            lock (_cancelNavigateLcok)
            {
                _cancelNavigate = true;
            }

            if (_comObjectIWebBrowser2.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
            {
                _comObjectIWebBrowser2.Stop();
            }

            //读取 80002ee4 NS_ERROR_NOT_AVAILABLE 时停止加载，重启刷新
            winfrmWebBrowser.Refresh();

            string errorPage = "file:///" + DirectoryService.GetInstalledPath() + NAVIGATE_ERROR_HEML;
            errorPage = errorPage.Replace(" ", "%20").Replace('\\', '/');
            _logger.Error("errorPage" + " URI:" + errorPage.ToString());
            // This navigation raises Navigating again, but the error-page URI keeps the web
            // control's visibility unchanged there, and LoadCompleted keeps it hidden.
            winfrmWebBrowser.Navigate(new Uri(errorPage));
        }

        /// <summary>
        /// Progress from the COM browser is passed to the view model, which turns it into a
        /// percentage.
        /// </summary>
        private void wbEvents_ProgressChange(int Progress, int ProgressMax)
        {
            lock (_progressBarViewModel)
            {
                _progressBarViewModel.UpdateProgressBar(Progress, ProgressMax);
            }
        }

        /// <summary>
        /// The first completion, normally the blank page from Page_Loaded, obtains IWebBrowser2
        /// through the document's IServiceProvider, turns off dialog boxes with Silent and attaches
        /// the error and progress handlers; every completion then sets the web control's
        /// visibility.
        /// </summary>
        void winfrmWebBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (null == _comObjectIWebBrowser2)
            {
                // 经文档的IServiceProvider取得承载它的浏览器，挂上导航出错（DWebBrowserEvents2）和进度（DWebBrowserEvents）事件
                Guid sid = SID_SWebBrowserApp;
                Guid iid = typeof(IWebBrowser2).GUID;
                _comObjectIWebBrowser2 = (IWebBrowser2)((IServiceProvider)winfrmWebBrowser.Document).QueryService(ref sid, ref iid);
                _comObjectIWebBrowser2.Silent = true;
                // ComEventsHelper.Combine binds a delegate to one dispatch id of the given COM
                // event interface, here the NavigateError and ProgressChange events.
                ComEventsHelper.Combine(_comObjectIWebBrowser2, new Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), 271, new DWebBrowserEvents2_NavigateErrorEventHandler(wb2Events_NavigateError));
                ComEventsHelper.Combine(_comObjectIWebBrowser2, new Guid("EAB22AC2-30C1-11CF-A7EB-0000C05BAE0B"), 108, new DWebBrowserEvents_ProgressChangeEventHandler(wbEvents_ProgressChange));
            }

            // Only the local error page loaded from a file URI stays hidden; any other completed
            // page shows the web control.
            if (e.Uri.ToString().Contains(NAVIGATE_ERROR_HEML.Replace('\\', '/')) && e.Uri.ToString().Contains("file:///"))
            {
                _progressBarViewModel.WebControlVisible = false;
            }
            else
            {
                _progressBarViewModel.WebControlVisible = true;
            }
        }

        private void SwitchMainframeStoreTabButton(string webPageUrl)
        {
            var urlStr = webPageUrl.ToLower();
            if (urlStr.IndexOf("type=app", StringComparison.Ordinal) > 0)
            {
                MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
                mainWin.MakeOnlineAppSelected();
                ModuleInterface.Action(12003, 1, 0, null, webPageUrl);
            }
            else if (urlStr.IndexOf("type=game", StringComparison.Ordinal) > 0)
            {
                MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
                mainWin.MakeOnlineGameSelected();
                ModuleInterface.Action(12004, 1, 0, null, webPageUrl);
            }
        }

        // script method
        private void ExecuteScriptInternal(string script)
        {
            // Process the webapp using this object.
            if (null == _comObjectIWebBrowser2)
                return;

            // Do not need to process it when page is loading.
            if (_comObjectIWebBrowser2.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
                return;

            // Scripts are dropped while the browser is absent or still loading, and any exception
            // from execScript is swallowed, so callers never see a failure.
            try
            {
                mshtml.IHTMLDocument2 document = _comObjectIWebBrowser2.Document as mshtml.IHTMLDocument2;
                if (null != document)
                {
                    document.parentWindow.execScript(script, "Javascript");
                }
            }
            catch (Exception)
            {
                // We hide so many endcounters
            }
        }


        /// <summary>
        /// Scheduling and retrying both show the button as installing.
        /// </summary>
        private void OnAppJobScheduled(IAppJob job)
        {
            JSChangeButtonState(job.AppPackageName, BS_Installing);
        }

        private void OnAppJobRetryed(IAppJob job)
        {
            JSChangeButtonState(job.AppPackageName, BS_Installing);
        }

        /// <summary>
        /// After removal, the button follows the device: not installed, an older or the same
        /// version shows it installable; any other result shows installed. With no job model it
        /// falls back to installable.
        /// </summary>
        private void OnAppJobRemoved(IAppJob job)
        {
            IJobModel jm = JobModuleInterface.JobSubject;
            if (null != jm)
            {
                // Test installed
                InstallHitTestResult tr = jm.TestApplicationInstalled(job.AppPackageName, job.AppVersionCode);
                if (tr == InstallHitTestResult.NotInstalled || tr == InstallHitTestResult.LowVersionInstalled ||
                   tr == InstallHitTestResult.SameVersionInstalled
                    )
                {
                    JSChangeButtonState(job.AppPackageName, BS_ToInstall);
                }
                else
                {
                    JSChangeButtonState(job.AppPackageName, BS_Installed);
                }
            }
            else
            {
                JSChangeButtonState(job.AppPackageName, BS_ToInstall);
            }
        }

        /// <summary>
        /// LastError Undefined counts as success. A missing connection during install leaves the
        /// button downloaded, a user abort makes it installable again, and any other error shows
        /// install failed.
        /// </summary>
        private void OnAppJobCompleted(IAppJob job)
        {
            if (job.LastError == AppJobError.Undefined)
            {
                // Installed
                JSChangeButtonState(job.AppPackageName, BS_Installed);
            }
            else if (job.LastError == AppJobError.Install_NoConnection)
            {
                JSChangeButtonState(job.AppPackageName, BS_Downloaded);
            }
            else if (job.LastError == AppJobError.UserAborted)
            {
                JSChangeButtonState(job.AppPackageName, BS_ToInstall);
            }
            else
            {
                JSChangeButtonState(job.AppPackageName, BS_InstallFail);
            }
        }

        /// <summary>
        /// Activation sends state 0 to the page and deactivation sends 1; Invoke runs the call
        /// synchronously on the dispatcher while the lock on the view model is held.
        /// </summary>
        private void UniqueInstance_MainWindowActivatedEvent(object sender, System.EventArgs e)
        {
            _mainWindowIsActivated = true;
            lock (_progressBarViewModel)
            {
                Dispatcher.Invoke((Action)delegate()
                {
                    JSNotifyTaskManagerState(0);
                }

                    );
            }
        }

        private void UniqueInstance_MainWindowDeactivatedEvent(object sender, System.EventArgs e)
        {
            _mainWindowIsActivated = false;

            lock (_progressBarViewModel)
            {
                Dispatcher.Invoke((Action)delegate()
                {
                    JSNotifyTaskManagerState(1);
                }

                    );
            }
        }

        /// <summary>
        /// Forwards the main window's TaskManagerState, except that 0 while the window is inactive
        /// is sent as 1, matching the deactivated notification; e.g. state 0 with the window
        /// deactivated sends NotifyTaskManagerState(1), while other states pass unchanged.
        /// </summary>
        public void NotifyTaskManagerStateChanged()
        {
            if (Application.Current != null && Application.Current.MainWindow != null)
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    int taskState = mainWindow.TaskManagerState;

                    if (taskState == 0)
                    {
                        if (!_mainWindowIsActivated)
                        {
                            taskState = 1;
                        }
                    }

                    lock (_progressBarViewModel)
                    {
                        JSNotifyTaskManagerState(taskState);
                    }
                }
            }
        }

        /// <summary>
        /// Runs only when the main window permits web script and the page script is ready; calls
        /// from other threads are moved onto the dispatcher.
        /// </summary>
        private void JSNotifyTaskManagerState(int state)
        {
            if (Application.Current != null && Application.Current.MainWindow != null &&
                Application.Current.MainWindow as MainWindow != null &&
                (Application.Current.MainWindow as MainWindow).IsPermitToExecuteWebScript &&
                _sjzsJavascriptReady
               )
            {
                //执行js代码

                String script = string.Format("NotifyTaskManagerState({0})", state);
                if (this.Dispatcher.CheckAccess())
                {
                    ExecuteScriptInternal(script);
                }
                else
                {
                    Dispatcher.Invoke((Action)delegate()
                    {
                        ExecuteScriptInternal(script);
                    }
                        );
                }
            }
        }

        private void JSChangeButtonState(string packageName, int state)
        {
            // Backslashes are escaped before single quotes so the name fits inside a single-quoted
            // script string; the reverse order would double the added backslashes. E.g. a'b
            // becomes a\'b, and null becomes an empty string.
            string safeName = packageName == null ? string.Empty : packageName.Replace("\\", "\\\\").Replace("'", "\\'");
            string script = string.Format("zjb.app.ChangeBtnStateInHtml('{0}',{1})", safeName, state);
            // In both branches the ready flag is read on the dispatcher thread.
            if (this.Dispatcher.CheckAccess())
            {
                if (_sjzsJavascriptReady)
                    ExecuteScriptInternal(script);
            }
            else
            {
                Dispatcher.Invoke((Action)delegate()
                {
                    if (_sjzsJavascriptReady)
                        ExecuteScriptInternal(script);
                }
                    );
            }
        }

        /// <summary>
        /// Checks are tried in order and the first match wins. The first navigation to the app
        /// home, game home, necessary-category or any "search" URL gets "&amp;v=" and a 14-digit
        /// local timestamp appended; later ones pass through unchanged. For the three home sections
        /// the result is built from the home URL itself, so any other part of url is dropped.
        /// </summary>
        private String GetCorrectUrl(String url)
        {
            String str1 = String.Empty;

            if (url.Contains(OnlineStoreStaticModel.AppHomeUrl()) && _isFirstNavigationApp == true)
            {
                str1 = OnlineStoreStaticModel.AppHomeUrl() + "&v=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                _isFirstNavigationApp = false;
            }
            else if (url.Contains(OnlineStoreStaticModel.GameHomeUrl()) && _isFirstNavigationGame == true)
            {
                str1 = OnlineStoreStaticModel.GameHomeUrl() + "&v=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                _isFirstNavigationGame = false;
            }
            else if (url.Contains(OnlineStoreStaticModel.CatenecessaryURL()) && _isFirstNavigationCatenecessary)
            {
                str1 = OnlineStoreStaticModel.CatenecessaryURL() + "&v=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                _isFirstNavigationCatenecessary = false;
            }
            else if (url.Contains("search") && _isFirstNavigationSearch == true)
            {
                str1 = url + "&v=" + DateTime.Now.ToString("yyyyMMddHHmmss");
                _isFirstNavigationSearch = false;
            }
            else
            {
                str1 = url;
            }

            return str1;
        }

        /// <summary>
        /// Every key is marked handled in the preview phase, so key presses never reach the browser
        /// control's normal key routing.
        /// </summary>
        private void winfrmWebBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            //屏蔽掉按键导航事件
            e.Handled = true;
        }
    }

    /// <summary>
    /// Progress and visibility state for the browser page, bound through its DataContext.
    /// </summary>
    public class PageWinFormBrowserViewModel : Elvidor.Business.ModelBase
    {
        private System.Windows.Threading.DispatcherTimer _hideTimer = null;

        /// <summary>
        /// The timer is created lazily on the application dispatcher with a 500 ms interval and
        /// Background priority; an already running timer is left running.
        /// </summary>
        private void StartHideTimer()
        {
            if (_hideTimer == null)
            {
                _hideTimer = new System.Windows.Threading.DispatcherTimer(
                    TimeSpan.FromMilliseconds(500), System.Windows.Threading.DispatcherPriority.Background,
                    OnHideTimerFired, System.Windows.Application.Current.Dispatcher);
            }

            if (!_hideTimer.IsEnabled)
                _hideTimer.Start();
        }

        private void StopHideTimer()
        {
            if (_hideTimer != null && _hideTimer.IsEnabled)
                _hideTimer.Stop();
        }

        /// <summary>
        /// Works as a one-shot: it stops itself and hides the bar, so the bar disappears 500 ms
        /// after reaching full unless new partial progress arrives first.
        /// </summary>
        private void OnHideTimerFired(object sender,EventArgs e)
        {
            StopHideTimer();
            PageLoadingProgressBarVisibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Partial progress shows the bar, sets the percentage and cancels a pending hide; e.g. 30
        /// of 120 gives 25. Equal positive values mean done: 100, then a delayed hide. A zero
        /// maximum or negative progress changes nothing.
        /// </summary>
        public void UpdateProgressBar(long currentProgress, long maximumProgress)
        {
            if (currentProgress >= 0 && maximumProgress > 0 && currentProgress != maximumProgress)
            {
                if (PageLoadingProgressBarVisibility != System.Windows.Visibility.Visible)
                    PageLoadingProgressBarVisibility = System.Windows.Visibility.Visible;

                ProgressPercent = currentProgress * 100 / maximumProgress;
                StopHideTimer();
                return;
            }

            if (currentProgress > 0 && maximumProgress > 0 && currentProgress == maximumProgress)
            {
                ProgressPercent = 100;
                StartHideTimer();
            }
        }

        private long _progressPercent = 0;
        public long ProgressPercent
        {
            get { return _progressPercent; }
            set
            {
                if (_progressPercent != value)
                {
                    _progressPercent = value;
                    RaisePropertyChanged("ProgressPercent");
                }
            }
        }

        private System.Windows.Visibility _progressBarVisibility = System.Windows.Visibility.Hidden;
        public System.Windows.Visibility PageLoadingProgressBarVisibility
        {
            get { return _progressBarVisibility; }
            set
            {
                if (_progressBarVisibility != value)
                {
                    _progressBarVisibility = value;
                    RaisePropertyChanged("PageLoadingProgressBarVisibility");
                }
            }
        }

        private bool _webCtrlVisible = false;
        public bool WebControlVisible
        {
            get { return _webCtrlVisible; }
            set
            {
                if (value != _webCtrlVisible)
                {
                    _webCtrlVisible = value;
                    RaisePropertyChanged("WebControlVisible");
                }
            }
        }
    }
}
