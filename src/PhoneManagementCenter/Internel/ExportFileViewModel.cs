/*
 * Runs a batch pull of phone files into a local folder and exposes its progress as bindable
 * properties. ExportFileBusiness walks the files in order, resolves name conflicts by asking the
 * user on the UI thread, pulls each file through the opened connection and logs each result under
 * EventId. GetFileCallback combines finished files' bytes with the current file's bytes and
 * returns false once IsCancelClk is set or Conneted is cleared. A failed pull or a missing
 * connection ends the whole batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Elvidor.Business;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.View;


namespace Elvidor.PhoneManagementCenter.Internel
{
    public class ExportFileViewModel : ModelBase
    {
        private long _totalFinishSize;//当前已下载完成的大小
        private long _totalSize;//批量下载总的大小
        private long _doneSize;//单个文件下载的大小
        private long _percent;//百分比
        /// <summary>
        /// Set by the dialog on the UI thread and read in GetFileCallback on the export thread.
        /// </summary>
        private bool _canceled;
        private bool _connected = true;

        public ExportFileViewModel()
        {
        }

        public int EventId { get; set; }

        public long TotalSize
        {
            get
            {
                return _totalSize;

            }
            set
            {
                if (value != _totalSize)
                {
                    _totalSize = value;
                }

                // Raised even when the value did not change.
                RaisePropertyChanged("TotalSize");
            }
        }
        public long DoneSize
        {
            get
            {
                return _doneSize;

            }
            set
            {
                if (value != _doneSize)
                {
                    _doneSize = value;
                }

                RaisePropertyChanged("DoneSize");
            }
        }

        public long ProgressPercent
        {
            get
            {
                return _percent;
            }
            set
            {
                if (value != _percent)
                {
                    _percent = value;
                }
                RaisePropertyChanged("ProgressPercent");
            }
        }

        /// <summary>
        /// Raises no change notification; only GetFileCallback reads it.
        /// </summary>
        public bool IsCancelClk
        {
            get
            {
                return _canceled;
            }
            set
            {
                if (_canceled != value)
                {
                    _canceled = value;
                }
            }
        }
        public bool Conneted
        {
            get { return _connected; }
            set
            {
                if (_connected != value)
                {
                    _connected = value;
                }
                RaisePropertyChanged("Conneted");
            }
        }
        
        /// <summary>
        /// 导出文件业务
        /// </summary>
        public void ExportFileBusiness(IEnumerable<BasePhoneFile> filelistExp, string localpath, long totalSize)
        {
            try
            {
                var isExecutSameOperation = false;
                // Replaced by the prompt's answer and reused for later conflicts while
                // isExecutSameOperation is true.
                var existFileOperation = CopyOperation.CopyAndReplace;
                // Set on the field, so no TotalSize notification is raised; it is
                // GetFileCallback's denominator.
                _totalSize = totalSize;
                foreach (var file in filelistExp)
                {
                    // Takes the text after the last '/' or '\', e.g. "/sdcard/DCIM/a.jpg" gives
                    // "a.jpg".
                    var filename = file.FilePath.Substring(file.FilePath.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                    if (!localpath.EndsWith("\\"))
                    {
                        localpath += "\\";
                    }
                    var to = localpath + filename;
                    // Looked up per file, so a connection lost mid-batch ends the loop quietly at
                    // the next file.
                    var objDevice = PhoneModuleInterface.GetOpenedConnection();
                    var connMgr = PhoneModuleInterface.ConnectionManager;

                    if (null == objDevice || null == connMgr)
                    {
                        return;
                    }

                    //目标文件已存在
                    if (File.Exists(to))
                    {
                        if (!isExecutSameOperation)
                        {
                            if (Application.Current != null && Application.Current.Dispatcher != null)
                            {
                                Dispatcher dispatcher = Application.Current.Dispatcher;
                                // Invoke blocks the export thread until the user answers the modal
                                // prompt.
                                dispatcher.Invoke(new Action(() =>
                                {
                                    var result = new FileExistedPromptWindow(false, WindowType.CopyWindow)
                                    {
                                        Owner = Application.Current.MainWindow
                                    };

                                    result.ShowDialog();
                                    existFileOperation = result.OperationIndex;
                                    isExecutSameOperation = result.IsExecuteSameOperation;
                                }), null);
                            }
                        }

                        // CopyAndReplace and any other value pull onto the existing path,
                        // overwriting it.
                        switch (existFileOperation)
                        {
                            case CopyOperation.CancelCopy:
                                // Skipped files add nothing to _totalFinishSize, so the percentage
                                // can end below 100.
                                continue;
                            case CopyOperation.CopyAndRemainBoth:
                                int i = 1;
                                // Tries numbered names until one is free, e.g. "a.jpg" becomes
                                // "a(1).jpg", then "a(2).jpg".
                                while (File.Exists(to))
                                {
                                    var no = "(" + i + ")";
                                    to = localpath + Path.GetFileNameWithoutExtension(PathHelper.RemoveInvalidPathChars(filename)) + no + Path.GetExtension(PathHelper.RemoveInvalidPathChars(filename));
                                    i++;
                                }
                                break;
                        }
                    }

                    //下载文件
                    var strres = "";
                    // GetFileCallback receives progress during the pull; strres carries the
                    // failure text.
                    var ret = objDevice.FsPullFile(to, file.FilePath, GetFileCallback, out strres);
                    Elvidor.Statis.ModuleInterface.Action(EventId, 0, 0, ret ? "OK" : strres);
                    if (!ret)
                    {
                        // A failed file stops the batch; remaining files are not attempted.
                        return;
                    }
                    // Added only after a successful pull, so it is the callback's base for later
                    // files.
                    _totalFinishSize += file.FileSize;
                }
            }
            catch (Exception ex)
            {
                // If RethrowInGui returns false the exception reaches the dialog's EndInvoke.
                if (!DispatchedException.RethrowInGui(ex))
                {
                    throw;
                }
            }
        }

        private bool GetFileCallback(long totoal, long current, bool bConnectionOpened)
        {
            // E.g. 300 bytes finished plus 50 of the current file, with a total of 1000, gives
            // DoneSize 350 and ProgressPercent 35; integer division truncates.
            long tempSize = _totalFinishSize;
            //当前总的已完成下载作业文件+当前下载作业文件作业完成的大小
            tempSize += current;
            //作业文件下载当前的大小
            DoneSize = tempSize;
            //进度条：当前总的已完成下载作业文件+当前下载作业文件作业完成的大小/批量下载作业文件的总的大小
            if (_totalSize > 0)
            {
                ProgressPercent = tempSize * 100 / _totalSize;
            }
            // Progress is published first; false asks the pull to stop on cancel or disconnection.
            if (IsCancelClk)
            {
                return false;
            }

            if (!Conneted)
            {
                return false;
            }

            return true;
        }

    }
}
