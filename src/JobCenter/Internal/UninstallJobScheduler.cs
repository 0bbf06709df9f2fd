/*
 * Runs uninstall jobs one at a time, in first-in first-out order, on a background thread started
 * by the constructor. Callers on other threads queue and inspect jobs through a list that is
 * locked on every access. An auto-reset event wakes the worker when AppendJob adds a job, and
 * JobCompleted fires on the worker thread after each job, once _runningJob has been cleared.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

using log4net;

namespace Elvidor.JobCenter.Internal
{
	#region UninstallJobManager implementation

	/// <summary>
	/// Uninstall job scheduler.
	/// </summary>
	public class UninstallJobScheduler
	{

		public event UninstallJobEventHandle JobScheduled;
		public event UninstallJobEventHandle JobCompleted;

		

		protected void OnJobScheduled(IUninstallAppJob job)
		{
			if (null != JobScheduled)
				JobScheduled(job);
		}

		protected void OnJobCompleted(IUninstallAppJob job)
		{
			if (null != JobCompleted)
				JobCompleted(job);
		}

		#region constructor
		public UninstallJobScheduler()
		{
			_logger = LogManager.GetLogger("JobModule");

			_jobList = new List<UninstallJob>();
			_runningJob = null;
			_hasItemEvent = new AutoResetEvent(false);

			_backgroundUninstaller = new Thread(UninstallThreadFunc);
			_backgroundUninstaller.Name = "UninstallThread";
			_backgroundUninstaller.IsBackground = true;
			_backgroundUninstaller.Start();
		}

		private void UninstallThreadFunc()
		{
			try
			{
				UninstallJob currJob;
				while (true)
				{
					currJob = null;
					lock (_jobList)
					{
						if (_jobList.Count > 0)
						{
							currJob = _jobList[0];
							_jobList.RemoveAt(0);
						}

						// Dequeuing UninstallJob.Empty stops the worker thread for good, and jobs
						// appended afterwards are never taken from the list.
						if (UninstallJob.Empty == currJob)
							return;
					}

					if (null == currJob)
					{
						_hasItemEvent.WaitOne();
					}
					else
					{
						_runningJob = currJob;
						currJob.Execute();
						_runningJob = null;
						OnJobCompleted(currJob);
					}
				}
			}
			catch (Exception ex)
			{
				if (DispatchedException.RethrowInGui(ex))
				{
					return;
				}
				else
				{
					throw;
				}
			}
		}

		#endregion


		/// <summary>
		/// The copy lists the queued jobs in run order, with the running job last.
		/// </summary>
		internal List<UninstallJob> TakeSnapshot()
		{
			List<UninstallJob> jobs = new List<UninstallJob>();

			lock (_jobList)
			{
				jobs.AddRange(_jobList);
			}

			if (null != _runningJob)
			{
				jobs.Add(_runningJob);
			}

			return jobs;
		}

		#region job operation methods

		/// <summary>
		/// Throws for a null job or an empty package name. Returns false, without raising
		/// JobScheduled, when a job for the same package is already queued or running.
		/// </summary>
		internal bool AppendJob(UninstallJob job)
		{
			if (null == job)
			{
				throw new ArgumentNullException("job append to uninstall scheduler cannot be null.");
			}

			if (string.IsNullOrEmpty(job.AppPackageName))
			{
				throw new InvalidOperationException("job append to uninstall scheduler has invaild package name.");
			}

			if (null != _runningJob)
			{
				if (_runningJob.AppPackageName == job.AppPackageName)
				{
					return false;
				}
			}

			lock (_jobList)
			{
				if (_jobList.Exists(j => { return j.AppPackageName == job.AppPackageName; }))
					return false;

				_jobList.Add(job);
				_hasItemEvent.Set();
				OnJobScheduled(job);

				return true;
			}
		}

		/// <summary>
		/// Searches the queued jobs before the running one; null means the package has no pending
		/// or running job.
		/// </summary>
		internal UninstallJob QueryByAppPackage(string packageName)
		{
			UninstallJob retJob = null;
			lock (_jobList)
			{
				retJob = _jobList.Find(t => { return t.AppPackageName == packageName; });
				if (retJob != null)
					return retJob;
			}

			if (null != _runningJob)
			{
				if (_runningJob.AppPackageName == packageName)
				{
					return _runningJob;
				}
			}

			return null;
		}

		#endregion

		#region Data Members

		private List<UninstallJob> _jobList;
		private Thread _backgroundUninstaller;
		private AutoResetEvent _hasItemEvent;
		private volatile UninstallJob _runningJob;

		private ILog _logger;
		#endregion

	}

	#endregion

}
