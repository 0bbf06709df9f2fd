/*
 * Internal enum of SIM send choices; the values skip 1, so sim1_send is 2, sim2_send is 3 and
 * sim_unknow is 4, while sim_send is 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Xaml;
using Elvidor.GarbageClean;
using Elvidor.GarbageClean.Internal;
using System.Runtime.Serialization.Json;
using Elvidor.Phone;
using System.Windows.Data;  //为了使用CollectionViewSource类
using Elvidor.PhoneManagementCenter.Internel;
using Elvidor.Backup;
using Elvidor.PhoneManagementCenter;
using Elvidor.PopupWnd;
using System.Windows.Controls.Primitives;
using System.Dynamic;
using Elvidor.ViewModel;
using System.Windows.Interop;

namespace Elvidor.PhoneManagementCenter
{
    enum SimSendType
    {
        sim_send = 0,
        sim1_send = 2,
        sim2_send = 3,
        sim_unknow = 4,
    }
}
