/*
 * Tracks app install jobs for a connected phone. A foreground job runs through a download
 * scheduler and then a mobile (install) scheduler, or goes straight to the mobile scheduler when
 * its file is already on disk; background downloads, uninstalls and SD-card moves each have their
 * own scheduler. Public methods validate input and append jobs to a scheduler, and the schedulers'
 * JobScheduled, JobCompleted and JobPaused callbacks, wired in SetupEventHandler, add jobs to or
 * remove them from the local lists and re-raise this model's events. A cache of installed package
 * versions is rebuilt from the phone's app summary and kept current as installs and uninstalls
 * finish. A monitor thread pauses background downloads while any foreground download is pending or
 * running. Unfinished jobs are saved to a database when the main window closes and restored when
 * it loads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using log4net;
using Elvidor.Business;
using Elvidor.Directory;
using Elvidor.Local;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.JobCenter.Internal
{
	/// <summary>
	/// Each collection field also serves as its own lock object. Jobs enter _appJobs,
	/// _backgroundAppJobs, _uninstallJobs and _moveSDCardJobs only inside scheduler callbacks, so
	/// SetupEventHandler must run before any job is scheduled or those jobs are never tracked here.
	/// </summary>
	public sealed class JobModel : ManagerModelBase, IJobModel
	{
		/// <summary>
		/// Maps package name to installed version code. It is replaced whole on each app summary,
		/// emptied on connection loss, and patched when an install or uninstall completes.
		/// </summary>
		private Dictionary<string, int> _installedAppList;

		private ILog _logger;

		/// <summary>
		/// Foreground jobs, added only when a scheduler reports a ScheduleNew job. A job leaves the
		/// list when it is deleted outside the schedulers or ends with UserAborted; finished and
		/// failed jobs otherwise stay, keeping their LastError for retry and persistence.
		/// </summary>
		private List<AppJob> _appJobs;

		/// <summary>
		/// Background download jobs. Only a completion with UserAborted removes an entry here.
		/// </summary>
		private List<BackgroundAppJob> _backgroundAppJobs;

		private List<UninstallJob> _uninstallJobs;

		private List<MoveSDCardJob> _moveSDCardJobs;

		/// <summary>
		/// Download phase for foreground jobs; each successful download is handed to
		/// _mobileScheduler from DownloadScheduler_JobCompleted.
		/// </summary>
		private DownloadJobScheduler _downloadScheduler;

		private BackgroundDownloadScheduler _backgroundDownloadScheduler;

		/// <summary>
		/// Runs MonitorThreadFunc; FinalizeRelease stops it through _cancelTokenSource and then
		/// joins it.
		/// </summary>
		private Thread _foregroundJobMonitor;

		private CancellationTokenSource _cancelTokenSource;

		/// <summary>
		/// Install phase; it receives jobs directly when the local file exists, and also every
		/// download that finished successfully.
		/// </summary>
		private MobileJobScheduler _mobileScheduler;

		private UninstallJobScheduler _uninstallScheduler;

		private MoveSDCardJobScheduler _moveSDCardJobScheduler;

		/// <summary>
		/// The copy is taken under the lock so callers can iterate without holding it; the job
		/// objects themselves are shared with the list.
		/// </summary>
		public List<IAppJob> GetAppJobSnapshot()
		{
			List<IAppJob> list = new List<IAppJob>();
			lock (_appJobs)
			{
				list.AddRange(_appJobs);
			}
			return list;
		}

		/// <summary>
		/// The job is not in _appJobs yet when RunWaiting is returned;
		/// DownloadScheduler_JobScheduled or MobileScheduler_JobScheduled adds it once the
		/// scheduler reports it. Example: localFile exists and fileUrl is empty, so flag is true
		/// and the job goes to the mobile scheduler, skipping the download.
		/// </summary>
		public JobScheduleResult ScheduleAppJob(string appSource, string fileUrl, string localFile, string packageName, int versionCode, string displayName, byte[] iconData, long fileSize)
		{
			bool flag = JobUtil.CheckFileExists(localFile);
			bool flag2 = JobUtil.CheckUrl(fileUrl);
			// Either source is enough; BadArgument is returned only when the file is missing and
			// the URL also fails the check.
			if (!flag && !flag2)
			{
				_logger.Warn("fileUrl is not vaild url string, or localFile is not found.");
				return JobScheduleResult.BadArgument;
			}
			if (string.IsNullOrEmpty(packageName))
			{
				_logger.Warn("packageName cannot be null or empty string.");
				return JobScheduleResult.BadArgument;
			}
			if (string.IsNullOrEmpty(displayName))
			{
				_logger.Warn("displayName cannot be null or empty string.");
				return JobScheduleResult.BadArgument;
			}
			if (iconData == null)
			{
				_logger.Warn("No iconData");
				return JobScheduleResult.BadArgument;
			}
			// The lock is held from the duplicate check through the append, so two calls on this
			// path cannot both pass the check for the same package.
			lock (_appJobs)
			{
				if (_appJobs.Exists((AppJob job) => job.AppPackageName == packageName))
				{
					return JobScheduleResult.Duplicated;
				}
				// A background download of the same package is aborted so the foreground job takes
				// over. The aborted job leaves _backgroundAppJobs later, when its completion
				// reports UserAborted.
				IAppJob iAppJob = FindBackgroundAppJobByPackageName(packageName);
				if (iAppJob != null)
				{
					_backgroundDownloadScheduler.AbortJob((BackgroundAppJob)iAppJob);
				}
				if (flag)
				{
					AppJob appJob = AppJob.BuildOnline(appSource, fileUrl, localFile, packageName, versionCode, displayName, iconData, fileSize);
					appJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
					_mobileScheduler.AppendJob(appJob);
				}
				else
				{
					AppJob appJob2 = AppJob.BuildOnline(appSource, fileUrl, localFile, packageName, versionCode, displayName, iconData, fileSize);
					appJob2.ScheduleFrom = ScheduleFromType.ScheduleNew;
					_downloadScheduler.AppendJob(appJob2);
				}
				return JobScheduleResult.RunWaiting;
			}
		}

		/// <summary>
		/// Same flow as ScheduleAppJob, but the icon is given as a URL and the job is built with
		/// BuildOnline2. Only a null iconUrl is rejected; an empty string passes.
		/// </summary>
		public JobScheduleResult ScheduleAppJob2(string appSource, string fileUrl, string localFile, string packageName, int versionCode, string displayName, string iconUrl, long fileSize)
		{
			bool flag = JobUtil.CheckFileExists(localFile);
			bool flag2 = JobUtil.CheckUrl(fileUrl);
			if (!flag && !flag2)
			{
				_logger.Warn("fileUrl is not vaild url string, or localFile is not found.");
				return JobScheduleResult.BadArgument;
			}
			if (string.IsNullOrEmpty(packageName))
			{
				_logger.Warn("packageName cannot be null or empty string.");
				return JobScheduleResult.BadArgument;
			}
			if (string.IsNullOrEmpty(displayName))
			{
				_logger.Warn("displayName cannot be null or empty string.");
				return JobScheduleResult.BadArgument;
			}
			if (iconUrl == null)
			{
				_logger.Warn("No iconUrl");
				return JobScheduleResult.BadArgument;
			}
			lock (_appJobs)
			{
				if (_appJobs.Exists((AppJob job) => job.AppPackageName == packageName))
				{
					return JobScheduleResult.Duplicated;
				}
				IAppJob iAppJob = FindBackgroundAppJobByPackageName(packageName);
				if (iAppJob != null)
				{
					_backgroundDownloadScheduler.AbortJob((BackgroundAppJob)iAppJob);
				}
				if (flag)
				{
					AppJob appJob = AppJob.BuildOnline2(appSource, fileUrl, localFile, packageName, versionCode, displayName, iconUrl, fileSize);
					appJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
					_mobileScheduler.AppendJob(appJob);
				}
				else
				{
					AppJob appJob2 = AppJob.BuildOnline2(appSource, fileUrl, localFile, packageName, versionCode, displayName, iconUrl, fileSize);
					appJob2.ScheduleFrom = ScheduleFromType.ScheduleNew;
					_downloadScheduler.AppendJob(appJob2);
				}
				return JobScheduleResult.RunWaiting;
			}
		}

        /// <summary>
        /// Compares the cached version with versionCode. Example: cached 12 gives
        /// HighVersionInstalled for 10, SameVersionInstalled for 12 and LowVersionInstalled for 15.
        /// With an empty cache, for instance after a connection loss, every package reports
        /// NotInstalled.
        /// </summary>
        public InstallHitTestResult TestApplicationInstalled(string packageName, int versionCode)
		{
			lock (_installedAppList)
			{
				int num = 0;
				if (_installedAppList.TryGetValue(packageName, out num))
				{
					if (num > versionCode)
					{
						return InstallHitTestResult.HighVersionInstalled;
					}
					if (num == versionCode)
					{
						return InstallHitTestResult.SameVersionInstalled;
					}
					return InstallHitTestResult.LowVersionInstalled;
				}
				return InstallHitTestResult.NotInstalled;
			}
		}

		/// <summary>
		/// The selection is copied under the lock, then both schedulers are suspended while each
		/// job is paused and resumed afterwards. The mobile scheduler is asked only when the
		/// download scheduler did not pause the job. The count covers jobs that either scheduler
		/// paused.
		/// </summary>
		public int PauseSelectedJobs()
		{
			List<AppJob> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob j) => j.IsSelected);
			}
			int pausedCounter = 0;
			_downloadScheduler.Suspend(false);
			_mobileScheduler.Suspend(false);
			list.ForEach(delegate(AppJob j)
			{
				if (_downloadScheduler.PauseJob(j) || _mobileScheduler.PauseJob(j))
				{
					pausedCounter++;
				}
			});
			_downloadScheduler.Resume();
			_mobileScheduler.Resume();
			return pausedCounter;
		}

		/// <summary>
		/// Any exception makes the method return 0 instead of propagating it; the monitor thread
		/// calls this method on each pass.
		/// </summary>
		public int PauseBackgroundJobs()
		{
			try
			{
				List<BackgroundAppJob> list = new List<BackgroundAppJob>();
				lock (_backgroundAppJobs)
				{
					list.AddRange(_backgroundAppJobs);
				}
				int pausedCounter = 0;
				_backgroundDownloadScheduler.Suspend(false);
				list.ForEach(delegate(BackgroundAppJob j)
				{
					if (_backgroundDownloadScheduler.PauseJob(j))
					{
						pausedCounter++;
					}
				});
				_backgroundDownloadScheduler.Resume();
				return pausedCounter;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// RunningState picks the scheduler: DownloadPaused goes back to the download scheduler and
		/// InstallPaused to the mobile scheduler. Jobs in any other state are skipped and not
		/// counted. ScheduleResume makes the JobScheduled handlers raise AppJobResumed instead of
		/// adding the job again.
		/// </summary>
		public int ResumeSelectedJobs()
		{
			List<AppJob> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob j) => j.IsSelected);
			}
			int resumedCounter = 0;
			_downloadScheduler.Suspend(false);
			_mobileScheduler.Suspend(false);
			list.ForEach(delegate(AppJob j)
			{
				if (j.RunningState == AppJobRunningState.DownloadPaused)
				{
					j.ScheduleFrom = ScheduleFromType.ScheduleResume;
					if (_downloadScheduler.AppendJob(j))
					{
						resumedCounter++;
					}
				}
				else if (j.RunningState == AppJobRunningState.InstallPaused)
				{
					j.ScheduleFrom = ScheduleFromType.ScheduleResume;
					if (_mobileScheduler.AppendJob(j))
					{
						resumedCounter++;
					}
				}
			});
			_downloadScheduler.Resume();
			_mobileScheduler.Resume();
			return resumedCounter;
		}

		/// <summary>
		/// Only DownloadPaused jobs are re-appended. ScheduleResume keeps
		/// DownloadScheduler_BackgroundJobScheduled from adding the job to the list a second time.
		/// </summary>
		public int ResumeBackgroundJobs()
		{
			try
			{
				List<BackgroundAppJob> list = new List<BackgroundAppJob>();
				lock (_backgroundAppJobs)
				{
					list.AddRange(_backgroundAppJobs);
				}
				int resumedCounter = 0;
				_backgroundDownloadScheduler.Suspend(false);
				list.ForEach(delegate(BackgroundAppJob j)
				{
					if (j.RunningState == AppJobRunningState.DownloadPaused)
					{
						j.ScheduleFrom = ScheduleFromType.ScheduleResume;
						if (_backgroundDownloadScheduler.AppendJob(j))
						{
							resumedCounter++;
						}
					}
				});
				_backgroundDownloadScheduler.Resume();
				return resumedCounter;
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Each job is aborted by whichever scheduler holds it. Those aborted jobs leave _appJobs
		/// later, in the completion handlers, through the UserAborted path.
		/// </summary>
		public int DeleteSelectedJobs()
		{
			List<AppJob> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob j) => j.IsSelected);
			}
			int deletedCounter = 0;
			_downloadScheduler.Suspend(false);
			_mobileScheduler.Suspend(false);
			list.ForEach(delegate(AppJob j)
			{
				if (_downloadScheduler.AbortJob(j))
				{
					deletedCounter++;
				}
				else if (_mobileScheduler.AbortJob(j))
				{
					deletedCounter++;
				}
				else
				{
					// Neither scheduler held the job, so it is removed directly and AppJobRemoved
					// is raised here. The lock is taken again because the snapshot lock was
					// released earlier.
					lock (_appJobs)
					{
						if (_appJobs.Remove(j))
						{
							deletedCounter++;
							OnAppJobRemoved(j);
						}
					}
				}
			});
			_downloadScheduler.Resume();
			_mobileScheduler.Resume();
			return deletedCounter;
		}

		/// <summary>
		/// A job whose local file still exists is re-installed only. Otherwise a valid URL triggers
		/// a new download. Otherwise the job is marked Install_FileNotFound and is not counted.
		/// ScheduleRetry makes the handlers raise AppJobRetryed.
		/// </summary>
		public int RetrySelectedJobs()
		{
			List<AppJob> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob j) => j.IsSelected);
			}
			int retryCounter = 0;
			_downloadScheduler.Suspend(false);
			_mobileScheduler.Suspend(false);
			list.ForEach(delegate(AppJob j)
			{
				if (JobUtil.CheckFileExists(j.LocalFile))
				{
					j.ScheduleFrom = ScheduleFromType.ScheduleRetry;
					if (_mobileScheduler.AppendJob(j))
					{
						retryCounter++;
					}
				}
				else if (JobUtil.CheckUrl(j.FileUrl))
				{
					j.ScheduleFrom = ScheduleFromType.ScheduleRetry;
					if (_downloadScheduler.AppendJob(j))
					{
						retryCounter++;
					}
				}
				else
				{
					j.LastError = AppJobError.Install_FileNotFound;
				}
			});
			_downloadScheduler.Resume();
			_mobileScheduler.Resume();
			return retryCounter;
		}

		/// <summary>
		/// Single-job form of DeleteSingleJob's bulk version. The cast requires an AppJob. The
		/// method returns false when neither scheduler nor _appJobs held the job.
		/// </summary>
		public bool DeleteSingleJob(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			if (_downloadScheduler.AbortJob(appJob))
			{
				return true;
			}
			if (_mobileScheduler.AbortJob(appJob))
			{
				return true;
			}
			lock (_appJobs)
			{
				if (_appJobs.Remove(appJob))
				{
					OnAppJobRemoved(appJob);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tries the download scheduler first and asks the mobile scheduler only if that fails.
		/// </summary>
		public bool PauseSingleJob(IAppJob job)
		{
			AppJob job2 = (AppJob)job;
			if (_downloadScheduler.PauseJob(job2))
			{
				return true;
			}
			if (_mobileScheduler.PauseJob(job2))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only jobs still in _appJobs are resumed. The result depends on the paused state and not
		/// on AppendJob's return value. Jobs in any other state return false.
		/// </summary>
		public bool ResumeSingleJob(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			AppJob appJob2 = null;
			lock (_appJobs)
			{
				appJob2 = (_appJobs.Contains(appJob) ? appJob : null);
			}
			if (appJob2 != null)
			{
				if (appJob2.RunningState == AppJobRunningState.DownloadPaused)
				{
					appJob2.ScheduleFrom = ScheduleFromType.ScheduleResume;
					_downloadScheduler.AppendJob(appJob2);
					return true;
				}
				if (appJob2.RunningState == AppJobRunningState.InstallPaused)
				{
					appJob2.ScheduleFrom = ScheduleFromType.ScheduleResume;
					_mobileScheduler.AppendJob(appJob2);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the same source rules as RetrySelectedJobs. The method returns false for a missing
		/// file with a bad URL, and also when the chosen scheduler rejects the job.
		/// </summary>
		public bool RetrySingleJob(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			if (JobUtil.CheckFileExists(appJob.LocalFile))
			{
				appJob.ScheduleFrom = ScheduleFromType.ScheduleRetry;
				if (_mobileScheduler.AppendJob(appJob))
				{
					return true;
				}
			}
			else
			{
				if (!JobUtil.CheckUrl(appJob.FileUrl))
				{
					appJob.LastError = AppJobError.Install_FileNotFound;
					return false;
				}
				appJob.ScheduleFrom = ScheduleFromType.ScheduleRetry;
				if (_downloadScheduler.AppendJob(appJob))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Exposes the same suspend and resume pair that the bulk operations wrap around their
		/// loops.
		/// </summary>
		public void SuspendMobileScheduler()
		{
			_mobileScheduler.Suspend(false);
		}

		public void ResumeMobileScheduler()
		{
			_mobileScheduler.Resume();
		}

		/// <summary>
		/// Counts only jobs the two schedulers still hold. Finished or failed jobs that remain in
		/// _appJobs are not counted.
		/// </summary>
		public bool HasUncompletedInstallJobs()
		{
			return _downloadScheduler.TakeSnapshot().Count + _mobileScheduler.TakeSnapshot().Count > 0;
		}

		/// <summary>
		/// A scheduler's answer is returned whenever it differs from the enum's zero value.
		/// Otherwise the list entry's state is mapped. InstallCompleted gives InstallSucceed or
		/// InstallFailed depending on LastError. InstallPending gives DownloadSucceed or
		/// DownloadFailed. DownloadPaused gives Downloading and InstallPaused gives Installing. Any
		/// other state, or no entry, gives AJQR_NotExists.
		/// </summary>
		public AppJobQueryResult QueryAppPackageJobState(string packageName)
		{
			AppJobQueryResult appJobQueryResult = _downloadScheduler.QueryAppPackageJobState(packageName);
			if (appJobQueryResult != 0)
			{
				return appJobQueryResult;
			}
			appJobQueryResult = _mobileScheduler.QueryAppPackageJobState(packageName);
			if (appJobQueryResult != 0)
			{
				return appJobQueryResult;
			}
			AppJob appJob = null;
			lock (_appJobs)
			{
				appJob = _appJobs.Find((AppJob j) => j.AppPackageName == packageName);
			}
			if (appJob != null)
			{
				if (appJob.RunningState == AppJobRunningState.InstallCompleted)
				{
					if (appJob.LastError == AppJobError.Succeed)
					{
						return AppJobQueryResult.AJQR_InstallSucceed;
					}
					return AppJobQueryResult.AJQR_InstallFailed;
				}
				if (appJob.RunningState == AppJobRunningState.InstallPending)
				{
					if (appJob.LastError == AppJobError.Succeed)
					{
						return AppJobQueryResult.AJQR_DownloadSucceed;
					}
					return AppJobQueryResult.AJQR_DownloadFailed;
				}
				if (appJob.RunningState == AppJobRunningState.DownloadPaused)
				{
					return AppJobQueryResult.AJQR_Downloading;
				}
				if (appJob.RunningState == AppJobRunningState.InstallPaused)
				{
					return AppJobQueryResult.AJQR_Installing;
				}
			}
			return AppJobQueryResult.AJQR_NotExists;
		}

		/// <summary>
		/// Returns the first job with the package name, or null.
		/// </summary>
		public IAppJob FindAppJobByPackageName(string packageName)
		{
			lock (_appJobs)
			{
				return _appJobs.Find((AppJob j) => j.AppPackageName == packageName);
			}
		}

		public IAppJob FindBackgroundAppJobByPackageName(string packageName)
		{
			lock (_backgroundAppJobs)
			{
				return _backgroundAppJobs.Find((BackgroundAppJob j) => j.AppPackageName == packageName);
			}
		}

		public event AppJobEventHandler AppJobScheduled;

		public event AppJobEventHandler AppJobRetryed;

		public event AppJobEventHandler AppJobPaused;

		public event AppJobEventHandler AppJobResumed;

		public event AppJobEventHandler AppJobRemoved;

		public event AppJobEventHandler AppJobCompleted;

		public event AppJobEventHandler AppJobDownloadSucceed;

		/// <summary>
		/// Raised once per batch, after the files from the command line or an IPC buffer have been
		/// queued.
		/// </summary>
		public event EventHandler AppJobScheduledByApkUtil;

		/// <summary>
		/// Each raiser copies the delegate into a local first, so an unsubscribe on another thread
		/// between the null check and the call cannot cause a null invocation.
		/// </summary>
		private void OnAppJobScheduled(IAppJob job)
		{
			AppJobEventHandler appJobScheduled = this.AppJobScheduled;
			if (appJobScheduled != null)
			{
				appJobScheduled(job);
			}
		}

		private void OnAppJobRetryed(IAppJob job)
		{
			AppJobEventHandler appJobRetryed = this.AppJobRetryed;
			if (appJobRetryed != null)
			{
				appJobRetryed(job);
			}
		}

		private void OnAppJobPaused(IAppJob job)
		{
			AppJobEventHandler appJobPaused = this.AppJobPaused;
			if (appJobPaused != null)
			{
				appJobPaused(job);
			}
		}

		private void OnAppJobResumed(IAppJob job)
		{
			AppJobEventHandler appJobResumed = this.AppJobResumed;
			if (appJobResumed != null)
			{
				appJobResumed(job);
			}
		}

		private void OnAppJobRemoved(IAppJob job)
		{
			AppJobEventHandler appJobRemoved = this.AppJobRemoved;
			if (appJobRemoved != null)
			{
				appJobRemoved(job);
			}
		}

		private void OnAppJobCompleted(IAppJob job)
		{
			AppJobEventHandler appJobCompleted = this.AppJobCompleted;
			if (appJobCompleted != null)
			{
				appJobCompleted(job);
			}
		}

		private void OnAppJobDownloadSucceed(IAppJob job)
		{
			AppJobEventHandler appJobDownloadSucceed = this.AppJobDownloadSucceed;
			if (appJobDownloadSucceed != null)
			{
				appJobDownloadSucceed(job);
			}
		}

		private void OnAppJobScheduledByApkUtil()
		{
			EventHandler appJobScheduledByApkUtil = this.AppJobScheduledByApkUtil;
			if (appJobScheduledByApkUtil != null)
			{
				appJobScheduledByApkUtil(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// An existing job for the package is reused. It is re-appended as a retry only if it
		/// completed without success; a pending, running or succeeded job is returned unchanged. A
		/// new job uses ScheduleNew so UninstallScheduler_JobScheduled records it.
		/// </summary>
		public IUninstallAppJob ScheduleUninstallJob(string packageName)
		{
			UninstallJob uninstallJob = _uninstallScheduler.QueryByAppPackage(packageName);
			if (uninstallJob != null)
			{
				if (uninstallJob.RunningState == UninstallRunningState.UninstallCompleted && !uninstallJob.Succeed)
				{
					uninstallJob.ScheduleFrom = ScheduleFromType.ScheduleRetry;
					_uninstallScheduler.AppendJob(uninstallJob);
				}
			}
			else
			{
				uninstallJob = new UninstallJob(packageName);
				uninstallJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
				_uninstallScheduler.AppendJob(uninstallJob);
			}
			return uninstallJob;
		}

		/// <summary>
		/// Follows the same reuse rules as ScheduleUninstallJob. A new job also gets a per-job
		/// JobRunning handler, which OnMoveSDCardJobCompleted detaches.
		/// </summary>
		public IMoveSDCardAppJob ScheduleMoveSDCardJob(string packageName)
		{
			MoveSDCardJob moveSDCardJob = _moveSDCardJobScheduler.QueryByAppPackage(packageName);
			if (moveSDCardJob != null)
			{
				if (moveSDCardJob.RunningState == MoveSDCardRunningState.MoveCompleted && !moveSDCardJob.Succeed)
				{
					moveSDCardJob.ScheduleFrom = ScheduleFromType.ScheduleRetry;
					_moveSDCardJobScheduler.AppendJob(moveSDCardJob);
				}
			}
			else
			{
				moveSDCardJob = new MoveSDCardJob(packageName);
				moveSDCardJob.JobRunning += MoveSDCardScheduler_JobRunning;
				moveSDCardJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
				_moveSDCardJobScheduler.AppendJob(moveSDCardJob);
			}
			return moveSDCardJob;
		}

		/// <summary>
		/// Only a job still in NotScheduled can be removed. The job, or null, is returned either
		/// way so the caller can inspect its state.
		/// </summary>
		public IMoveSDCardAppJob ScheduleCancelMoveSDCardJob(string packageName)
		{
			MoveSDCardJob moveSDCardJob = _moveSDCardJobScheduler.QueryByAppPackage(packageName);
			if (moveSDCardJob != null && moveSDCardJob.RunningState == MoveSDCardRunningState.NotScheduled)
			{
				_moveSDCardJobScheduler.RemoveJob(moveSDCardJob);
			}
			return moveSDCardJob;
		}

		/// <summary>
		/// Counts only jobs the uninstall scheduler still holds.
		/// </summary>
		public bool HasPendingUninstallJobs()
		{
			return _uninstallScheduler.TakeSnapshot().Count > 0;
		}

		public bool HasPendingSDCardJobs()
		{
			return _moveSDCardJobScheduler.TakeSnapshot().Count > 0;
		}

		public event UninstallJobEventHandle UninstallJobScheduled;

		public event UninstallJobEventHandle UninstallJobRetryed;

		public event UninstallJobEventHandle UninstallJobCompleted;

		public event MoveSDCardJobEventHandle MoveSDCardJobScheduled;

		public event MoveSDCardJobEventHandle MoveSDCardJobRetryed;

		public event MoveSDCardJobEventHandle MoveSDCardJobCompleted;

		public event MoveSDCardJobEventHandle MoveSDCardJobRunning;

		private void OnUninstallJobScheduled(IUninstallAppJob job)
		{
			UninstallJobEventHandle uninstallJobScheduled = this.UninstallJobScheduled;
			if (uninstallJobScheduled != null)
			{
				uninstallJobScheduled(job);
			}
		}

		private void OnUninstallJobRetryed(IUninstallAppJob job)
		{
			UninstallJobEventHandle uninstallJobRetryed = this.UninstallJobRetryed;
			if (uninstallJobRetryed != null)
			{
				uninstallJobRetryed(job);
			}
		}

		private void OnUninstallJobCompleted(IUninstallAppJob job)
		{
			UninstallJobEventHandle uninstallJobCompleted = this.UninstallJobCompleted;
			if (uninstallJobCompleted != null)
			{
				uninstallJobCompleted(job);
			}
		}

		private void OnMoveSDCardJobScheduled(IMoveSDCardAppJob job)
		{
			MoveSDCardJobEventHandle moveSDCardJobScheduled = this.MoveSDCardJobScheduled;
			if (moveSDCardJobScheduled != null)
			{
				moveSDCardJobScheduled(job);
			}
		}

		private void OnMoveSDCardJobRetryed(IMoveSDCardAppJob job)
		{
			MoveSDCardJobEventHandle moveSDCardJobRetryed = this.MoveSDCardJobRetryed;
			if (moveSDCardJobRetryed != null)
			{
				moveSDCardJobRetryed(job);
			}
		}

		/// <summary>
		/// The per-job JobRunning handler attached in ScheduleMoveSDCardJob is detached before
		/// subscribers are notified.
		/// </summary>
		private void OnMoveSDCardJobCompleted(IMoveSDCardAppJob job)
		{
			job.JobRunning -= MoveSDCardScheduler_JobRunning;
			MoveSDCardJobEventHandle moveSDCardJobCompleted = this.MoveSDCardJobCompleted;
			if (moveSDCardJobCompleted != null)
			{
				moveSDCardJobCompleted(job);
			}
		}

		private void OnMoveSDCardJobRunning(IMoveSDCardAppJob job)
		{
			MoveSDCardJobEventHandle moveSDCardJobRunning = this.MoveSDCardJobRunning;
			if (moveSDCardJobRunning != null)
			{
				moveSDCardJobRunning(job);
			}
		}

		/// <summary>
		/// Background downloads need a valid URL and always start with an empty localFile. iconData
		/// is not checked. The request is skipped without logging when either _appJobs or
		/// _backgroundAppJobs already has the package.
		/// </summary>
		public void AppendBackgroundDowload(string appSource, string fileUrl, string packageName, int versionCode, string displayName, byte[] iconData, long fileSize)
		{
			bool flag = JobUtil.CheckUrl(fileUrl);
			if (!flag)
			{
				_logger.Warn("fileUrl is not vaild url string, or localFile is not found.");
				return;
			}
			if (string.IsNullOrEmpty(packageName))
			{
				_logger.Warn("packageName cannot be null or empty string.");
				return;
			}
			if (string.IsNullOrEmpty(displayName))
			{
				_logger.Warn("displayName cannot be null or empty string.");
				return;
			}
			lock (_backgroundAppJobs)
			{
				if (!_appJobs.Exists((AppJob k) => packageName == k.AppPackageName) && !_backgroundAppJobs.Exists((BackgroundAppJob job) => job.AppPackageName == packageName))
				{
					BackgroundAppJob backgroundAppJob = BackgroundAppJob.BuildOnline(appSource, fileUrl, string.Empty, packageName, versionCode, displayName, iconData, fileSize);
					backgroundAppJob.ScheduleFrom = ScheduleFromType.ScheduleNew;
					_backgroundDownloadScheduler.AppendJob(backgroundAppJob);
				}
			}
		}

		/// <summary>
		/// Starts the monitor thread at once. As a background thread, it does not keep the process
		/// alive. Scheduler events are wired separately, in SetupEventHandler.
		/// </summary>
		public JobModel()
		{
			_logger = LogManager.GetLogger("JobModule");
			_appJobs = new List<AppJob>();
			_backgroundAppJobs = new List<BackgroundAppJob>();
			_uninstallJobs = new List<UninstallJob>();
			_moveSDCardJobs = new List<MoveSDCardJob>();
			_installedAppList = new Dictionary<string, int>();
			_downloadScheduler = new DownloadJobScheduler();
			_backgroundDownloadScheduler = new BackgroundDownloadScheduler();
			_mobileScheduler = new MobileJobScheduler();
			_uninstallScheduler = new UninstallJobScheduler();
			_moveSDCardJobScheduler = new MoveSDCardJobScheduler();
			_cancelTokenSource = new CancellationTokenSource();
			_foregroundJobMonitor = new Thread(MonitorThreadFunc);
			_foregroundJobMonitor.Name = "MonitorThread";
			_foregroundJobMonitor.IsBackground = true;
			_foregroundJobMonitor.Start();
		}

		~JobModel()
		{
			DisposeInternal(false);
		}

		/// <summary>
		/// These subscriptions fill the job lists and the installed-app cache. They also hook the
		/// main window's load and close events, which restore and save unfinished jobs.
		/// </summary>
		public override void SetupEventHandler()
		{
			_downloadScheduler.JobScheduled += DownloadScheduler_JobScheduled;
			_downloadScheduler.JobCompleted += DownloadScheduler_JobCompleted;
			_downloadScheduler.JobPaused += DownloadScheduler_JobPaused;
			_backgroundDownloadScheduler.JobScheduled += DownloadScheduler_BackgroundJobScheduled;
			_backgroundDownloadScheduler.JobCompleted += DownloadScheduler_BackgroundJobCompleted;
			_mobileScheduler.JobScheduled += MobileScheduler_JobScheduled;
			_mobileScheduler.JobCompleted += MobileScheduler_JobCompleted;
			_mobileScheduler.JobPaused += MobileScheduler_JobPaused;
			_uninstallScheduler.JobScheduled += UninstallScheduler_JobScheduled;
			_uninstallScheduler.JobCompleted += UninstallScheduler_JobCompleted;
			_moveSDCardJobScheduler.JobScheduled += MoveSDCardScheduler_JobScheduled;
			_moveSDCardJobScheduler.JobCompleted += MoveSDCardScheduler_JobCompleted;
			_moveSDCardJobScheduler.JobRunning += MoveSDCardScheduler_JobRunning;
			IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
			phoneModel.AppSummaryLoaded += On_PhoneModel_AppSummaryLoaded;
			IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
			connectionManager.ConnectionLosed += On_ConnectionMgr_ConnectionLosed;
			Program.Instance.MainWindowLoaded += On_Program_MainWindowLoaded;
			Program.Instance.MainWindowClosed += On_Program_MainWindowClosed;
		}

		/// <summary>
		/// The phone model and connection manager are null-checked here because they are read from
		/// the module interface at teardown.
		/// </summary>
		protected override void UnsetupEventHandler()
		{
			_downloadScheduler.JobScheduled -= DownloadScheduler_JobScheduled;
			_downloadScheduler.JobCompleted -= DownloadScheduler_JobCompleted;
			_downloadScheduler.JobPaused -= DownloadScheduler_JobPaused;
			_backgroundDownloadScheduler.JobScheduled -= DownloadScheduler_BackgroundJobScheduled;
			_backgroundDownloadScheduler.JobCompleted -= DownloadScheduler_BackgroundJobCompleted;
			_mobileScheduler.JobScheduled -= MobileScheduler_JobScheduled;
			_mobileScheduler.JobCompleted -= MobileScheduler_JobCompleted;
			_mobileScheduler.JobPaused -= MobileScheduler_JobPaused;
			_uninstallScheduler.JobScheduled -= UninstallScheduler_JobScheduled;
			_uninstallScheduler.JobCompleted -= UninstallScheduler_JobCompleted;
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.AppSummaryLoaded -= On_PhoneModel_AppSummaryLoaded;
            }
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
			if (connectionManager != null)
			{
				connectionManager.ConnectionLosed -= On_ConnectionMgr_ConnectionLosed;
			}
			Program.Instance.MainWindowLoaded -= On_Program_MainWindowLoaded;
			Program.Instance.MainWindowClosed -= On_Program_MainWindowClosed;
		}

		/// <summary>
		/// Join blocks until the monitor sees the cancellation, which it checks only at the top of
		/// each pass, so this call can wait about five seconds.
		/// </summary>
		protected override void FinalizeRelease()
		{
			_downloadScheduler = null;
			_backgroundDownloadScheduler = null;
			_mobileScheduler = null;
			if (_foregroundJobMonitor != null)
			{
				_cancelTokenSource.Cancel();
				_foregroundJobMonitor.Join();
				_foregroundJobMonitor = null;
			}
		}

		/// <summary>
		/// Until the next app summary arrives, TestApplicationInstalled reports NotInstalled for
		/// every package.
		/// </summary>
		private void On_ConnectionMgr_ConnectionLosed(ConnectionDeviceAbstract obj)
		{
			lock (_installedAppList)
			{
				_installedAppList.Clear();
			}
		}

		/// <summary>
		/// Saves every job that did not both complete and succeed, so in-progress, paused and
		/// failed jobs all survive a restart. FileSize is narrowed to int in the record. Nothing is
		/// written when the filter leaves no jobs.
		/// </summary>
		private void On_Program_MainWindowClosed(object sender, EventArgs e)
		{
			List<InstallTaskRecord> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob job) => job.RunningState != AppJobRunningState.InstallCompleted || job.LastError != AppJobError.Succeed).Select(delegate(AppJob job)
				{
					return new InstallTaskRecord
					{
						PackageName = job.AppPackageName,
						AppSource = job.AppSource,
						DisplayName = job.AppDisplayName,
						VersionCode = job.AppVersionCode,
						FileUrl = job.FileUrl,
						FilePath = job.LocalFile,
						FileSize = (int)job.FileSize,
						IconData = job.AppIcon,
						IconUrl = job.IconUrl
					};
				}).ToList();
			}
			InstallTaskDbAccess installTaskDbAccess = new InstallTaskDbAccess();
			if (list.Count > 0)
			{
				installTaskDbAccess.InsertMulti(list);
			}
		}

		/// <summary>
		/// Saved records are re-scheduled: those with icon bytes through ScheduleAppJob, those with
		/// only an icon URL through ScheduleAppJob2, and the rest are logged. All records are then
		/// deleted, whatever each scheduling call returned.
		/// </summary>
		private void On_Program_MainWindowLoaded(object sender, EventArgs e)
		{
			InstallTaskDbAccess installTaskDbAccess = new InstallTaskDbAccess();
			List<InstallTaskRecord> list = installTaskDbAccess.SelectAll();
			if (list != null && list.Count > 0)
			{
				list.ForEach(delegate(InstallTaskRecord record)
				{
					if (record.IconData != null)
					{
						ScheduleAppJob(record.AppSource, record.FileUrl, record.FilePath, record.PackageName, record.VersionCode, record.DisplayName, record.IconData, record.FileSize);
					}
					else if (record.IconUrl != null)
					{
						ScheduleAppJob2(record.AppSource, record.FileUrl, record.FilePath, record.PackageName, record.VersionCode, record.DisplayName, record.IconUrl, record.FileSize);
					}
					else
					{
						_logger.WarnFormat("Restore from database meet an task that neither invalid IconData nor invalid IconUrl. PackageName={0}", record.PackageName);
					}
				});
			}
			if (list != null && list.Count > 0)
			{
				installTaskDbAccess.DeleteAll();
			}
			// GetCommandLineArgs puts the executable at index 0. When index 3 names an existing
			// directory, each argument from index 4 on is a file inside it. Example: "app x y D
			// a.apk b.apk" queues D\a.apk and D\b.apk. With exactly four arguments, no file is
			// queued but the event is still raised.
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			if (commandLineArgs.Length >= 4 && System.IO.Directory.Exists(commandLineArgs[3]))
			{
				int num = 0;
				string[] array = commandLineArgs;
				foreach (string path in array)
				{
					if (num >= 4)
					{
						InstallLocalApp(System.IO.Path.Combine(commandLineArgs[3], path), StatisSource.ApkUtilApp);
					}
					num++;
				}
				OnAppJobScheduledByApkUtil();
			}
		}

		/// <summary>
		/// The buffer format is "dir*file1*file2": the first segment is the directory and each
		/// later segment is a file inside it. Split always yields at least one element, so only the
		/// directory check can stop the batch.
		/// </summary>
		public void AddIpcJob(string buffer)
		{
			string[] array = buffer.Split('*');
			if (array.Length >= 1 && System.IO.Directory.Exists(array[0]))
			{
				int num = 0;
				string[] array2 = array;
				foreach (string path in array2)
				{
					if (num >= 1)
					{
						InstallLocalApp(System.IO.Path.Combine(array[0], path), StatisSource.ApkUtilApp);
					}
					num++;
				}
				OnAppJobScheduledByApkUtil();
			}
		}

		/// <summary>
		/// Any failure, such as a missing file, a missing local model, a failed or unfinished
		/// parse, returns silently. An existing package entry is reused unless its file is gone and
		/// DeleteAppPackage succeeds. In that case the apk is copied into the managed directory and
		/// a new entry is created.
		/// </summary>
		private void InstallLocalApp(string filePath, string appSource)
		{
			if (!System.IO.File.Exists(filePath))
			{
				return;
			}
			ILocalModel localModel = LocalModuleInterface.LocalModel;
			if (localModel == null)
			{
				return;
			}
			IParseResult iParseResult = localModel.AAPTRequest(filePath, AAPTParserFlags.Combined_Full);
			if (iParseResult == null)
			{
				return;
			}
			if (!iParseResult.Wait())
			{
				return;
			}
			if (!iParseResult.IsSucceed)
			{
				return;
			}
			bool flag = false;
			IAppPackage appPackage = localModel.FindAppPackage(iParseResult.PackageName);
			if (appPackage == null)
			{
				flag = true;
			}
			else if (!System.IO.File.Exists(appPackage.FilePath) && localModel.DeleteAppPackage(appPackage))
			{
				flag = true;
			}
			if (flag)
			{
				string text = Elvidor.Directory.ModuleInterface.DirectoryService.CopyApplicationFileToManagedDir(filePath, iParseResult.DisplayName);
				// The parser reports size in kilobytes; for example, 2048 KB becomes 2097152 bytes
				// for the package entry.
				appPackage = localModel.CreateAppPackage(iParseResult.PackageName, iParseResult.DisplayName, iParseResult.VersionCode, iParseResult.FileSizeInKb * 1024, null, iParseResult.IconData, null, text);
				localModel.UpdateAppPackageIcon(appPackage, iParseResult.IconData);
			}
			if (appPackage != null)
			{
				// Scheduling goes through the module's registered job model, so ScheduleAppJob's
				// validation and duplicate check apply. An entry whose file is gone depends on its
				// FileUrl.
				IJobModel jobSubject = JobModuleInterface.JobSubject;
				if (jobSubject != null)
				{
					jobSubject.ScheduleAppJob(appSource, appPackage.FileUrl, appPackage.FilePath, appPackage.PackageName, appPackage.VersionCode, appPackage.DisplayName, appPackage.IconData, appPackage.FileSize);
				}
			}
		}

		/// <summary>
		/// The cache is rebuilt from the summary; when a package name repeats, the indexer keeps
		/// its last version. Then each job that finished with Install_NoConnection is retried
		/// through RetrySingleJob, every time a summary arrives.
		/// </summary>
		private void On_PhoneModel_AppSummaryLoaded(object sender, AppListEventArgs e)
		{
			lock (_installedAppList)
			{
				_installedAppList.Clear();
				foreach (InstalledApplication application in e.Applications)
				{
					_installedAppList[application.PackageName] = application.VersionCode;
				}
			}
			List<AppJob> list = null;
			lock (_appJobs)
			{
				list = _appJobs.FindAll((AppJob j) => j.RunningState == AppJobRunningState.InstallCompleted && j.LastError == AppJobError.Install_NoConnection);
			}
			list.ForEach(delegate(AppJob j)
			{
				RetrySingleJob(j);
			});
		}

		/// <summary>
		/// Subscribers are notified first. Only a successful uninstall drops the package from the
		/// cache and the job from _uninstallJobs; failed jobs stay in the list.
		/// </summary>
		private void UninstallScheduler_JobCompleted(IUninstallAppJob job)
		{
			UninstallJob uninstallJob = (UninstallJob)job;
			OnUninstallJobCompleted(job);
			if (job.Succeed)
			{
				lock (_installedAppList)
				{
					_installedAppList.Remove(uninstallJob.AppPackageName);
				}
				lock (_uninstallJobs)
				{
					_uninstallJobs.Remove(uninstallJob);
				}
			}
		}

		/// <summary>
		/// ScheduleNew records the job and raises UninstallJobScheduled. A retry raises only
		/// UninstallJobRetryed, because the job is already listed.
		/// </summary>
		private void UninstallScheduler_JobScheduled(IUninstallAppJob job)
		{
			UninstallJob uninstallJob = (UninstallJob)job;
			lock (_uninstallJobs)
			{
				if (uninstallJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
				{
					_uninstallJobs.Add(uninstallJob);
					OnUninstallJobScheduled(uninstallJob);
				}
				else if (uninstallJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
				{
					OnUninstallJobRetryed(uninstallJob);
				}
			}
		}

		/// <summary>
		/// Subscribers are notified first, which also detaches the per-job running handler. Only a
		/// successful move removes the job from the list.
		/// </summary>
		private void MoveSDCardScheduler_JobCompleted(IMoveSDCardAppJob job)
		{
			MoveSDCardJob moveSDCardJob = (MoveSDCardJob)job;
			OnMoveSDCardJobCompleted(job);
			if (job.Succeed)
			{
				lock (_moveSDCardJobs)
				{
					_moveSDCardJobs.Remove(moveSDCardJob);
				}
			}
		}

		private void MoveSDCardScheduler_JobRunning(IMoveSDCardAppJob job)
		{
			MoveSDCardJob job2 = (MoveSDCardJob)job;
			OnMoveSDCardJobRunning(job);
		}

		/// <summary>
		/// Follows the same ScheduleNew and ScheduleRetry split as UninstallScheduler_JobScheduled.
		/// </summary>
		private void MoveSDCardScheduler_JobScheduled(IMoveSDCardAppJob job)
		{
			MoveSDCardJob moveSDCardJob = (MoveSDCardJob)job;
			lock (_moveSDCardJobs)
			{
				if (moveSDCardJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
				{
					_moveSDCardJobs.Add(moveSDCardJob);
					OnMoveSDCardJobScheduled(moveSDCardJob);
				}
				else if (moveSDCardJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
				{
					OnMoveSDCardJobRetryed(moveSDCardJob);
				}
			}
		}

		private void MobileScheduler_JobPaused(IAppJob job)
		{
			AppJob job2 = (AppJob)job;
			OnAppJobPaused(job2);
		}

		/// <summary>
		/// AppJobCompleted is raised for every outcome. On success, the cache takes the job's
		/// version so TestApplicationInstalled reflects the install before the next summary.
		/// UserAborted removes the job. Any other error leaves it listed with its LastError.
		/// </summary>
		private void MobileScheduler_JobCompleted(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			OnAppJobCompleted(job);
			if (job.LastError == AppJobError.Succeed)
			{
				lock (_installedAppList)
				{
					if (_installedAppList.ContainsKey(job.AppPackageName))
					{
						_installedAppList[job.AppPackageName] = job.AppVersionCode;
					}
					else
					{
						_installedAppList.Add(job.AppPackageName, job.AppVersionCode);
					}
				}
			}
			else if (job.LastError == AppJobError.UserAborted)
			{
				lock (_appJobs)
				{
					_appJobs.Remove(appJob);
				}
				OnAppJobRemoved(appJob);
			}
		}

		/// <summary>
		/// ScheduleNew happens only on the direct-install path, and it adds the job. A
		/// ScheduleDownload2Install job, handed over by DownloadScheduler_JobCompleted, matches no
		/// branch, so a job already in _appJobs is not added twice and no event is raised for it.
		/// </summary>
		private void MobileScheduler_JobScheduled(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			lock (_appJobs)
			{
				if (appJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
				{
					_appJobs.Add(appJob);
					OnAppJobScheduled(appJob);
				}
				else if (appJob.ScheduleFrom == ScheduleFromType.ScheduleResume)
				{
					OnAppJobResumed(appJob);
				}
				else if (appJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
				{
					OnAppJobRetryed(appJob);
				}
			}
		}

		private void DownloadScheduler_JobPaused(IAppJob job)
		{
			AppJob job2 = (AppJob)job;
			OnAppJobPaused(job2);
		}

		/// <summary>
		/// A successful download raises AppJobDownloadSucceed and passes the same job to the mobile
		/// scheduler; AppJobCompleted waits for the install. UserAborted removes the job and raises
		/// Completed then Removed. Any other error raises Completed and keeps the job listed.
		/// </summary>
		private void DownloadScheduler_JobCompleted(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			if (appJob.LastError == AppJobError.Succeed)
			{
				OnAppJobDownloadSucceed(appJob);
				appJob.ScheduleFrom = ScheduleFromType.ScheduleDownload2Install;
                _mobileScheduler.AppendJob(appJob);
			}
			else if (appJob.LastError == AppJobError.UserAborted)
			{
				lock (_appJobs)
				{
					_appJobs.Remove(appJob);
				}
				OnAppJobCompleted(appJob);
				OnAppJobRemoved(appJob);
			}
			else
			{
				OnAppJobCompleted(appJob);
			}
		}

		/// <summary>
		/// ScheduleNew adds the job under the lock and raises AppJobScheduled; resume and retry
		/// only raise their events.
		/// </summary>
		private void DownloadScheduler_JobScheduled(IAppJob job)
		{
			AppJob appJob = (AppJob)job;
			if (appJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
			{
				lock (_appJobs)
				{
					_appJobs.Add(appJob);
					OnAppJobScheduled(appJob);
				}
			}
			else if (appJob.ScheduleFrom == ScheduleFromType.ScheduleResume)
			{
				OnAppJobResumed(appJob);
			}
			else if (appJob.ScheduleFrom == ScheduleFromType.ScheduleRetry)
			{
				OnAppJobRetryed(appJob);
			}
		}

		/// <summary>
		/// Only user-aborted background jobs are removed. Finished or failed ones stay, so
		/// FindBackgroundAppJobByPackageName and the duplicate check in AppendBackgroundDowload
		/// still find them.
		/// </summary>
		private void DownloadScheduler_BackgroundJobCompleted(IAppJob job)
		{
			BackgroundAppJob backgroundAppJob = (BackgroundAppJob)job;
			if (backgroundAppJob.LastError == AppJobError.UserAborted)
			{
				lock (_backgroundAppJobs)
				{
					_backgroundAppJobs.Remove(backgroundAppJob);
				}
			}
		}

		/// <summary>
		/// Only ScheduleNew adds to the list, so a resumed job is not entered twice.
		/// </summary>
		private void DownloadScheduler_BackgroundJobScheduled(IAppJob job)
		{
			BackgroundAppJob backgroundAppJob = (BackgroundAppJob)job;
			if (backgroundAppJob.ScheduleFrom == ScheduleFromType.ScheduleNew)
			{
				lock (_backgroundAppJobs)
				{
					_backgroundAppJobs.Add(backgroundAppJob);
				}
			}
		}

		/// <summary>
		/// Every five seconds, any foreground job that is DownloadPending or DownloadRunning pauses
		/// all background downloads; otherwise paused background downloads resume. With no
		/// background jobs, the loop only sleeps. Cancellation is checked at the top of each pass.
		/// </summary>
		private void MonitorThreadFunc()
		{
			while (true)
			{
				try
				{
					if (_cancelTokenSource.IsCancellationRequested)
					{
						break;
					}
					if (_backgroundAppJobs.Count == 0)
					{
						Thread.Sleep(5000);
						continue;
					}
					List<IAppJob> appJobSnapshot = GetAppJobSnapshot();
					if (appJobSnapshot == null)
					{
						Thread.Sleep(5000);
						continue;
					}
					IAppJob iAppJob = appJobSnapshot.Find((IAppJob j) => j.RunningState == AppJobRunningState.DownloadPending || j.RunningState == AppJobRunningState.DownloadRunning);
					if (iAppJob == null)
					{
						ResumeBackgroundJobs();
					}
					else
					{
						PauseBackgroundJobs();
					}
				}
				catch (Exception e)
				{
					// The exception goes to DispatchedException.RethrowInGui. When that returns
					// false it is rethrown, which ends this thread's loop.
					if (!DispatchedException.RethrowInGui(e, null))
					{
						throw;
					}
				}
				Thread.Sleep(5000);
			}
		}

		/// <summary>
		/// Counts only jobs the mobile scheduler still holds; jobs waiting in the download phase
		/// are not included.
		/// </summary>
		public bool HasUncompleteMobileJob()
		{
			return _mobileScheduler.TakeSnapshot().Count > 0;
		}

		public int GetUncompletedMobileJobsCount()
		{
			return _mobileScheduler.TakeSnapshot().Count;
		}
	}
}
