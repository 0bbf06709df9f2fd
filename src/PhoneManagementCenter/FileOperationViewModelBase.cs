/*
 * Base for phone file-operation dialogs. Subclasses implement Execute and CancelExecute and report
 * through ExecuteCompleted. Title, content text and byte counts are exposed with change
 * notification for binding.
 */
using System;
using Elvidor.Business;

namespace Elvidor.PhoneManagementCenter
{
    public abstract class FileOperationViewModelBase : ModelBase
    {
        public FileOperationViewModelBase(string windowTitleText, string windowContentText)
        {
            this.WindowTitleText = windowTitleText;
            this.WindowContentText = windowContentText;
        }

        /// <summary>
        /// A public delegate field that stays null until a caller assigns it; subclasses supply its
        /// arguments.
        /// </summary>
        public Action<bool, string> ExecuteCompleted;

        public abstract void Execute();

        public abstract void CancelExecute();

        public string WindowTitleText
        {
            get;
            private set;
        }

        private string _windowContentText = string.Empty;
        public string WindowContentText
        {
            get { return _windowContentText; }
            set
            {
                if (value != _windowContentText)
                {
                    _windowContentText = value;
                    this.RaisePropertyChanged("WindowContentText");
                }
            }
        }

        protected bool _isExecuteComplated = true;

        /// <summary>
        /// Computed from ProceedSize and TotalSize; a zero total gives 0, e.g. 512 of 2048 gives
        /// 25.
        /// </summary>
        public long ProgressPercent
        {
            get
            {
                if (this.TotalSize == 0)
                    return 0;
                else
                    return this.ProceedSize * 100 / this.TotalSize;
            }
        }

        private long _totalSize = 0;
        public long TotalSize
        {
            get { return _totalSize; }
            set
            {
                if (value != _totalSize)
                {
                    _totalSize = value;
                    this.RaisePropertyChanged("TotalSize");
                }
            }
        }

        private long _proceedSize = 0;
        public long ProceedSize
        {
            get { return _proceedSize; }
            set
            {
                if (value != _proceedSize)
                {
                    _proceedSize = value;
                    this.RaisePropertyChanged("ProceedSize");
                    // Raised here because ProgressPercent has no setter; a change to TotalSize
                    // alone does not notify it.
                    this.RaisePropertyChanged("ProgressPercent");
                }
            }
        }

    }
}
