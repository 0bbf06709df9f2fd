/*
 * Holds the popup settings as plain mutable properties with no range checks, each backed by a
 * field whose default applies until a setter runs. Callers read and write these values directly.
 */
using System.Collections.Generic;

namespace Elvidor.PopupWnd
{
    /// <summary>
    /// 弹窗配置信息
    /// </summary>
    class PopupConfigInfo
    {
        //--------------------------
        // 数据项
        //--------------------------
        private int _popupFrequency = 1; //设备弹窗的频率为1次/天
        private int _popupNecessaryCondition = 8; //手机需要安装的最少应用必备数量
        private int _popupSdSpare = 200; //手机可用磁盘空间大于多少的条件是是移动应用弹窗的条件之一（默认为200M)
        private int _popupMemorySpare = 100; //手机应用可移动应用内存大于多少M的条件是是移动应用弹窗的条件之一（默认为100M)
        
        /// <summary>
        /// ctor
        /// </summary>
        public PopupConfigInfo()
        {
            // NecessaryApps starts as an empty list so it can be enumerated before anything
            // assigns it. Its auto-property setter still accepts null.
            NecessaryApps = new List<string>();
        }

        /// <summary>
        /// （设备）连接后弹窗的频率（次/天）
        /// </summary>
        public int PopupFrequency
        {
            // The stored value is returned and replaced as given, so a zero or negative frequency
            // is kept unchanged.
            get
            {
                return _popupFrequency;
            }
            set
            {
                _popupFrequency = value;
            }
        }

        /// <summary>
        /// 手机需要安装的最少应用必备数量
        /// </summary>
        public int PopupNecessaryCondition
        {
            get
            {
                return _popupNecessaryCondition;
            }
            set
            {
                _popupNecessaryCondition = value;
            }
        }

        /// <summary>
        /// 移动应用弹窗所需的手机可用磁盘空间（M）
        /// </summary>
        public int PopupSdSpare
        {
            get
            {
                return _popupSdSpare;
            }
            set
            {
                _popupSdSpare = value;
            }
        }

        /// <summary>
        /// 移动应用弹窗所需的可移动应用大小（M）
        /// </summary>
        public int PopupMemorySpare
        {
            get { return _popupMemorySpare; }
            set { _popupMemorySpare = value; }
        }

        /// <summary>
        /// 必备应用列表
        /// </summary>
        public List<string> NecessaryApps { get; set; }
    }
}
