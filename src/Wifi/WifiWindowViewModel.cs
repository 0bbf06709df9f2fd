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

                const string url = "http://i.assistant.example/wifi/page/wifi.html?ip={0}&port={1}";
                const string urlDebug = "http://i.assistant-test.example/wifi/page/wifi.html?ip={0}&port={1}";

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
