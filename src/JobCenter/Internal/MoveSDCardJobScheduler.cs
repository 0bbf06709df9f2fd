/*
 * Runs move-to-SD-card jobs one at a time, in first-in first-out order, on a background thread
 * that the constructor starts. Callers on other threads queue jobs with AppendJob, withdraw queued
 * ones with RemoveJob and inspect them with TakeSnapshot and QueryByAppPackage. Every access to
 * the shared job list takes a lock on the list. An auto-reset event wakes the worker when a job is
 * added, and JobCompleted fires after each job.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

using log4net;

namespace Elvidor.JobCenter.Internal
{
	#region MoveSDCardJobManager implementation

	/// <summary>
	/// MoveSDCard job scheduler.
	/// </summary>
	public class MoveSDCardJobScheduler
	{

		public event MoveSDCardJobEventHandle JobScheduled;
		public event MoveSDCardJobEventHandle JobCompleted;
		public event MoveSDCardJobEventHandle JobRunning;



		protected void OnJobScheduled(IMoveSDCardAppJob job)
		{
			if (null != JobScheduled)
				JobScheduled(job);
		}

		protected void OnJobCompleted(IMoveSDCardAppJob job)
		{
			if (null != JobCompleted)
				JobCompleted(job);
		}

		protected void OnJobRunning(IMoveSDCardAppJob job)
		{
			if (null != JobRunning)
				JobRunning(job);
		}

		#region constructor
		public MoveSDCardJobScheduler()
		{
			_logger = LogManager.GetLogger("JobModule");

			_jobList = new List<MoveSDCardJob>();
			_runningJob = null;
			_hasItemEvent = new AutoResetEvent(false);

			_backgroundMoveSDCarder = new Thread(MoveSDCardThreadFunc);
			_backgroundMoveSDCarder.Name = "MoveSDCardThread";
			_backgroundMoveSDCarder.IsBackground = true;
			_backgroundMoveSDCarder.Start();
		}

		/// <summary>
		/// The loop ends when the dequeued job equals MoveSDCardJob.Empty. While the list is empty,
		/// the thread waits for AppendJob to signal; the auto-reset event stays set until it is
		/// consumed, so a Set that arrives before WaitOne is not lost.
		/// </summary>
		private void MoveSDCardThreadFunc()
		{
			try
			{
				MoveSDCardJob currJob;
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

						if (MoveSDCardJob.Empty == currJob)
							return;
					}

					if (null == currJob)
					{
						_hasItemEvent.WaitOne();
					}
					else
					{
						// _runningJob is cleared before JobCompleted fires, so a handler that
						// queries the scheduler no longer sees the finished job; those handlers
						// run on this background thread.
						_runningJob = currJob;
						currJob.Execute();
						_runningJob = null;
						OnJobCompleted(currJob);
					}
				}
			}
			catch (Exception ex)
			{
				// If DispatchedException.RethrowInGui returns true, the thread ends quietly;
				// otherwise the exception is rethrown on this thread.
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
		/// Returns a copy holding the queued jobs in run order, followed by the running job, if
		/// there is one.
		/// </summary>
		internal List<MoveSDCardJob> TakeSnapshot()
		{
			List<MoveSDCardJob> jobs = new List<MoveSDCardJob>();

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

		internal bool AppendJob(MoveSDCardJob job)
		{
			if (null == job)
			{
				throw new ArgumentNullException("job append to move SD card scheduler cannot be null.");
			}

			if (string.IsNullOrEmpty(job.AppPackageName))
			{
				throw new InvalidOperationException("job append to move SD card scheduler has invaild package name.");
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
				// JobScheduled is raised on the caller's thread while the list lock is still held.
				OnJobScheduled(job);

				return true;
			}
		}

		internal bool RemoveJob(MoveSDCardJob job)
		{
			if (null == job)
			{
				throw new ArgumentNullException("job append to move SD card scheduler cannot be null.");
			}

			if (string.IsNullOrEmpty(job.AppPackageName))
			{
				throw new InvalidOperationException("job append to move SD card scheduler has invaild package name.");
			}

			// A running job cannot be withdrawn. RemoveJob returns false for it, as it does when
			// no queued job has that package name.
			if (null != _runningJob)
			{
				if (_runningJob.AppPackageName == job.AppPackageName)
				{
					return false;
				}
			}

			lock (_jobList)
			{
				if (!_jobList.Exists(j => { return j.AppPackageName == job.AppPackageName; }))
				{
					return false;
				}
				else
				{
					_jobList.RemoveAll(j => { return j.AppPackageName == job.AppPackageName; });
					return true;
				}
			}
		}

		/// <summary>
		/// Queued jobs are searched first, then the running one; null means the package has no
		/// pending or running job.
		/// </summary>
		internal MoveSDCardJob QueryByAppPackage(string packageName)
		{
			MoveSDCardJob retJob = null;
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

		private List<MoveSDCardJob> _jobList;
		private Thread _backgroundMoveSDCarder;
		private AutoResetEvent _hasItemEvent;
		private volatile MoveSDCardJob _runningJob;

		private ILog _logger;
		#endregion

	}

	#endregion

}
