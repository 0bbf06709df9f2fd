using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NativeModule;
using Elvidor.Common;
using Elvidor.Manager;
using Elvidor.UpdateCenter;
using Elvidor.Download;
using Elvidor.StatisticsManager;
using Elvidor.Model.PhoneModel.Phone;
using Google.ProtocolBuffers;
using Elvidor.Protobuf;
using ProtobufNetService;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaUploadUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaUploadUserControl : UserControl
    {
        public OtaUploadUserControl()
        {
            InitializeComponent();
        }
    }
}
