/*
 * Abstract base for one module in a data restore, holding its selection, state, error text, counts
 * and a cancel flag as bindable properties. Each setter raises PropertyChanged only when the value
 * actually changes. A change to EntitiesCount or ProceedCount recomputes ProgressPercent, and
 * ErrorMessage keeps HasError in step. Subclasses supply the icon and may override ExecuteLoader
 * and ExecuteRestore, checking IsCancelSetted while they work. Cancel may be called from another
 * thread.
 */
using System;
using System.Windows.Media.Imaging;
using Elvidor.Business;
using System.Threading;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 数据还原模块单项目
    /// </summary>
    abstract class RestoreModuleItem : ModelBase
    {
        private Boolean _selected;
        private Boolean _selectable;
        private RestoreItemState _restoreState;
        private String _errorMessage;
        private Boolean _hasError;
        private Int32 _entitiesCount;
        private String _moduleName;
        private Int32 _procceedCount;
        private Int32 _progressPercent;
        /// <summary>
        /// Held as Int64 so it can be set and read with Interlocked; 0 means not cancelled.
        /// </summary>
        private Int64 _cancelFlag;

        public abstract BitmapImage ItemTypeImage
        {
            get;
        }

        public RestoreModuleItem(String moduleName)
        {
            _moduleName = moduleName;
        }

        public String ModuleName
        { get { return _moduleName; } }

        public Boolean Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (value != _selected)
                {
                    _selected = value;
                    RaisePropertyChanged("Selected");
                    // ItemTypeImage is raised as well, so a bound icon is re-read when the
                    // selection flips.
                    RaisePropertyChanged("ItemTypeImage");
                }
            }
        }

        public Boolean Selectable
        {
            get
            {
                return _selectable;
            }
            set
            {
                if (value != _selectable)
                {
                    _selectable = value;
                    RaisePropertyChanged("Selectable");
                }
            }

        }

        public Boolean HasError
        {
            get
            {
                return _hasError;
            }
            set
            {
                if (value != _hasError)
                {
                    _hasError = value;
                    RaisePropertyChanged("HasError");
                }
            }

        }

        public String ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            set
            {
                if (value != _errorMessage)
                {
                    _errorMessage = value;
                    RaisePropertyChanged("ErrorMessage");
                    // HasError is derived: true for any non-empty message, false for null or an
                    // empty string.
                    if (_errorMessage != null && _errorMessage != "")
                        HasError = true;
                    else
                        HasError = false;
                }
            }
        }

        public RestoreItemState CurrentState
        {
            get
            {
                return _restoreState;
            }
            set
            {
                if (value != _restoreState)
                {
                    _restoreState = value;
                    RaisePropertyChanged("CurrentState");
                }
            }
        }

        public Int32 EntitiesCount
        {
            get
            {
                return _entitiesCount;
            }
            set
            {
                if (value != _entitiesCount)
                {
                    _entitiesCount = value;
                    RaisePropertyChanged("EntitiesCount");

                    //更新进度
                    UpdateProgress();
                }
            }
        }

        public Int32 ProceedCount
        {
            get
            {
                return _procceedCount;
            }
            set
            {
                if (value != _procceedCount)
                {
                    _procceedCount = value;
                    RaisePropertyChanged("ProceedCount");

                    //更新进度
                    UpdateProgress();
                }
            }
        }

        public Int32 ProgressPercent
        {
            get { return _progressPercent; }
            // Setting this calls UpdateProgress again, which computes the same value, so the
            // equality check ends the round trip.
            private set
            {
                if (value != _progressPercent)
                {
                    _progressPercent = value;
                    RaisePropertyChanged("ProgressPercent");

                    //更新进度
                    UpdateProgress();
                }
            }
        }

        private void UpdateProgress()
        {
            // For example, 3 of 8 done gives 37.5, truncated to 37; with no entities the percent
            // is 0 and no division happens.
            if (_entitiesCount > 0)
            {
                Double total = _entitiesCount;
                Double proceed = _procceedCount;
                proceed = (proceed / total) * 100;
                ProgressPercent = (Int32)proceed;
            }
            else
            {
                ProgressPercent = 0;
            }
        }

        /// <summary>
        /// The default implementations do nothing and return false.
        /// </summary>
        public virtual Boolean ExecuteLoader(String directory)
        {
            return false;
        }

        public virtual Boolean ExecuteRestore() { return false; }

        public void Cancel()
        {
            // Sets the flag only from 0 to 1, and nothing here clears it, so a cancelled item
            // stays cancelled.
            Interlocked.CompareExchange(ref _cancelFlag, 1, 0);
        }

        public Boolean IsCancelSetted
        {
            get
            {
                // Interlocked.Read gives an atomic 64-bit read, so a worker thread sees the flag
                // set by Cancel.
                return Interlocked.Read(ref _cancelFlag) == 0 ? false : true;

            }
        }
    }
}
