using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using log4net;
using Elvidor.Business;
using Elvidor.Phone;
using Elvidor.PhoneManagementCenter.Internal;
using Elvidor.PhoneManagementCenter.Internel;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// SD卡文件管理：目录树、当前目录的文件列表，以及新建、重命名、复制、移动、删除、导入、导出
    /// </summary>
    public class SdCardFileMgrViewModel : ModelBase
    {
        private readonly ILog _logger = LogManager.GetLogger("PhoneManagementCenter");

        // 界面线程（页面在界面线程上创建本对象）；为空时直接在当前线程执行
        private readonly SynchronizationContext _uiContext;
        private readonly ObservableCollection<TreeNoteItem> _treeNoteList = new ObservableCollection<TreeNoteItem>();
        private readonly ObservableCollection<FileItem> _fileInfoList = new ObservableCollection<FileItem>();
        private readonly List<FileSystemWatcher> _dragWatchers = new List<FileSystemWatcher>();

        // 复制/剪切的文件及其所在目录节点
        private List<FileItem> _clipboardItems = new List<FileItem>();
        private TreeNoteItem _clipboardTreeNote;
        private bool _isCut;

        private volatile bool _isBusy;
        private string _nameNewFolderTip = "";

        public SdCardFileMgrViewModel()
        {
            _uiContext = SynchronizationContext.Current;

            NameNewFolderCommand = new RelayCommand(p => NameNewFolder(p as string));
            RenameDialogSubmitBtnCilckCommand = new RelayCommand(p => ReNameFile(p as string));
            NewFolderCommand = new RelayCommand(p => ShowNameDialog("新建文件夹", Str_NameNewFolderCommand), p => null != CurTreeNote);
            RenameCommand = new RelayCommand(p => ShowNameDialog("重命名", Str_RenameDialogSubmitBtnCilckCommand), p => SelectedItems.Count == 1);
            CopyCommand = new RelayCommand(p => Copy(false), p => SelectedItems.Count > 0);
            CutCommand = new RelayCommand(p => Copy(true), p => SelectedItems.Count > 0);
            PasteCommand = new RelayCommand(p => Paste(), p => _clipboardItems.Count > 0 && null != CurTreeNote);
            DeleteCommand = new RelayCommand(p => DeleteSelectedFile(p), p => SelectedItems.Count > 0);
            ExportCommand = new RelayCommand(p => ExportSelectedFile(), p => SelectedItems.Count > 0);
            RefreshCommand = new RelayCommand(p => ReloadCurTreeNoteContent());

            if (null != PhoneModuleInterface.GetOpenedConnection())
            {
                Task.Factory.StartNew(ConnectionEstablishedCommand);
            }
        }

        #region 事件与绑定属性

        /// <summary>
        /// SD卡根目录已载入
        /// </summary>
        public event Action RefreshCompletedAction;

        /// <summary>
        /// 新建/导入完成后要在列表中选中的文件
        /// </summary>
        public event Action<FileItem> FocusSelectedItem;

        /// <summary>
        /// 新建或重命名完成，命名对话框据此关闭
        /// </summary>
        public event Action NamedNewFolderCompletedAction;

        /// <summary>
        /// 拖出文件时放到电脑上的占位文件名，文件监视据此找到拖放的目标文件夹
        /// </summary>
        public string DRAG_TXT_FILE_FULLNAME
        {
            get
            {
                // 页面在开始拖出前读取文件名，此时开始监视
                StartDragWatchers();
                return DragFileName;
            }
        }

        private const string DragFileName = "lanbetec_assistance_drag_file.temp";

        // 命名对话框的确定按钮按名字绑定到下面的命令
        public string Str_NameNewFolderCommand { get { return "NameNewFolderCommand"; } }
        public string Str_RenameDialogSubmitBtnCilckCommand { get { return "RenameDialogSubmitBtnCilckCommand"; } }

        public ICommand NameNewFolderCommand { get; private set; }
        public ICommand RenameDialogSubmitBtnCilckCommand { get; private set; }
        public ICommand NewFolderCommand { get; private set; }
        public ICommand RenameCommand { get; private set; }
        public ICommand CopyCommand { get; private set; }
        public ICommand CutCommand { get; private set; }
        public ICommand PasteCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand ExportCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        /// <summary>
        /// 目录树（根节点为SD卡）
        /// </summary>
        public ObservableCollection<TreeNoteItem> TreeNoteList
        {
            get { return _treeNoteList; }
        }

        /// <summary>
        /// 当前目录下的文件和文件夹
        /// </summary>
        public ObservableCollection<FileItem> FileInfoList
        {
            get { return _fileInfoList; }
        }

        /// <summary>
        /// 当前选中的目录节点
        /// </summary>
        public TreeNoteItem CurTreeNote { get; private set; }

        /// <summary>
        /// 命名对话框里的提示（名称非法、已存在、失败原因）
        /// </summary>
        public string NameNewFolderTip
        {
            get { return _nameNewFolderTip; }
            private set
            {
                if (_nameNewFolderTip != value)
                {
                    _nameNewFolderTip = value;
                    RaisePropertyChanged("NameNewFolderTip");
                }
            }
        }

        public List<FileItem> SelectedItems
        {
            get { return _fileInfoList.Where(t => t.Selected).ToList(); }
        }

        #endregion

        #region 连接与目录树

        public void ConnectionEstablishedCommand()
        {
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            string sdcardPath = null == phoneModel ? null : phoneModel.SdcardMountedPath;
            if (string.IsNullOrEmpty(sdcardPath))
            {
                IStorageLoaderRequestHandle request = StorageDataLoader.Instance.Request();
                request.Wait(3000);
                if (request.IsSdCardSucceed && request.SdCardInfo.Mounted)
                {
                    sdcardPath = request.SdCardInfo.MountedPath;
                }
            }
            if (string.IsNullOrEmpty(sdcardPath))
            {
                _logger.Error("(ConnectionEstablishedCommand)SD card not mounted.");
                return;
            }

            TreeNoteItem root = new TreeNoteItem(new FileItem(null, true, "", "", sdcardPath.TrimEnd('/'), DateTime.Now, 0));
            root.SelectedAction += OnTreeNoteSelected;
            root.LoadContent();
            RunOnUi(() =>
            {
                _treeNoteList.Clear();
                _treeNoteList.Add(root);
                root.IsExpanded = true;
                root.IsSelected = true;
            });

            Action handler = RefreshCompletedAction;
            if (null != handler)
            {
                handler();
            }
        }

        public void ConnectionLosedCommand()
        {
            _clipboardItems = new List<FileItem>();
            _clipboardTreeNote = null;
            CurTreeNote = null;
        }

        public void ClearData()
        {
            RunOnUi(() =>
            {
                _treeNoteList.Clear();
                _fileInfoList.Clear();
            });
        }

        public void ManualDispose()
        {
            foreach (FileSystemWatcher watcher in _dragWatchers)
            {
                watcher.Dispose();
            }
            _dragWatchers.Clear();
            Dispose();
        }

        /// <summary>
        /// 展开/收起目录节点，第一次展开时读取其内容
        /// </summary>
        public void NoteExpandCommannd(TreeNoteItem note)
        {
            if (!note.IsFileContentLoaded)
            {
                note.LoadContent();
            }
            note.IsExpanded = !note.IsExpanded;
        }

        private void OnTreeNoteSelected(TreeNoteItem note)
        {
            CurTreeNote = note;
            Task.Factory.StartNew(() => ShowTreeNoteContent(note, !note.IsFileContentLoaded));
        }

        /// <summary>
        /// 重新读取当前目录并刷新列表
        /// </summary>
        public void ReloadCurTreeNoteContent()
        {
            TreeNoteItem note = CurTreeNote;
            if (null != note)
            {
                ShowTreeNoteContent(note, true);
            }
        }

        private void ShowTreeNoteContent(TreeNoteItem note, bool reload)
        {
            if (reload)
            {
                note.LoadContent();
            }

            RunOnUi(() =>
            {
                if (note != CurTreeNote)
                {
                    return;
                }
                _fileInfoList.Clear();
                foreach (FileItem item in note.SubFileInfoList)
                {
                    _fileInfoList.Add(item);
                }
            });
        }

        public void SetFileInfoListViewSelected(bool selected)
        {
            foreach (FileItem item in _fileInfoList)
            {
                item.Selected = selected;
            }
        }

        /// <summary>
        /// 是否有文件操作正在进行
        /// </summary>
        public bool TakeModelState()
        {
            return _isBusy;
        }

        #endregion

        #region 新建文件夹、重命名

        public void NameNewFolder(string folderName)
        {
            string folderPath = CheckNewName(folderName);
            if (null == folderPath)
            {
                return;
            }

            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            string errorMessage = "手机连接已断开";
            if (null == connection || !connection.FsCreateFile2(folderPath, true, out errorMessage))
            {
                _logger.Error("Create folder failed. " + folderPath + " " + errorMessage);
                NameNewFolderTip = "新建文件夹失败：" + errorMessage;
                return;
            }

            Elvidor.Statis.ModuleInterface.Action(15007, 1, 0, "", null);
            NamedCompleted(folderPath);
        }

        public void ReNameFile(string newName)
        {
            List<FileItem> selected = SelectedItems;
            if (selected.Count != 1)
            {
                return;
            }

            string destPath = CheckNewName(newName);
            if (null == destPath)
            {
                return;
            }

            FileItem item = selected[0];
            IPhoneConnection connection = PhoneModuleInterface.GetOpenedConnection();
            if (null == connection || !connection.FsMoveFile2(item.FullName, destPath, item.IsDirectory))
            {
                _logger.Error("Rename failed. " + item.FullName + " -> " + destPath);
                NameNewFolderTip = "重命名失败";
                return;
            }

            Elvidor.Statis.ModuleInterface.Action(15008, 1, 0, "", null);
            NamedCompleted(destPath);
        }

        /// <summary>
        /// 检查新名称：非空、不含非法字符、当前目录下不存在；返回新路径，不可用时返回null并给出提示
        /// </summary>
        private string CheckNewName(string name)
        {
            TreeNoteItem note = CurTreeNote;
            if (null == note || string.IsNullOrWhiteSpace(name))
            {
                NameNewFolderTip = "名称不能为空";
                return null;
            }

            name = name.Trim();
            if (name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                NameNewFolderTip = "名称不能包含下列字符：\\ / : * ? \" < > |";
                return null;
            }

            if (note.SubFileInfoList.Exists(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                NameNewFolderTip = "该名称已存在，请重新命名";
                return null;
            }

            NameNewFolderTip = "";
            return note.FsObject.FullName + "/" + name;
        }

        private void NamedCompleted(string fullName)
        {
            ReloadCurTreeNoteContent();

            Action handler = NamedNewFolderCompletedAction;
            if (null != handler)
            {
                handler();
            }

            FocusItem(fullName);
        }

        private void FocusItem(string fullName)
        {
            FileItem item = _fileInfoList.FirstOrDefault(t => t.FullName == fullName);
            Action<FileItem> focus = FocusSelectedItem;
            if (null != item && null != focus)
            {
                focus(item);
            }
        }

        private void ShowNameDialog(string title, string submitBtnCommand)
        {
            NameNewFolderTip = "";
            RunOnUi(() =>
            {
                NameNewFolderWindow window = new NameNewFolderWindow(this, title, submitBtnCommand);
                window.Owner = System.Windows.Application.Current.MainWindow;
                window.ShowDialog();
            });
        }

        #endregion

        #region 复制、移动、删除

        /// <summary>
        /// 复制或剪切选中的文件，粘贴时执行
        /// </summary>
        public void Copy(bool isCut)
        {
            _clipboardItems = SelectedItems;
            _clipboardTreeNote = CurTreeNote;
            _isCut = isCut;
        }

        public void Paste()
        {
            FileOperationViewModelBase operation = CreatePasteOperation();
            if (null == operation)
            {
                return;
            }

            ShowProgress(operation);
            if (null != _clipboardTreeNote)
            {
                _clipboardTreeNote.SetReLoadContent();
            }
            if (_isCut)
            {
                _clipboardItems = new List<FileItem>();
            }
            ReloadCurTreeNoteContent();
        }

        /// <summary>
        /// 把复制/剪切的文件粘贴到当前目录：复制由手机完成（FsCopyFile2），剪切为移动（FsMoveFile2）
        /// </summary>
        internal FileOperationViewModelBase CreatePasteOperation()
        {
            TreeNoteItem dest = CurTreeNote;
            if (null == dest || null == _clipboardTreeNote || _clipboardItems.Count == 0)
            {
                return null;
            }

            string destDirectory = dest.FsObject.FullName;
            if (_isCut)
            {
                if (dest == _clipboardTreeNote)
                {
                    return null;
                }
                return new FileMoveViewModel("文件移动", "正在移动文件...", _clipboardItems, _clipboardTreeNote, destDirectory);
            }

            return new FileCopyViewModel("文件复制", "正在复制文件...", _clipboardItems, _clipboardTreeNote, destDirectory,
                dest == _clipboardTreeNote, new List<string>());
        }

        /// <summary>
        /// 在列表中把选中的文件拖到一个文件夹上：移动到该文件夹
        /// </summary>
        public void DragAndDropInListview(string folderFullName)
        {
            List<FileItem> selected = SelectedItems.Where(t => t.FullName != folderFullName).ToList();
            if (selected.Count == 0 || null == CurTreeNote)
            {
                return;
            }

            ShowProgress(new FileMoveViewModel("文件移动", "正在移动文件...", selected, CurTreeNote, folderFullName));
            ReloadCurTreeNoteContent();
        }

        public void DeleteSelectedFile(object sender)
        {
            List<FileItem> selected = SelectedItems;
            if (selected.Count == 0)
            {
                return;
            }

            if (System.Windows.MessageBoxResult.OK != MessageBoxUI.Show("确定删除选中的文件吗？", "删除文件", System.Windows.MessageBoxButton.OKCancel))
            {
                return;
            }

            List<FileItem> deleted;
            ShowProgress(CreateDeleteOperation(selected, out deleted));
            ReloadCurTreeNoteContent();
        }

        internal FileOperationViewModelBase CreateDeleteOperation(List<FileItem> items, out List<FileItem> deleteSucceedFileList)
        {
            return new FileDeleteViewModel("文件删除", "正在删除文件...", items, out deleteSucceedFileList);
        }

        #endregion

        #region 导入、导出

        public void InportFiles()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = "所有文件 (*.*)|*.*";
            if (dialog.ShowDialog() == true)
            {
                Inporting(new List<string>(dialog.FileNames), null);
            }
        }

        public void InportFolders()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                List<string> files = new List<string>(System.IO.Directory.GetFiles(dialog.SelectedPath, "*.*", SearchOption.AllDirectories));
                Inporting(files, new List<string> { dialog.SelectedPath });
            }
        }

        /// <summary>
        /// 导入电脑上的文件（和文件夹）到当前目录
        /// </summary>
        public void Inporting(List<string> files, List<string> dirs)
        {
            if (null != CurTreeNote)
            {
                ImportTo(CurTreeNote.FsObject.FullName, files, dirs);
            }
        }

        /// <summary>
        /// 导入到列表中的一个文件夹（拖放到文件夹上）
        /// </summary>
        public void Inporting2(FileItem folderItem, List<string> files, List<string> dirs)
        {
            ImportTo(folderItem.IsDirectory ? folderItem.FullName : folderItem.Parent.FullName, files, dirs);
        }

        private void ImportTo(string remoteDirectory, List<string> files, List<string> dirs)
        {
            if (files.Count == 0 && (null == dirs || dirs.Count == 0))
            {
                return;
            }

            List<string> imported = new List<string>();
            ShowProgress(CreateImportOperation(remoteDirectory, files, dirs, imported));
            ReloadCurTreeNoteContent();
            if (imported.Count > 0)
            {
                FocusItem(imported[0]);
            }
        }

        internal FileOperationViewModelBase CreateImportOperation(string remoteDirectory, List<string> files, List<string> dirs, List<string> importSucceedList)
        {
            List<BasePhoneFile> phoneFiles = files.Select(f => new BasePhoneFile(f)).ToList();
            return new FileInportViewModel("导入文件", "正在导入文件...", phoneFiles, remoteDirectory.TrimEnd('/') + "/", 15003,
                null, dirs, true, importSucceedList);
        }

        private void ExportSelectedFile()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ExportTo(dialog.SelectedPath);
                }
            }
        }

        private void ExportTo(string localPath)
        {
            List<FileItem> selected = SelectedItems;
            if (selected.Count == 0 || null == CurTreeNote)
            {
                return;
            }
            ShowProgress(CreateExportOperation(selected, localPath, null));
        }

        internal FileOperationViewModelBase CreateExportOperation(List<FileItem> items, string localPath, Action<List<string>> exported)
        {
            return new FileExportViewModel("导出文件", "正在导出文件...", items, CurTreeNote, localPath, exported);
        }

        /// <summary>
        /// 拖出：占位文件被放到电脑的某个文件夹后，把选中的文件导出到那里
        /// </summary>
        private void StartDragWatchers()
        {
            if (_dragWatchers.Count > 0)
            {
                return;
            }

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable))
                    {
                        continue;
                    }

                    FileSystemWatcher watcher = new FileSystemWatcher(drive.RootDirectory.FullName, DragFileName);
                    watcher.IncludeSubdirectories = true;
                    watcher.Created += OnDragFileDropped;
                    watcher.EnableRaisingEvents = true;
                    _dragWatchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    _logger.Info("(StartDragWatchers)skip drive " + drive.Name + ": " + ex.Message);
                }
            }
        }

        private void OnDragFileDropped(object sender, FileSystemEventArgs e)
        {
            string directory = Path.GetDirectoryName(e.FullPath);
            string tempDirectory = System.Environment.GetEnvironmentVariable("TEMP");
            if (!string.IsNullOrEmpty(tempDirectory) && string.Equals(directory.TrimEnd('\\'), tempDirectory.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                _logger.Error("(OnDragFileDropped)delete failed. " + ex.Message);
            }
            RunOnUi(() => ExportTo(directory));
        }

        #endregion

        /// <summary>
        /// 在进度窗口中执行文件操作，窗口关闭后返回
        /// </summary>
        private void ShowProgress(FileOperationViewModelBase operation)
        {
            _isBusy = true;
            try
            {
                RunOnUi(() =>
                {
                    ProgressShowWindow window = new ProgressShowWindow(operation);
                    window.Owner = System.Windows.Application.Current.MainWindow;
                    window.ShowDialog();
                });
            }
            finally
            {
                _isBusy = false;
            }
        }

        private void RunOnUi(Action action)
        {
            if (null == _uiContext)
            {
                action();
            }
            else
            {
                _uiContext.Send(state => action(), null);
            }
        }
    }
}
