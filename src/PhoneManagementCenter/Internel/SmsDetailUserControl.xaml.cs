/*
 * Shows message details in a hosted web browser and turns clicks on the page's delete buttons into
 * a bubbling DocumentClicked event carrying DeleteId. While loaded, it gives page scripts a
 * LocalScriptHost and listens to the SMS view model's JsFileChangedEvent, which either navigates
 * to a local file or calls the page's DelMsgs script. After each completed load it attaches the
 * click handler to the new document before setting _loadCompleted, the flag that gates script
 * calls.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using SHDocVw;
    using Elvidor.OnlineStore;

    /// <summary>
    /// SmsDetailUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class SmsDetailUserControl : UserControl
    {
        /// <summary>
        /// Set from the clicked button's id just before DocumentClicked is raised.
        /// </summary>
        public long DeleteId { get; set; }

        public event RoutedEventHandler DocumentClicked
        {
            add
            {
                this.AddHandler(DocumentClickedEvent, value);
            }
            remove
            {
                this.RemoveHandler(DocumentClickedEvent, value);
            }
        }

        public static readonly RoutedEvent DocumentClickedEvent = EventManager.RegisterRoutedEvent("DocumentClicked",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SmsDetailUserControl));

        private static readonly Guid SID_SWebBrowserSms = new Guid("0002DF05-0000-0000-C000-000000000046");

        private IWebBrowser2 _comObjectIWebBrowser2;

        private mshtml.HTMLDocument doc;
        private readonly LocalScriptHost _scriptHostObject;
        private bool _loadCompleted;
        public SmsDetailUserControl()
        {
            this.InitializeComponent();

            _scriptHostObject = new LocalScriptHost(this);
        }

        private bool LinkBtnClickEventHandler(mshtml.IHTMLEventObj e)
        {
            // Only elements whose class name is del_btn, in any case, count. The id is split at
            // the first and last underscore: "sms_A_42" gives type "sms", name "A" and DeleteId
            // 42. The text after the last underscore must parse as a long.
            if (string.Compare(e.srcElement.className, "del_btn", true) == 0)
            {
                string eId = e.srcElement.id;
                int idx = eId.IndexOf("_");
                int idxValue = eId.LastIndexOf("_");
                string eType = eId.Substring(0, idx);
                string eName = eId.Substring(idx + 1, idxValue - idx - 1);
                DeleteId = long.Parse(eId.Substring(idxValue + 1, eId.Length - idxValue - 1));
                InvokeDocumentClicked();
            }
            return true;
        }

        private void InvokeDocumentClicked()
        {
            // The constructor makes this control both Source and OriginalSource for handlers.
            RoutedEventArgs args = new RoutedEventArgs(SmsDetailUserControl.DocumentClickedEvent, this);
            this.RaiseEvent(args);
        }

        /// <summary>
        /// 过滤键盘事件
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void smsWebBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key press is marked handled in the tunnelling phase, before the browser's own
            // key handling.
            e.Handled = true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Page scripts reach LocalScriptHost through window.external once this is set.
            smsWebBrowser.ObjectForScripting = _scriptHostObject;

            SmsManagerViewModel smsViewModel = ModuleInterface.GetSmsManagerViewModelUniqueInstance();
            smsViewModel.JsFileChangedEvent += this.OnJsFileChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            SmsManagerViewModel smsViewModel = ModuleInterface.GetSmsManagerViewModelUniqueInstance();
            smsViewModel.JsFileChangedEvent -= this.OnJsFileChanged;
        }

        /// <summary>
        /// 功能QRCODE：查找
        /// </summary>
        /// <param name="sender">按钮</param>
        /// <param name="e">事件回调</param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(25002, 1, 0, "LookupButton", "");
            ContactManagerViewModel model = ModuleInterface.GetContactViewModelUniqueInstance();

            if (model != null)
            {
                model.RaiseToSelectItemRouteNotify();
            }
        }

        /// <summary>
        /// Js内容修改通知
        /// </summary>
        /// <param name="sender">通知触发者</param>
        /// <param name="e">附带参数</param>
        private void OnJsFileChanged(object sender, JsFileChangedEventArgs e)
        {
            switch (e.Flag)
            {
                case JsChangeFlag.FullDelete:
                    break;
                case JsChangeFlag.Reshow:
                    Application.Current.Dispatcher.Invoke(new Action(() => NavigateTo(e.Params)));
                    break;
                case JsChangeFlag.PartDelete:
                    // Only after a completed load, so a partial deletion arriving mid-navigation
                    // is dropped. Script errors are shown in a message box instead of escaping the
                    // handler.
                    if (_loadCompleted)
                    {
                        try
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() => smsWebBrowser.InvokeScript("DelMsgs", e.Params)));
                        }
                        catch(Exception ex)
                        {
                            MessageBoxUI.Show(ex.Message);
                        }
                    }
                    break;
            }
        }

        private void NavigateTo(string url)
        {
            // Cleared first so that PartDelete calls wait for the new page's LoadCompleted.
            this._loadCompleted = false;

            // The COM interface exists only after the first completed load. Before then, a running
            // load is not stopped.
            if (_comObjectIWebBrowser2 != null && _comObjectIWebBrowser2.ReadyState != tagREADYSTATE.READYSTATE_COMPLETE)
            {
                _comObjectIWebBrowser2.Stop();
            }

            Uri localUri = new Uri(string.Format("file:///{0}", url),
                UriKind.RelativeOrAbsolute);
            smsWebBrowser.Navigate(localUri);
        }

        /// <summary>
        /// 页面载入完成：取得浏览器的COM对象，挂上文档的点击事件（删除按钮）
        /// </summary>
        private void smsWebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Obtained once, by calling QueryService on the document with the service id and the
            // GUID of IWebBrowser2.
            if (_comObjectIWebBrowser2 == null)
            {
                Guid sid = SID_SWebBrowserSms;
                Guid iid = typeof(IWebBrowser2).GUID;
                _comObjectIWebBrowser2 = (IWebBrowser2)((Elvidor.OnlineStore.IServiceProvider)smsWebBrowser.Document).QueryService(ref sid, ref iid);
            }

            // Each load brings a new document, so the onclick handler is attached again every
            // time.
            doc = smsWebBrowser.Document as mshtml.HTMLDocument;
            if (doc != null)
            {
                System.Runtime.InteropServices.ComEventsHelper.Combine(doc, new Guid("3050F613-98B5-11CF-BB82-00AA00BDCE0B"), -600,
                    new mshtml.HTMLDocumentEvents2_onclickEventHandler(LinkBtnClickEventHandler));
            }
            _loadCompleted = true;
        }

        private void smsWebBrowser_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            var obj = _comObjectIWebBrowser2;
        }
    }
}
