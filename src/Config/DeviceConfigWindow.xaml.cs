using System;
using System.Collections.Generic;
using System.Windows;

namespace Elvidor.Config
{
    /// <summary>
    /// 首页“设备配置”按钮打开的窗口：查看和修改deviceprofile.ini中的Android设备ID、ODB设备PID和OPhone的PID前缀
    /// </summary>
    public partial class DeviceConfigWindow : Window
    {
        private DeviceProfile _profile;

        public DeviceConfigWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _profile = new DeviceProfile();
            List<string> ids = new List<string>();
            for (int i = 0; i < _profile.GetDeviceTargetIdCount(); i++)
            {
                ids.Add(_profile.GetDeviceTargetId(i));
            }
            TargetIdBox.Text = string.Join(Environment.NewLine, ids);
            ids.Clear();
            for (int i = 0; i < _profile.GetOdbDeviceIdCount(); i++)
            {
                ids.Add(_profile.GetOdbDeviceId(i));
            }
            OdbIdBox.Text = string.Join(Environment.NewLine, ids);
            PrefixPidBox.Text = _profile.GetPrefixPidOPhone();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            string[] ids = SplitLines(TargetIdBox.Text);
            bool ok = _profile.SetDeviceTargetIdCount(ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                ok &= _profile.SetDeviceTargetId(i, ids[i]);
            }
            ids = SplitLines(OdbIdBox.Text);
            ok &= _profile.SetOdbDeviceIdCount(ids.Length);
            for (int i = 0; i < ids.Length; i++)
            {
                ok &= _profile.SetOdbDeviceId(i, ids[i]);
            }
            ok &= _profile.SetPrefixPidOPhone(PrefixPidBox.Text.Trim());
            if (!ok)
            {
                MessageBoxUI.Show("设备配置保存失败");
                return;
            }
            DialogResult = true;
        }

        private static string[] SplitLines(string text)
        {
            List<string> lines = new List<string>();
            foreach (string line in text.Split('\r', '\n'))
            {
                if (line.Trim().Length > 0)
                {
                    lines.Add(line.Trim());
                }
            }
            return lines.ToArray();
        }
    }
}
