/*
 * Drives the restore screen: choosing a backup file tears down the previous items and parses the
 * new file on a background task. Parsing reads the file's four-byte trailer to choose between
 * extracting an archive into a temp folder and reading a folder layout beside the file. It then
 * creates one RestoreModuleItem per kind of data found and runs each item's loader. Item
 * PropertyChanged events are rolled up into CurrentState and IsAnyItemSelected. CommandRestore
 * runs ExecuteRestore for the selected items on another task. Connection events force
 * lost-connection states that stay in place until the phone reconnects. The temp folder path is
 * shared between threads under _deleteLock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.ComponentModel;

using log4net;

using Elvidor.Business;

namespace Elvidor.Backup.Internal
{
    using Directory = System.IO.Directory;
	class RestoreViewModel : ModelBase
	{
		/// <summary>
		/// Each of these five module fields is null unless the current backup contains that kind of
		/// data; every method that touches them checks for null first.
		/// </summary>
		RestoreContact _contactModule;
		RestoreSMS _smsModule;
		RestoreCallRecord _callRecModule;
		RestoreApp _appModule;
		RestorePhoto _photoModule;

		string _backupFileName;
		RestoreState _currentState;
		bool _isAnySelected;
		/// <summary>
		/// Bound list shown to the user; the parse paths add to it on the dispatcher thread.
		/// </summary>
		ObservableCollection<RestoreModuleItem> _restoreSelectionOC;
		/// <summary>
		/// Set only by the archive path (even when extraction fails) and cleared by the folder
		/// path; written under _deleteLock because deletion runs on a pool thread.
		/// </summary>
		string _tempRestoreDir;
		bool _disposed;
		/// <summary>
		/// Starts true; only the connection events change it.
		/// </summary>
		bool _isMobileConnected = true;
		ILog _logger = LogManager.GetLogger("DataRestore");
		/// <summary>
		/// Guards every write to _tempRestoreDir.
		/// </summary>
		private object _deleteLock = new object();
		/// <summary>
		/// Subscribes to connection events only if a manager exists. If the last backup path from
		/// the profile still exists, parsing of it starts at once in the background.
		/// </summary>
		public RestoreViewModel()
			: base()
		{
			_restoreSelectionOC = new ObservableCollection<RestoreModuleItem>();
			_backupFileName = "";
			Phone.IConnectionManager connManager = Phone.PhoneModuleInterface.ConnectionManager;
			if (connManager != null)
			{
				connManager.ConnectionEstablished += OnConnectionEstablished;
				connManager.ConnectionLosed += OnConnectionLosed;
			}
			Config.UserProfile profile = Config.ConfigService.UserProfile;
			string lastBackFile = profile.GetLastBackupFilePathFromIni();
			if (!string.IsNullOrWhiteSpace(lastBackFile) && File.Exists(lastBackFile))
			{
				CommandChangeFile(lastBackFile);
			}
		}

		/// <summary>
		/// Any item's state change re-derives the overall state; a selection change re-derives
		/// whether the restore command has anything to act on.
		/// </summary>
		private void OnItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			RestoreModuleItem temp = sender as RestoreModuleItem;
			if (e.PropertyName == "CurrentState" )
			{
				UpdateCurrentStateByItems();
			}
			else if (e.PropertyName == "Selected" )
			{
				UpdateSelectedItems();
			}
		}
		/// <summary>
		/// Guarded by _disposed so a second call does nothing. Handlers are detached even when
		/// disposing is false; the modules and the connection-manager subscriptions are released
		/// only when disposing is true.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(_disposed)
				return;
			CancelSubscribes();
			if( disposing )
			{
				if (_contactModule != null)
				{
					_contactModule.Dispose();
					_contactModule = null;

				}
				if(_smsModule != null)
				{
					_smsModule.Dispose();
					_smsModule = null;
				}
				if(_callRecModule != null)
				{
					_callRecModule.Dispose();
					_callRecModule = null;
				}
				if( _appModule != null)
				{
					_appModule.Dispose();
					_appModule = null;
				}
				if (_photoModule != null)
				{
					_photoModule.Dispose();
					_photoModule = null;
				}
				Phone.IConnectionManager connManager = Phone.PhoneModuleInterface.ConnectionManager;
				if (connManager != null)
				{
					connManager.ConnectionEstablished -= OnConnectionEstablished;
					connManager.ConnectionLosed -= OnConnectionLosed;
				}
			}
			_disposed = true;
		}

		/// <summary>
		/// Detaches the roll-up handler from each existing module so they can no longer change this
		/// model's state.
		/// </summary>
		public override void CancelSubscribes()
		{
			if (_contactModule != null)
			{
				_contactModule.PropertyChanged -= OnItem_PropertyChanged;
			}
			if (_smsModule != null)
			{
				_smsModule.PropertyChanged -= OnItem_PropertyChanged;
			}
			if (_callRecModule != null)
			{
				_callRecModule.PropertyChanged -= OnItem_PropertyChanged;
			}
			if (_appModule != null)
			{
				_appModule.PropertyChanged -= OnItem_PropertyChanged;
			}
			if (_photoModule != null)
			{
				_photoModule.PropertyChanged -= OnItem_PropertyChanged;
			}
		}
		public bool IsMobileConnected
		{
			get { return _isMobileConnected; }
			private set
			{
				if (_isMobileConnected != value)
				{
					_isMobileConnected = value;
					RaisePropertyChanged("IsMobileConnected");
				}
			}
		}
		/// <summary>
		/// Once the state is either lost-connection value, every assignment through this setter is
		/// silently ignored. For example, a background parse that finishes after a disconnect
		/// cannot overwrite RS_ConnectionLosedIn1stView; only OnConnectionEstablished leaves those
		/// states, by writing the field directly.
		/// </summary>
		public RestoreState CurrentState
		{
			get { return _currentState; }
			private set
			{
				if (_currentState != value &&
					_currentState != RestoreState.RS_ConnectionLosedIn1stView &&
					_currentState != RestoreState.RS_ConnectionLosedIn2ndView)
				{
					_currentState = value;
					RaisePropertyChanged("CurrentState");
				}
			}
		}


		public string BackupFile
		{
			get { return _backupFileName; }
			private set
			{
				if (_backupFileName != value)
				{
					_backupFileName = value;
					RaisePropertyChanged("BackupFile");
				}
			}
		}


		public bool IsAnyItemSelected
		{
			get { return _isAnySelected; }
			private set
			{
				if (_isAnySelected != value)
				{
					_isAnySelected = value;
					RaisePropertyChanged("IsAnyItemSelected");
				}
			}
		}

		public ObservableCollection<RestoreModuleItem> RestoreSelectionList
		{
			get { return _restoreSelectionOC; }
		}


		/// <summary>
		/// Builds a fresh list in a fixed order (contact, SMS, call record, app, photo), skipping
		/// nulls. Callers can therefore iterate it while removing items from _restoreSelectionOC.
		/// </summary>
		private List<RestoreModuleItem> MakeTempList()
		{
			List<RestoreModuleItem> returnList = new List<RestoreModuleItem>();
			if (_contactModule != null)
			{
				returnList.Add(_contactModule);
			}
			if (_smsModule != null)
			{
				returnList.Add(_smsModule);
			}
			if (_callRecModule != null)
			{
				returnList.Add(_callRecModule);
			}
			if (_appModule != null)
			{
				returnList.Add(_appModule);
			}
			if (_photoModule != null)
			{
				returnList.Add(_photoModule);
			}
			return returnList;
		}

		/// <summary>
		/// An item counts as parse-finished when it is either LoadSucceed or LoadFailed. A
		/// RestoreFailed item found while no phone connection is open stops the tally early, so the
		/// items after it are not counted.
		/// </summary>
		private void UpdateCurrentStateByItems()
		{
			int parseSucceedCount = 0;
			int doingRestoreCount = 0;
			int restoreCompletedCount = 0;
			List<RestoreModuleItem> itemList = MakeTempList();
			foreach (RestoreModuleItem item in itemList)
			{
				if (item.CurrentState == RestoreItemState.RIS_LoadSucceed ||
					item.CurrentState == RestoreItemState.RIS_LoadFailed)
				{
					parseSucceedCount++;
				}
				else if (item.CurrentState == RestoreItemState.RIS_DoingRestore ||
					item.CurrentState == RestoreItemState.RIS_WaitRestore)
				{
					doingRestoreCount++;
				}
				else if (item.CurrentState == RestoreItemState.RIS_RestoreFailed)
				{
					Phone.IConnectionManager mgr = Phone.PhoneModuleInterface.ConnectionManager;
					Phone.IPhoneConnection conn = Phone.PhoneModuleInterface.GetOpenedConnection();
					if (conn == null || mgr == null)
					{
						break;
					}
					else
					{
						restoreCompletedCount++;
					}
				}
				else if (item.CurrentState == RestoreItemState.RIS_RestoreComplete)
				{
					restoreCompletedCount++;
				}

			}
			// Example: with items LoadSucceed, LoadSucceed and LoadFailed, 3 == 3 gives
			// RS_ParseSucceed. An empty list also gives it, since 0 == 0. When neither branch
			// matches, for instance when every item is complete, the state is left unchanged;
			// RestoreItemsData sets the final state instead.
			if (parseSucceedCount == itemList.Count)
			{
				CurrentState = RestoreState.RS_ParseSucceed;
			}
			else if (doingRestoreCount > 0)
			{
				CurrentState = RestoreState.RS_DoingRestore;
			}
		}

		/// <summary>
		/// Only items that loaded successfully and are ticked count, so a ticked item that failed
		/// to load does not enable restoring.
		/// </summary>
		private void UpdateSelectedItems()
		{
			List<RestoreModuleItem> itemList = MakeTempList();
			int count = 0;
			foreach (RestoreModuleItem item in itemList)
			{
				if( item.CurrentState == RestoreItemState.RIS_LoadSucceed && item.Selected )
				{
					count++;
				}
			}
			IsAnyItemSelected = count>0;
		}

		/// <summary>
		/// Handles the archive format. It builds a temp folder from the system temp path plus the
		/// backup name without its extension, extracts into it, and creates a module for each data
		/// file found there. For example, a backup named phone.bak gives "&lt;temp&gt;\phone".
		/// </summary>
		private bool ParseOldBkgFile()
		{
			string tempDir = Path.GetTempPath();
			string shortFileName = Path.GetFileName(_backupFileName);
			// Path.GetFileName returns null only for a null path.
			if (shortFileName == null)
			{
				CurrentState = RestoreState.RS_ParseFailed;
				return false;
			}
			// Requiring an index above 0 keeps a name that starts with its only dot, such as
			// ".bak", whole.
			int endIndeo = shortFileName.LastIndexOf('.');
			if (endIndeo > 0)
			{
				shortFileName = shortFileName.Substring(0, endIndeo);
			}
			if (tempDir.EndsWith("\\"))
			{
				tempDir = tempDir + shortFileName;
			}
			else
			{
				tempDir = tempDir + "\\" + shortFileName;
			}
			string allChars = "abcdefghijklmnopqrstuvwxyz0123456789";
			// Seeded from the current millisecond, so the random suffix can repeat between runs.
			Random rand = new Random(DateTime.Now.Millisecond);
			// A plain file with the chosen name would block creating the folder, so it is removed
			// first.
			if (File.Exists(tempDir))
			{
				try
				{
					File.Delete(tempDir);
				}
				catch (Exception ex)
				{
					_logger.Error("File delete failed. error:" + ex.Message);
					CurrentState = RestoreState.RS_ParseFailed;
					return false;
				}
			}
			// Characters accumulate on the same name, e.g. "phone" becomes "phonek" and then
			// "phonek3", until no folder with that name exists. A file at a lengthened name is
			// deleted as well.
			while (Directory.Exists(tempDir))
			{
				tempDir = tempDir + allChars[rand.Next(allChars.Length)];
				if (File.Exists(tempDir))
				{
					try
					{
						File.Delete(tempDir);
					}
					catch (Exception ex)
					{
						_logger.Error("File delete failed. error:" + ex.Message);
						CurrentState = RestoreState.RS_ParseFailed;
						return false;
					}
				}
			}
			// On failure the path is still recorded so CommandDeleteTempFileDirectiry can remove a
			// partial extraction.
			if (!NativeMethods.ZipExtract(_backupFileName, tempDir))
			{
				_logger.Error("File ZipExtract failed.");
				CurrentState = RestoreState.RS_ParseFailed;
				bool lockTaken = false;
				try
				{
					System.Threading.Monitor.Enter(_deleteLock, ref lockTaken);
					_tempRestoreDir = tempDir;
				}
				finally
				{
					if (lockTaken) System.Threading.Monitor.Exit(_deleteLock);
				}
				return false;
			}
			bool lockTaken2 = false;
			try
			{
				System.Threading.Monitor.Enter(_deleteLock, ref lockTaken2);
				_tempRestoreDir = tempDir;
			}
			finally
			{
				if (lockTaken2) System.Threading.Monitor.Exit(_deleteLock);
			}
			// In this format the data files and the .apk files all sit directly in the extraction
			// root.
			string contactFile = tempDir + "\\contact.vcf";
			if (File.Exists(contactFile))
			{
				_contactModule = new RestoreContact();
				_contactModule.PropertyChanged += OnItem_PropertyChanged;
			}
			string smsFile = tempDir + "\\msg.csv";
			if (File.Exists(smsFile))
			{
				_smsModule = new RestoreSMS();
				_smsModule.PropertyChanged += OnItem_PropertyChanged;
			}
			string callRecFile = tempDir + "\\CallRecord.csv";
			if (File.Exists(callRecFile))
			{
				_callRecModule = new RestoreCallRecord();
				_callRecModule.PropertyChanged += OnItem_PropertyChanged;
			}
			DirectoryInfo di = new DirectoryInfo(tempDir);
			FileInfo[] apkFiles = di.GetFiles("*.apk");
			if (apkFiles != null && apkFiles.Length > 0)
			{
				_appModule = new RestoreApp();
				_appModule.PropertyChanged += OnItem_PropertyChanged;
			}
			if (Directory.Exists(tempDir + "\\Photo"))
			{
				_photoModule = new RestorePhoto();
				_photoModule.PropertyChanged += OnItem_PropertyChanged;
			}
			// BeginInvoke only queues this work, so the method returns true before any item is
			// added or loaded. The loaders then run on the UI thread, and ParseSucceed is set only
			// if nothing moved the state away from ParsingFile in the meantime.
			System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(()=>
			{
				if (_contactModule != null)
				{
					_contactModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_contactModule);
				}
				if (_smsModule != null)
				{
					_smsModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_smsModule);
				}
				if (_callRecModule != null)
				{
					_callRecModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_callRecModule);
				}
				if (_appModule != null)
				{
					_appModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_appModule);
				}
				if (_photoModule != null)
				{
					_photoModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_photoModule);
				}

				foreach (RestoreModuleItem item in _restoreSelectionOC)
				{
					item.ExecuteLoader(tempDir);
				}
				if (this.CurrentState == RestoreState.RS_ParsingFile)
					this.CurrentState = RestoreState.RS_ParseSucceed;
			}));
			return true;
		}

		/// <summary>
		/// Handles the folder format, where the data already sits next to the backup file.
		/// _tempRestoreDir is cleared first so that a later delete never removes the user's own
		/// backup folder.
		/// </summary>
		private bool ParseNewBkgFile()
		{
			bool lockTaken = false;
			try
			{
				System.Threading.Monitor.Enter(_deleteLock, ref lockTaken);
				_tempRestoreDir = null;
			}
			finally
			{
				if (lockTaken) System.Threading.Monitor.Exit(_deleteLock);
			}
			// A path without a backslash makes LastIndexOf return -1, and Substring then throws
			// into ParseItemsData's handler.
			string dir = _backupFileName.Substring(0, _backupFileName.LastIndexOf("\\"));
			string contactFile = dir + "\\contact.vcf";
			if (File.Exists(contactFile))
			{
				_contactModule = new RestoreContact();
				_contactModule.PropertyChanged += OnItem_PropertyChanged;
			}
			string smsFile = dir + "\\msg.csv";
			if (File.Exists(smsFile))
			{
				_smsModule = new RestoreSMS();
				_smsModule.PropertyChanged += OnItem_PropertyChanged;
			}
			string callRecFile = dir + "\\CallRecord.csv";
			if (File.Exists(callRecFile))
			{
				_callRecModule = new RestoreCallRecord();
				_callRecModule.PropertyChanged += OnItem_PropertyChanged;
			}
			// In this format the .apk files live in an App subfolder.
			string dir2 = dir + "\\App";
			if (Directory.Exists(dir2))
			{
				DirectoryInfo di = new DirectoryInfo(dir2);
				FileInfo[] apkFiles = di.GetFiles("*.apk");
				if (apkFiles != null && apkFiles.Length > 0)
				{
					_appModule = new RestoreApp();
					_appModule.PropertyChanged += OnItem_PropertyChanged;
				}
			}
			if (Directory.Exists(dir + "\\Photo"))
			{
				_photoModule = new RestorePhoto();
				_photoModule.PropertyChanged += OnItem_PropertyChanged;
			}
			// Invoke waits for the UI thread, so every item is in _restoreSelectionOC before the
			// loader loop below runs on this worker thread.
			System.Windows.Application.Current.Dispatcher.Invoke(new Action(()=>
			{
				if (_contactModule != null)
				{
					_contactModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_contactModule);
				}
				if (_smsModule != null)
				{
					_smsModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_smsModule);
				}
				if (_callRecModule != null)
				{
					_callRecModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_callRecModule);
				}
				if (_appModule != null)
				{
					_appModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_appModule);
				}
				if (_photoModule != null)
				{
					_photoModule.CurrentState = RestoreItemState.RIS_WaitLoadFromDisk;
					_restoreSelectionOC.Add(_photoModule);
				}
			}));
			// RestoreApp is given the App subfolder; every other item is given the backup's
			// folder.
			foreach (RestoreModuleItem item in _restoreSelectionOC)
			{
				if (item is RestoreApp)
				{
					item.ExecuteLoader(dir + "\\App");
				}
				else
				{
					item.ExecuteLoader(dir);
				}
			}
			if (this.CurrentState == RestoreState.RS_ParsingFile)
				this.CurrentState = RestoreState.RS_ParseSucceed;
			return true;
		}

		/// <summary>
		/// Reads the last four bytes of the backup as a format marker. One exact trailer selects
		/// ParseOldBkgFile and another selects ParseNewBkgFile. Any other trailer, or a short read,
		/// ends in RS_ParseFailed.
		/// </summary>
		private void ParseItemsData()
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(_backupFileName, FileMode.Open, FileAccess.Read);
				// Seeking before the start of a file shorter than four bytes throws, which lands
				// in the failure branch below.
				fs.Seek(-4, SeekOrigin.End);
			}
			catch (Exception ex)
			{
				if (fs != null) fs.Close();
				_logger.Error("ParseItemsData failed. Error: " + ex.Message);
				CurrentState = RestoreState.RS_ParseFailed;
				return;
			}
			byte[] mark = new byte[4];
			int readCount = 0;
			try
			{
				readCount = fs.Read(mark, 0, 4);
			}
			catch (Exception ex)
			{
				fs.Close();
				_logger.Error("ParseItemsData failed. FileStream read error: " + ex.Message);
				CurrentState = RestoreState.RS_ParseFailed;
				return;
			}
			fs.Close();
			try
			{
				if (readCount == 4 &&
					mark[0] == 0x10 && mark[1] == 0x06 && mark[2] == 0x03 && mark[3] == 0x01)
				{
					if (!ParseOldBkgFile())
					{
						_logger.Error("ParseItemsData failed. FileStream read error: ");
						CurrentState = RestoreState.RS_ParseFailed;
						return;
					}
				}
				else if (readCount == 4 &&
					mark[0] == 0x11 && mark[1] == 0x06 && mark[2] == 0x03 && mark[3] == 0x01)
				{
					if (!ParseNewBkgFile())
					{
						_logger.Error("ParseItemsData failed. FileStream read error: ");
						CurrentState = RestoreState.RS_ParseFailed;
						return;
					}
				}
				else
				{
					_logger.Error("ParseItemsData failed. FileStream read error: ");
					CurrentState = RestoreState.RS_ParseFailed;
					return;
				}
			}
			catch (Exception ex)
			{
				// The exception is rethrown on this worker thread only when
				// DispatchedException.RethrowInGui returns false.
				if (!DispatchedException.RethrowInGui(ex))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Runs on a worker thread. It checks the connection before starting and again before each
		/// selected item, and stops with RS_ConnectionLosedIn2ndView as soon as no connection is
		/// open. Those early returns skip the temp folder cleanup at the end.
		/// </summary>
		private void RestoreItemsData()
		{
			try
			{
				Phone.IPhoneConnection conn = Phone.PhoneModuleInterface.GetOpenedConnection();
				if (conn == null)
				{
					CurrentState = RestoreState.RS_ConnectionLosedIn2ndView;  //断开连接不会在此view上发生，直接按连接中断来处理
					return;
				}
				List<RestoreModuleItem> itemList = MakeTempList();
				foreach (RestoreModuleItem item in itemList)
				{
					if (item.Selected)
					{
						conn = Phone.PhoneModuleInterface.GetOpenedConnection();
						if (conn == null)
						{
							CurrentState = RestoreState.RS_ConnectionLosedIn2ndView;  //断开连接不会在此view上发生，直接按连接中断来处理
							return;
						}
						// A failed item is reported together with its module name, and the
						// remaining items are still restored.
						bool success = item.ExecuteRestore();
						if (!success)
						{
							string moduleName = item.ModuleName;
							Statis.ModuleInterface.Action(21006, 1, 0, moduleName);
						}
					}
				}
				// Waits 150 ms before the final connection check that chooses between the success
				// state and the lost-connection state.
				System.Threading.Thread.Sleep(150);
				conn = Phone.PhoneModuleInterface.GetOpenedConnection();
				if (conn == null)
				{
					CurrentState = RestoreState.RS_ConnectionLosedIn2ndView;  //断开连接不会在此view上发生，直接按连接中断来处理
					Statis.ModuleInterface.Action(21007, 1, 0, "FAILED");
				}
				else
				{
					CurrentState = RestoreState.RS_RestoreSucceed;
					Statis.ModuleInterface.Action(21007, 1, 0, "OK");
				}
				//临时文件删除
				CommandDeleteTempFileDirectiry();
			}
			catch (Exception e)
			{
				if (!DispatchedException.RethrowInGui(e))
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Cancels each existing module; the overall state changes only through the items' own
		/// state events.
		/// </summary>
		public void CommandCancel()
		{
			List<RestoreModuleItem> itemList = MakeTempList();
			foreach(RestoreModuleItem item in itemList)
			{
				item.Cancel();
			}
		}

		/// <summary>
		/// Unselected items leave the visible list; selected ones move to WaitRestore, which
		/// through the roll-up makes the overall state RS_DoingRestore. The restore itself then
		/// runs on a background task.
		/// </summary>
		public void CommandRestore()
		{
			List<RestoreModuleItem> itemList = MakeTempList();
			foreach (RestoreModuleItem item in itemList)
			{
				if (item.Selected)
				{
					item.CurrentState = RestoreItemState.RIS_WaitRestore;
				}
				else
				{
					// Safe during this loop because it walks the separate list from MakeTempList,
					// not the collection being changed.
					_restoreSelectionOC.Remove(item);
				}
			}
			Task.Factory.StartNew(new Action(() =>
			{
				try
				{
					this.RestoreItemsData();
				}
				catch (Exception ex)
				{
					_logger.Error("CommandRestore failed. Error: " + ex.Message);
					// Any exception escaping the restore is shown as a lost connection during the
					// restore view.
					CurrentState = RestoreState.RS_ConnectionLosedIn2ndView;
					Statis.ModuleInterface.Action(21007, 1, 0, "FAILED", ex.Message);
					if (!DispatchedException.RethrowInGui(ex))
					{
						throw;
					}
				}
			}));
		}

		/// <summary>
		/// The order matters: the old temp folder is scheduled for deletion and each old module is
		/// cancelled and unsubscribed before it is disposed, so late events from it cannot
		/// recompute this model's state. The fields and the visible list are then reset before the
		/// new parse starts.
		/// </summary>
		public void CommandChangeFile(string file)
		{
			CommandDeleteTempFileDirectiry();

			List<RestoreModuleItem> itemList = MakeTempList();
			foreach (RestoreModuleItem restoreModule in itemList)
			{
				restoreModule.Cancel();
				restoreModule.PropertyChanged -= OnItem_PropertyChanged;
				restoreModule.Dispose();
			}
			_contactModule = null;
			_smsModule = null;
			_callRecModule = null;
			_appModule = null;
			_photoModule = null;
			_restoreSelectionOC.Clear();
			IsAnyItemSelected = false;
			// Has no effect while a lost-connection state is active; the parse that follows still
			// runs.
			CurrentState = RestoreState.RS_ParsingFile;
			BackupFile = file;
			Task.Factory.StartNew(new Action(()=>{
				try
				{
					ParseItemsData();
				}
				catch(Exception ex)
				{
					_logger.Error("ParseItemsData failed. Error: " + ex.Message);
					CurrentState = RestoreState.RS_ParseFailed;
					Statis.ModuleInterface.Action(21007, 1, 0, "FAILED", ex.Message);
					if (!DispatchedException.RethrowInGui(ex))
					{
						throw;
					}
				}
			}));

		}

		/// <summary>
		/// Does nothing unless the folder exists. The delete runs on a pool thread through the
		/// delegate's BeginInvoke and re-checks the path under _deleteLock, because a parse may
		/// have replaced or cleared it in the meantime.
		/// </summary>
		public void CommandDeleteTempFileDirectiry()
		{
			if (!string.IsNullOrWhiteSpace(_tempRestoreDir) && Directory.Exists(_tempRestoreDir))
			{
				Action deleteAction = new Action(()=>{
					bool lockTaken = false;
					try
					{
						System.Threading.Monitor.Enter(_deleteLock, ref lockTaken);
						if (!string.IsNullOrWhiteSpace(_tempRestoreDir) && Directory.Exists(_tempRestoreDir))
						{
							try
							{
								Directory.Delete(_tempRestoreDir, true);
								// Cleared only after a successful delete; on failure the path is
								// kept so a later call can try again.
								_tempRestoreDir = null;
							}
							catch (Exception ex)
							{
								_logger.Error("delete restore temp file directory failed. error = " + ex.Message);
							}
						}
					}
					finally
					{
						if (lockTaken) System.Threading.Monitor.Exit(_deleteLock);
					}
				});
				// The callback calls EndInvoke to complete the asynchronous call.
				deleteAction.BeginInvoke((ar)=>{
					deleteAction.EndInvoke(ar);
				}, null);
			}
		}

		/// <summary>
		/// Before restoring begins (selecting, parsing, parsed, parse failed) a loss maps to the
		/// first-view state, and during a restore it maps to the second-view state. Any other
		/// state, such as RS_RestoreSucceed, is left unchanged.
		/// </summary>
		private void OnConnectionLosed(Phone.ConnectionDeviceAbstract device)
		{
			IsMobileConnected = false;
			if (CurrentState == RestoreState.RS_SelectBackupFile ||
				CurrentState == RestoreState.RS_ParseFailed ||
				CurrentState == RestoreState.RS_ParsingFile ||
				CurrentState == RestoreState.RS_ParseSucceed)
			{
				CurrentState = RestoreState.RS_ConnectionLosedIn1stView;
			}
			else if (CurrentState == RestoreState.RS_DoingRestore)
			{
				CurrentState = RestoreState.RS_ConnectionLosedIn2ndView;
			}
		}

		/// <summary>
		/// Writes the field directly because the CurrentState setter refuses to leave a
		/// lost-connection state. After a reconnect the screen returns to file selection, while the
		/// existing items stay in place.
		/// </summary>
		private void OnConnectionEstablished(Phone.ConnectionDeviceAbstract device)
		{
			IsMobileConnected = true;
			if (_currentState == RestoreState.RS_ConnectionLosedIn1stView ||
				_currentState == RestoreState.RS_ConnectionLosedIn2ndView)
			{
				_currentState = RestoreState.RS_SelectBackupFile;
				RaisePropertyChanged("CurrentState");
			}
		}
	}
}
