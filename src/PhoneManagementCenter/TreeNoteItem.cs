using System;
using System.Collections.Generic;
using log4net;
using Elvidor.Business;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter.Internel;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// SD卡目录树上的一个文件夹节点：子文件夹(Children)和目录下的全部文件(SubFileInfoList)按需从手机读取
    /// </summary>
    public class TreeNoteItem : ModelBase
    {
        private readonly ILog _logger = LogManager.GetLogger("PhoneManagementCenter");
        private List<TreeNoteItem> _children = new List<TreeNoteItem>();
        private List<FileItem> _subFileInfoList = new List<FileItem>();
        private bool _isExpanded;
        private bool _isSelected;

        public TreeNoteItem(FileItem fsObject)
        {
            FsObject = fsObject;
        }

        /// <summary>
        /// 节点被选中时通知文件管理的ViewModel
        /// </summary>
        public event Action<TreeNoteItem> SelectedAction;

        public FileItem FsObject { get; private set; }

        public List<TreeNoteItem> Children
        {
            get { return _children; }
        }

        public List<FileItem> SubFileInfoList
        {
            get { return _subFileInfoList; }
        }

        public bool IsFileContentLoaded { get; private set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    RaisePropertyChanged("IsExpanded");
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                    Action<TreeNoteItem> handler = SelectedAction;
                    if (value && null != handler)
                    {
                        handler(this);
                    }
                }
            }
        }

        /// <summary>
        /// 列出手机上该目录的内容（ls -l），子文件夹生成子节点，已有的子节点保留其展开的内容
        /// </summary>
        public void LoadContent()
        {
            List<FileItem> files = new List<FileItem>();
            List<TreeNoteItem> children = new List<TreeNoteItem>();

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            List<string> lines;
            string failMessage;
            if (null == connection || !connection.FsLsDir(FsObject.FullName, out lines, out failMessage))
            {
                _logger.Error("(LoadContent)FsLsDir failed. " + FsObject.FullName);
                return;
            }

            foreach (string line in lines)
            {
                FileItem item;
                try
                {
                    item = FileItem.ParserListResultLine(FsObject, line.TrimEnd('\r'));
                }
                catch (Exception ex)
                {
                    // "total 0"、权限错误等不是文件的行
                    _logger.Info("(LoadContent)skip line: " + ex.Message);
                    continue;
                }

                files.Add(item);
                if (item.IsDirectory)
                {
                    TreeNoteItem child = _children.Find(t => t.FsObject.Name == item.Name);
                    if (null == child)
                    {
                        child = new TreeNoteItem(item);
                        child.SelectedAction = SelectedAction;
                    }
                    children.Add(child);
                }
            }

            _subFileInfoList = files;
            _children = children;
            IsFileContentLoaded = true;
            RaisePropertyChanged("SubFileInfoList");
            RaisePropertyChanged("Children");
        }

        /// <summary>
        /// 内容已改变，下次使用前重新读取
        /// </summary>
        public void SetReLoadContent()
        {
            IsFileContentLoaded = false;
        }
    }
}
