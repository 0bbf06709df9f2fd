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
    public enum OtaState
    {
        /// <summary>
        /// NoConnection is 0, so a default OtaState means no connection. The values run from 0 to
        /// 10 without gaps; if they are stored or compared as numbers, add new states after
        /// UploadSuceeed rather than between existing members.
        /// </summary>
        NoConnection = 0,
        /// <summary>
        /// 无更新
        /// </summary>
        NoUpdate = 1,
        /// <summary>
        /// 有新的OTA
        /// </summary>
        HasUpdate = 2,
        /// <summary>
        /// 正在下载
        /// </summary>
        Downloading = 3,
        /// <summary>
        /// 下载失败
        /// </summary>
        DownloadFailed = 4,
        /// <summary>
        /// 下载完成
        /// </summary>
        DownloadSuceeed = 5,
        /// <summary>
        /// 存储空间不足
        /// </summary>
        NoSpace = 6,
        /// <summary>
        /// 电量不足
        /// </summary>
        NoBattery = 7,
        /// <summary>
        /// 固件升级包上传失败
        /// </summary>
        UploadFailed = 8,
        /// <summary>
        /// 正在上传固件
        /// </summary>
        Uploading = 9,
        /// <summary>
        /// 固件升级包上传成功
        /// </summary>
        UploadSuceeed = 10
    }
}
