using System;
using System.Windows.Input;
using log4net;
using Elvidor.Business;
using Elvidor.Phone;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// SD卡文件管理：在当前目录下新建文件夹、重命名选中的文件或文件夹
    /// </summary>
    public class SdCardFileMgrViewModel : ModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SdCardFileMgrViewModel));

        public SdCardFileMgrViewModel()
        {
            NameNewFolderCommand = new RelayCommand(p => NameNewFolder(p as string));
            RenameDialogSubmitBtnCilckCommand = new RelayCommand(p => ReNameFile(p as string));
        }

        /// <summary>
        /// 新建或重命名完成，命名对话框据此关闭
        /// </summary>
        public event Action NamedNewFolderCompletedAction;

        // 命名对话框的确定按钮按名字绑定到下面的命令
        public string Str_NameNewFolderCommand { get { return "NameNewFolderCommand"; } }
        public string Str_RenameDialogSubmitBtnCilckCommand { get { return "RenameDialogSubmitBtnCilckCommand"; } }

        public ICommand NameNewFolderCommand { get; private set; }
        public ICommand RenameDialogSubmitBtnCilckCommand { get; private set; }

        /// <summary>
        /// 当前打开的目录（手机上的完整路径）
        /// </summary>
        public string CurrentFolderPath { get; set; }

        /// <summary>
        /// 当前选中的文件或文件夹（手机上的完整路径）
        /// </summary>
        public string SelectedFilePath { get; set; }

        public bool IsSelectedDirectory { get; set; }

        public void NameNewFolder(string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return;
            }

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            if (null == connection)
            {
                return;
            }

            string errorMessage;
            string folderPath = CurrentFolderPath.TrimEnd('/') + "/" + folderName.Trim();
            if (!connection.FsCreateFile2(folderPath, true, out errorMessage))
            {
                Log.Error("Create folder failed. " + folderPath + " " + errorMessage);
                MessageBoxUI.Show("新建文件夹失败：" + errorMessage);
                return;
            }

            RaiseNamedNewFolderCompleted();
        }

        public void ReNameFile(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName))
            {
                return;
            }

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            if (null == connection)
            {
                return;
            }

            string sourcePath = SelectedFilePath.TrimEnd('/');
            string destPath = sourcePath.Substring(0, sourcePath.LastIndexOf('/') + 1) + newName.Trim();
            if (!connection.FsMoveFile2(sourcePath, destPath, IsSelectedDirectory))
            {
                Log.Error("Rename failed. " + sourcePath + " -> " + destPath);
                MessageBoxUI.Show("重命名失败");
                return;
            }

            SelectedFilePath = destPath;
            RaiseNamedNewFolderCompleted();
        }

        private void RaiseNamedNewFolderCompleted()
        {
            Action handler = NamedNewFolderCompletedAction;
            if (null != handler)
            {
                handler();
            }
        }
    }
}
