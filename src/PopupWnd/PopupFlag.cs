/*
 * Popup window flags. The low plain values 10 to 13 mark one-off prompts, while the conditions
 * from value 1 upward are single bits spaced four bits apart: bits 0, 4, 8, 12, 16 and 20. Because
 * of that spacing, the shifted members can be tested one at a time with a bit mask.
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
using System.Windows.Controls.Primitives;
using System.Dynamic;
using Elvidor.ViewModel;
using System.Windows.Interop;

namespace Elvidor.PopupWnd
{
    /// <summary>
    /// 弹出窗口标志定义，公共枚举定义
    /// </summary>
    public enum PopupFlag
    {
        /// <summary>
        /// PF_NONE and its alias None are both 0.
        /// </summary>
        PF_NONE = 0,                                //没有任何弹出窗口
        None = PF_NONE,
        /// <summary>
        /// 10 to 13 are plain numbers, not single bits; for example, 13 is binary 1101.
        /// </summary>
        PF_NDAY_NO_SCAN = 10,                       //超过N天未扫描                                   
        PF_MANAGE_PHOTOS = 11,                      //图片超过20M            SELF+OUTER
        PF_FIRST_SETUP_CLEAN_GARBAGE = 12,          //首次扫描垃圾文件        SELF+OUTER
        PF_FIRST_SETUP = 13,                        //首次连接安装      SELF+OUTER
        /// <summary>
        /// 1 is 1 &lt;&lt; 0, the lowest of the shifted flags.
        /// </summary>
        PF_STORGAGE_NOT_ENOUGH = 1,                 //机身存储空间不足    SELF+OUTER
        /// <summary>
        /// 1 &lt;&lt; 4 is 16; each following flag sits four bits higher, up to 1 &lt;&lt; 20,
        /// which is 1048576.
        /// </summary>
        PF_MEMORY_NOT_ENOUGH = 1 << 4,              //剩余内存不足40M         SELF
        PF_UPDATE_APPS = 1 << 8,                    //升级APP                 OUTER
        PF_NECESSARY_APPS = 1 << 12,                //推荐的最新必备app
        PF_CHARGING = 1 << 16,                    //充电盒子
        PF_MOVE_APPS = 1 << 20,
    }
}
