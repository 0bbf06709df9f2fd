/*
 * A COM-visible object whose public methods relay calls to a PageWinFormBrowser container and to
 * the statistics module. Content-change, script-ready, reload and install requests go to the
 * container given at construction. Install parameters are first packed into a WebAppInstallArgs.
 * Detail clicks, recommendation clicks and generic statistics events go to the statistics module.
 * WebAppInstallArgs also offers Validate to check a request's required fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Elvidor.OnlineStore
{
    [ComVisibleAttribute(true)]
    public class OnlineScriptHost
    {
        /// <summary>
        /// Set once in the constructor and used by the forwarding methods, so it must be non-null
        /// for them to work.
        /// </summary>
        private Elvidor.OnlineStore.PageWinFormBrowser _browserContainerWindow;

        public OnlineScriptHost(Elvidor.OnlineStore.PageWinFormBrowser browserContainerWnd) 
        {
            _browserContainerWindow = browserContainerWnd;
        }

        public void AppContentChanged()
        {
            _browserContainerWindow.OnWebAppContentChanged();
        }

        public void MakesureJavascriptOk()
        {
            _browserContainerWindow.OnWebScriptReadyOkay();
        }

        public void OnInstallBtnclkInweb(
            string packageName, int verCode, string displayName, int fileSizeInKb, 
            string apkFileUrl, string iconUrl, string appSourceId, string appWebId)
        {
            WebAppInstallArgs args = new WebAppInstallArgs()
            {
                PackageName = packageName, 
                VersionCode = verCode, 
                DisplayName = displayName, 
                FileSizeInKb = fileSizeInKb, 
                ApkFileUrl = apkFileUrl, 
                IconUrl = iconUrl,
                AppSourceId = appSourceId,
                AppWebId = appWebId
            };
            _browserContainerWindow.OnWebInstallButtonClick(args);
        }

        /// <summary>
        /// Each click is reported as a fixed event id with count 1, duration 0 and the app source
        /// id as the tag.
        /// </summary>
        public void OnAppDetailBtnClkInWeb(string appSourceId)
        {
            Elvidor.Statis.ModuleInterface.Action(12005, 1, 0, appSourceId, null);
        }

        public void OnRecommandAppModuleBtnClick(string appSourceId)
        {
            Elvidor.Statis.ModuleInterface.Action(12006, 1, 0, appSourceId, null);
        }

        public void OnStatisInWeb(int eventId, int count, int duration, string eventTag, string extraTag)
        {
            Elvidor.Statis.ModuleInterface.Action(eventId, count, duration, eventTag, extraTag);
        }

        public void Reload()
        {
            _browserContainerWindow.ReloadCurrentPage();
        }

        public bool IsBrowserCanGoBack()
        {
            return false;
        }

        public bool IsBrowserCanGoForward()
        {
            return false;
        }

        public void BrowserGoBack()
        {
        }

        public void BrowserGoForward()
        {
        }

        public int GetAppStatus(string pkgName, int verCode)
        {
            return 0;
        }
    }

    public class WebAppInstallArgs
    {
        public string PackageName;
        public int VersionCode;
        public string DisplayName;
        public int FileSizeInKb;
        public string ApkFileUrl;
        public string IconUrl;
        public string AppSourceId;
        public string AppWebId;

        public WebAppInstallArgs()
        {

        }

        /// <summary>
        /// Returns false if PackageName, DisplayName, ApkFileUrl or AppSourceId is null or empty,
        /// if VersionCode is negative, or if FileSizeInKb is zero or less. IconUrl and AppWebId are
        /// not checked. For example, VersionCode 0 and FileSizeInKb 1, with the four strings
        /// filled, pass.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(this.PackageName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(this.DisplayName))
            {
                return false;
            }
            if (string.IsNullOrEmpty(this.ApkFileUrl))
            {
                return false;
            }
            if (string.IsNullOrEmpty(this.AppSourceId))
            {
                return false;
            }
            if (this.VersionCode < 0)
            {
                return false;
            }
            if (this.FileSizeInKb <= 0)
            {
                return false;
            }
            return true;
        }
    }
}
