/*
 * Backs a window that shows a configured Wi-Fi page address and closes it through the caller's
 * callback. The window closes either when CloseCommand runs or when the connection manager raises
 * ConnectBegin. The constructor subscribes to that event and CancelSubscribes removes the handler.
 * WebAddress reads IpHelper's shared values, so IpHelper.Update should run before it is read.
 */
using System;
using System.Windows.Input;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Business;

namespace Elvidor.Wifi
{
    class WifiWindowViewModel : ModelBase
    {
        private Action _closeAction;

        public WifiWindowViewModel(Action closeAction)
        {
            _closeAction = closeAction;

            var mgr = PhoneModuleInterface.ConnectionManager;
            if (mgr != null)
            {
                mgr.ConnectBegin += OnWifiConnectBegin;
            }
        }

        public override void CancelSubscribes()
        {
            var mgr = PhoneModuleInterface.ConnectionManager;
            if (mgr != null)
            {
                mgr.ConnectBegin -= OnWifiConnectBegin;
            }
        }

        private void OnWifiConnectBegin(ConnectionDeviceAbstract device)
        {
            // Invoke runs the close on the UI dispatcher thread and blocks the event's thread
            // until it finishes, so the window is closed by the thread that owns it.
            System.Windows.Application.Current.Dispatcher.Invoke(
                new Action(()=>
                {
                    _closeAction();
                }));
        }

        public string WebAddress
        {
            get
            {
                string ip = IpHelper.Instance.IPAddress;
                int port = IpHelper.Instance.Port;

                string url = System.Configuration.ConfigurationManager.AppSettings["WifiPageUrl"];
                string urlDebug = System.Configuration.ConfigurationManager.AppSettings["WifiPageUrlDebug"];

                string useUrl = url;
                if (Config.ConfigService.SysProfile.IsDebugWebServer())
                {
                    useUrl = urlDebug;
                }

                return string.Format(useUrl, ip, port);
            }
        }

        ICommand _closeCommand;

        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                {
                    // Built once and cached; its CanExecute always returns true, so the command is
                    // never disabled.
                    _closeCommand = new RelayCommand(CloseWindow, param => true);
                }

                return _closeCommand;
            }
        }

        private void CloseWindow(object obj)
        {
            _closeAction();
        }
    }
}
