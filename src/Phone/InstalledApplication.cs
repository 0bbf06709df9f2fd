/*
 * Models one application installed on a phone as a bindable object. It holds the app's identity,
 * version, size, storage location, icon bytes, and the details of any update offered for it.
 * SetUpdateInfo stores the update details and moves OperationState to UJ_Ready. AttachMobileJob
 * then links an AppJob, maps the job's current RunningState and LastError onto OperationState, and
 * subscribes to the job's PropertyChanged. From then on OnJobPropertyChanged keeps OperationState
 * and UpdateProgressPercent in step with the job, until DetachMobileJob unsubscribes and drops it.
 * The file also declares a set of install failure reason keys and a plain record of push data.
 */
using System;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using Elvidor.JobCenter.Internal;
using Elvidor.JobCenter;

namespace Elvidor.Phone
{
    /// <summary>
    /// Most setters store the value and call RaisePropertyChanged only when it differs from the
    /// current one, so assigning the same value again sends no notification.
    /// </summary>
    public class InstalledApplication : Elvidor.Business.ModelBase
    {
        private bool _isChecked = false;
        private string _displayName = null;
        private string _packageName = null;
        private byte[] _iconData = null;
        private string _versionName = null;
        private int _versionCode = 0;
        private bool _isBuildIn = false;
        private int _fileSize = 0;
        private DateTime _installedTime = DateTime.MinValue;
        private string _pathOnMobile = "";

        /// <summary>
        /// Until it is assigned, an instance reports SdCard as its storage.
        /// </summary>
        private PackageStorage _installedStorage = PackageStorage.SdCard;

        /// <summary>
        /// Read and written only inside lock(this) through OperationState. Both AttachMobileJob and
        /// the job's change handler write it.
        /// </summary>
        private InstalledPackageState _myState = InstalledPackageState.None;

        // Application removal status
        private bool _isCanRemove = false;
        private bool _isUpdateChecked = false;
        /// <summary>
        /// Stored as a raw long. Its setter raises no property change.
        /// </summary>
        private long _lastUsedTime = 0;

        //APP update status
        private string _updateAppVersion = null;
        private int _updateAppVersionCode = 0;
        private string _updateAppUrl = null;
        /// <summary>
        /// Holds the update size after SetUpdateInfo multiplies the incoming FileSize by 1024.
        /// </summary>
        private int _updataAppFileSize = 0;
        /// <summary>
        /// Set by AttachMobileJob and cleared by DetachMobileJob. While it is non-null,
        /// OnJobPropertyChanged is subscribed to its PropertyChanged.
        /// </summary>
        private AppJob _theJob = null;
        /// <summary>
        /// Copied from the attached job's ProgressPercent each time that property changes.
        /// </summary>
        private int _updateProgress = 0;
        private string _updateAppWebId = null;

        private bool _bUpdating = false;

        /// <summary>
        /// Makes Dispose do its work once; later calls return immediately.
        /// </summary>
        private bool _disposed = false;

        public bool Checked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (value != _isChecked)
                {
                    _isChecked = value;
                    RaisePropertyChanged("Checked");
                }
            }
        }

        public bool UpdateChecked
        {
            get
            {
                return _isUpdateChecked;
            }
            set
            {
                if (value != _isUpdateChecked) 
                {
                    _isUpdateChecked = value;
                    RaisePropertyChanged("UpdateChecked");
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                // string.Compare accepts null on either side, so a change from null to "" counts
                // as a change and raises DisplayName. PackageName, VersionName and
                // FilePathOnMobile use the same test.
                if (string.Compare(_displayName, value) != 0)
                {
                    _displayName = value;
                    RaisePropertyChanged("DisplayName");
                }
            }
        }

        public string PackageName
        {
            get
            {
                return _packageName;
            }
            set
            {
                if (string.Compare(_packageName, value) != 0)
                {
                    _packageName = value;
                    RaisePropertyChanged("PackageName");
                }
            }
        }

        /// <summary>
        /// The setter raises "IconSource" rather than "Icon" because IconSource is computed from
        /// these bytes. The comparison is by reference, so assigning a new array with identical
        /// contents still raises.
        /// </summary>
        public byte[] Icon
        {
            get
            {
                return _iconData;
            }
            set
            {
                if (_iconData != value)
                {
                    _iconData = value;
                    RaisePropertyChanged("IconSource");
                }
            }
        }

        /// <summary>
        /// Builds a new BitmapImage on every read instead of caching one. When there are no icon
        /// bytes, or decoding them throws, it returns the default icon from the application's pack
        /// resources.
        /// </summary>
        public BitmapImage IconSource
        {
            get
            {
                if (this.Icon == null)
                {
                    return new BitmapImage(new Uri("pack://application:,,,/images/app_default_icon.png",
                        UriKind.Absolute));
                }
                try
                {
                    BitmapImage bmpImg = new BitmapImage();
                    bmpImg.BeginInit();
                    bmpImg.CacheOption = BitmapCacheOption.Default;
                    bmpImg.CreateOptions = BitmapCreateOptions.None;
                    // A MemoryStream built over an existing array reads that array directly.
                    // Malformed image bytes surface as an exception at EndInit and fall through to
                    // the catch.
                    bmpImg.StreamSource = new MemoryStream(this.Icon);
                    bmpImg.EndInit();

                    return bmpImg;
                }
                catch (Exception)
                {
                    BitmapImage defaultIcon = new BitmapImage(new Uri("pack://application:,,,/images/app_default_icon.png",
                        UriKind.Absolute));

                    return defaultIcon;
                }
            }
        }

        public string VersionName
        {
            get
            {
                return _versionName;
            }
            set
            {
                if (string.Compare(_versionName, value) != 0)
                {
                    _versionName = value;
                    RaisePropertyChanged("VersionName");
                }
            }
        }

        public int VersionCode
        {
            get
            {
                return _versionCode;
            }
            set
            {
                if (_versionCode != value)
                {
                    _versionCode = value;
                    RaisePropertyChanged("VersionCode");
                }
            }
        }

        public bool IsBuildIn
        {
            get
            {
                return _isBuildIn;
            }
            set
            {
                if (_isBuildIn != value)
                {
                    _isBuildIn = value;
                    RaisePropertyChanged("IsBuildIn");
                }
            }
        }

        public int FileSize
        {
            get
            {
                return _fileSize;
            }
            set
            {
                if (_fileSize != value)
                {
                    _fileSize = value;
                    RaisePropertyChanged("FileSize");
                }
            }
        }

        public string FilePathOnMobile
        {
            get
            {
                return _pathOnMobile;
            }
            set
            {
                if (string.Compare(_pathOnMobile, value) != 0)
                {
                    _pathOnMobile = value;
                    RaisePropertyChanged("FilePathOnMobile");
                }
            }
        }

        public PackageStorage InstalledStorage
        {
            get
            {
                return _installedStorage;
            }
            set
            {
                if (_installedStorage != value)
                {
                    _installedStorage = value;
                    RaisePropertyChanged("InstalledStorage");
                }
            }
        }

        public long LastUsedTime
        {
            get
            {
                return _lastUsedTime;
            }
            set
            {
                if (_lastUsedTime != value)
                {
                    _lastUsedTime = value;
                }
            }
        }

        public InstalledPackageState OperationState
        {
            get
            {
                // The lock covers only the read here. In the setter it covers only the
                // compare-and-assign.
                lock (this)
                {
                    return _myState;
                }
            }

            set
            {
                bool raiseState = false;
                lock (this)
                {
                    if (_myState != value)
                    {
                        _myState = value;
                        raiseState = true;
                    }
                }

                // The notification is raised after the lock is released, so handlers run without
                // this object locked.
                if (raiseState)
                {
                    RaisePropertyChanged("OperationState");
                }
            }
        }

        public bool IsCanRemove
        {
            get
            {
                // Same pattern as OperationState: the lock guards only the field, and IsCanRemove
                // is raised outside the lock.
                lock (this)
                {
                    return _isCanRemove;
                }
            }

            set
            {
                bool raiseState = false;
                lock (this)
                {
                    if (_isCanRemove != value)
                    {
                        _isCanRemove = value;
                        raiseState = true;
                    }
                }

                if (raiseState)
                {
                    RaisePropertyChanged("IsCanRemove");
                }
            }
        }

        // App update information
        public string UpdateAppWebId
        {
            get
            {
                return _updateAppWebId;
            }
        }

        public int UpdateAppFileSize
        {
            get
            {
                return _updataAppFileSize;
            }
        }

        public string UpdateAppVersionName
        {
            get
            {
                return _updateAppVersion;
            }
        }

        public int UpdateAppVersionCode
        {
            get
            {
                return _updateAppVersionCode;
            }
        }

        public string UpdateAppUrl
        {
            get
            {
                return _updateAppUrl;
            }
        }

        /// <summary>
        /// Fed by OnJobPropertyChanged from the attached job's ProgressPercent.
        /// </summary>
        public int UpdateProgressPercent
        {
            get
            {
                return _updateProgress;
            }
            set
            {
                if (value != _updateProgress)
                {
                    _updateProgress = value;
                    RaisePropertyChanged("UpdateProgressPercent");
                }
            }
        }

        public bool IsUpdating
        {
            get
            {
                return _bUpdating;
            }
            set
            {
                if (value != _bUpdating)
                {
                    _bUpdating = value;
                }
                // Unlike the other setters, this raises IsUpdating on every assignment, even when
                // the value is unchanged.
                RaisePropertyChanged("IsUpdating");
            }
        }

        /// <summary>
        /// Becomes true once SetUpdateInfo has stored a version code above zero. It can be true
        /// even when SetUpdateInfo stopped before reaching UJ_Ready.
        /// </summary>
        public bool HasVaildUpdateVersion
        {
            get
            {
                return UpdateAppVersionCode > 0;
            }
        }

        /// <summary>
        /// Reads the fields in a fixed order: version code, file URL, version name, file size. It
        /// returns at the first one that is missing, keeping the values already stored and leaving
        /// OperationState unchanged. For example, info with a version code and URL but no version
        /// name stores the code and URL and then returns. The web id is optional and does not stop
        /// the method.
        /// </summary>
        public void SetUpdateInfo(ws.AppReturn info)
        {
            if (info.HasVersionCode == true)
            {
                this._updateAppVersionCode = info.VersionCode;
            }
            else
            {
                return;
            }

            if (info.HasFileUrl == true)
            {
                this._updateAppUrl = info.FileUrl;
            }
            else
            {
                return;
            }

            if (info.HasVersionName == true)
            {
                this._updateAppVersion = info.VersionName;
            }
            else
            {
                return;
            }

            if (info.HasFileSize == true)
            {
                // Scales the incoming size by 1024. For example, 300 becomes 307200.
                this._updataAppFileSize = info.FileSize * 1024;
            }
            else
            {
                return;
            }

            if (info.HasAppWebid == true)
            {
                this._updateAppWebId = info.AppWebid;
            }

            // Reached only when all four required fields were present. The state changes, and a
            // notification is raised, only if the state differs from UJ_Ready.
            OperationState = InstalledPackageState.UJ_Ready;
        }

        public InstalledApplication()
            : base()
        {
        }

        protected override void Dispose(bool disposing)
        {
            // A repeated Dispose call returns here without calling CancelSubscribes again.
            if (_disposed) return;

            CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {
        }

        public void CheckJobEquals(IAppJob job)
        {
        }

        /// <summary>
        /// Maps the job's state immediately, so a job that is already downloading or installing
        /// shows the right state before any change event arrives. A RunningState not handled below
        /// leaves OperationState as it was. Both paused states map to the single UJ_Paused.
        /// </summary>
        public void AttachMobileJob(IAppJob job)
        {
			if (job == null)
			{
				throw new ArgumentNullException("Attached job is null!");
			}

            if (job.RunningState == AppJobRunningState.DownloadPending)
            {
                this.OperationState = InstalledPackageState.UJ_Pending;
            }
            else if (job.RunningState == AppJobRunningState.DownloadPaused)
            {
                this.OperationState = InstalledPackageState.UJ_Paused;
            }
            else if (job.RunningState == AppJobRunningState.DownloadRunning)
            {
                this.OperationState = InstalledPackageState.UJ_Downloading;
            }
            else if (job.RunningState == AppJobRunningState.InstallPending)
            {
                this.OperationState = InstalledPackageState.UJ_ExecutePending;
            }
            else if (job.RunningState == AppJobRunningState.InstallPaused)
            {
                this.OperationState = InstalledPackageState.UJ_Paused;
            }
            else if (job.RunningState == AppJobRunningState.InstallRunning)
            {
                this.OperationState = InstalledPackageState.UJ_Installing;
            }
            else if (job.RunningState == AppJobRunningState.InstallCompleted)
            {
                // A completed job is split by LastError. Success means installed, a user abort
                // returns the app to UJ_Ready so the update can be offered again, and any other
                // error means the install failed.
                if (job.LastError == AppJobError.Success)
                {
                    this.OperationState = InstalledPackageState.UJ_Installed;
                }
                else if (job.LastError == AppJobError.UserAborted)
                {
                    this.OperationState = InstalledPackageState.UJ_Ready;
                }
                else
                {
                    this.OperationState = InstalledPackageState.UJ_InstallFailed;
                }
            }

            // The job must be an AppJob for this cast. By this point OperationState has already
            // been set from it.
            this._theJob = (AppJob)job;
			this._theJob.PropertyChanged += new PropertyChangedEventHandler(OnJobPropertyChanged);
        }

        public void DetachMobileJob()
        {
            if (_theJob != null)
            {
				// Removing works with a newly created delegate because delegates compare equal
				// when their target and method match. The handler added in AttachMobileJob is
				// therefore the one removed.
				_theJob.PropertyChanged -= new PropertyChangedEventHandler(OnJobPropertyChanged);
                _theJob = null;

                // Change the state to Ready unless already installed
                if (OperationState != InstalledPackageState.UJ_Installed)
                {
                    // Reached only when a job was attached. Calling DetachMobileJob with no job
                    // changes nothing.
                    OperationState = InstalledPackageState.UJ_Ready;
                }
            }
        }

		/// <summary>
		/// Handles only the ProgressPercent and RunningState property names and ignores any other.
		/// It reads the job from _theJob rather than from sender. The state mapping repeats
		/// AttachMobileJob's, so the two must be changed together.
		/// </summary>
		private void OnJobPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ProgressPercent")
			{
				this.UpdateProgressPercent = _theJob.ProgressPercent;
			}
			else if (e.PropertyName == "RunningState")
			{
				// Reads _theJob once into a local, and the checks below all test that same
				// reference.
				AppJob aJob = _theJob;
                if (aJob.RunningState == AppJobRunningState.DownloadPending)
                {
                    this.OperationState = InstalledPackageState.UJ_Pending;
                }
                else if (aJob.RunningState == AppJobRunningState.DownloadPaused)
                {
                    this.OperationState = InstalledPackageState.UJ_Paused;
                }
                else if (aJob.RunningState == AppJobRunningState.DownloadRunning)
                {
                    this.OperationState = InstalledPackageState.UJ_Downloading;
                }
				else if (aJob.RunningState == AppJobRunningState.InstallPending)
				{
					this.OperationState = InstalledPackageState.UJ_ExecutePending;
				}
				else if (aJob.RunningState == AppJobRunningState.InstallPaused)
				{
					this.OperationState = InstalledPackageState.UJ_Paused;
				}
                else if (aJob.RunningState == AppJobRunningState.InstallRunning)
                {
                    this.OperationState = InstalledPackageState.UJ_Installing;
                }
                else if (aJob.RunningState == AppJobRunningState.InstallCompleted)
                {
                    if (aJob.LastError == AppJobError.Success)
                    {
                        this.OperationState = InstalledPackageState.UJ_Installed;
                    }
                    else if (aJob.LastError == AppJobError.UserAborted)
                    {
                        this.OperationState = InstalledPackageState.UJ_Ready;
                    }
                    else
                    {
                        this.OperationState = InstalledPackageState.UJ_InstallFailed;
                    }
                }
			}
		}
    }

	/// <summary>
	/// Each key's string value is identical to its field name, so a key compares by value to the
	/// name it is declared under.
	/// </summary>
	internal static class InstallFailReason
	{
		public static readonly String ConnectionLosed = "ConnectionLosed";
		public static readonly String SystemHalting = "SystemHalting"; 
		public static readonly String InvaildApkFilePath = "InvaildApkFilePath";

		public static readonly String PreUploadCheckInsuffcientStorage = "PreUploadCheckInsuffcientStorage";
		public static readonly String PreUploadCheckStorageFailed = "PreUploadCheckStorageFailed";
		public static readonly String PreUploadGetFileStateFailed = "PreUploadGetFileStateFailed";
		public static readonly String PreUploadRemoveFileFailed = "PreUploadRemoveFileFailed";
		public static readonly String UploadFailed = "UploadFailed";

		public static readonly String TaskCanceledManual = "TaskCanceledManual";
		
		public static readonly String SlientInstallExternalFailed = "SlientInstallExternalFailed";
		public static readonly String SlientInstallInternalFailed = "SlientInstallInternalFailed";

		public static readonly String AdbUninstallFailed = "AdbUninstallFailed";

		public static readonly String PelreriaAppSkippedForLANBETEC = "PelreriaAppSkippedForLANBETEC";

		public static readonly String SkippedForInstalled = "SkippedForInstalled";
	}

	/// <summary>
	/// A plain holder with settable properties and no behaviour. Succeed is held as an int rather
	/// than a bool.
	/// </summary>
	internal class PushDataItem
	{
		public string PackageName { get; set; }
		public string AppWebId { get; set; }
		public string AppSource { get; set; }
		public string UserId { get; set; }
		public int Succeed { get; set; }
		public string FailMessage { get; set; }
	}
}
