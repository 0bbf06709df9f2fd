/*
 * Runs app install jobs one at a time on a dedicated background thread, in the order they were
 * appended. AppendJob queues a job and signals the thread, which waits for the local database to
 * load and then repeatedly takes the head job, runs its install work and reports completion or
 * pause through events. _jobList is both the queue and the lock that guards it and the handoff to
 * _runningJob. Suspend and Resume hold the thread back between jobs without interrupting the one
 * in progress.
 */
namespace Elvidor.JobCenter.Internal
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Job schedule for install.
    /// </summary>
    public class MobileJobScheduler
    {
        private log4net.ILog _logger = log4net.LogManager.GetLogger("JobModule");

        /// <summary>
        /// FIFO queue of jobs waiting to install, and also the lock object that guards the queue
        /// and each assignment of _runningJob.
        /// </summary>
        private List<AppJob> _jobList;
        private Thread _backgroundInstaller;
        /// <summary>
        /// Auto-reset signal set by AppendJob; the worker waits on it only after finding the queue
        /// empty.
        /// </summary>
        private AutoResetEvent _hasItemEvent;
        /// <summary>
        /// Set means not suspended; the worker checks it before taking each job.
        /// </summary>
        private ManualResetEvent _runningEvent;
        /// <summary>
        /// Set while no job is executing; Suspend(true) waits on it so the current job can finish.
        /// </summary>
        private ManualResetEvent _noExecuteTaskEvent;
        /// <summary>
        /// Volatile because TakeSnapshot, PauseJob and QueryAppPackageJobState read it without
        /// taking the lock.
        /// </summary>
        private volatile AppJob _runningJob;

        public event AppJobEventHandler JobScheduled;

        public event AppJobEventHandler JobCompleted;

        public event AppJobEventHandler JobPaused;

        protected void OnJobScheduled(AppJob job)
        {
            var handler = JobScheduled;
            if (handler != null)
                handler(job);
        }
        protected void OnJobCompleted(AppJob job)
        {
            var handler = JobCompleted;
            if (handler != null)
                handler(job);
        }
        protected void OnJobPaused(AppJob job)
        {
            var handler = JobPaused;
            if (handler != null)
                handler(job);
        }

        public MobileJobScheduler()
        {
            _jobList = new List<AppJob>();
            _runningJob = null;
            _hasItemEvent = new AutoResetEvent(false);
            _runningEvent = new ManualResetEvent(true);
            _noExecuteTaskEvent = new ManualResetEvent(true);

            // The worker starts at once, and as a background thread it does not keep the process
            // alive.
            _backgroundInstaller = new Thread(InstallThreadFunc);
            _backgroundInstaller.Name = "InstallThread";
            _backgroundInstaller.IsBackground = true;
            _backgroundInstaller.Start();
        }

        private void InstallThreadFunc()
        {
            try
            {
                Local.ILocalModel local = Local.LocalModuleInterface.LocalModel;
                // No job is taken until the local database has finished loading, so appended jobs
                // just accumulate until then.
                local.WaitLoadDatabaseComplete();

                WaitHandle[] handlers = new WaitHandle[] { _runningEvent, _hasItemEvent };
                while (true)
                {
                    _runningEvent.WaitOne();
                    AppJob job = null;
                    lock (_jobList)
                    {
                        if (_jobList.Count > 0)
                        {
                            job = _jobList[0];
                            _jobList.RemoveAt(0);
                        }
                        // A job equal to AppJob.Empty makes the worker return, which ends the
                        // thread for good.
                        if (job == Elvidor.JobCenter.Internal.AppJob.Empty)
                        {
                            return;
                        }
                        if (job != null)
                        {
                            // The job is marked as running inside the same lock as its removal, so
                            // AppendJob's duplicate check cannot miss it between the two steps.
                            _noExecuteTaskEvent.Reset();
                            _runningJob = job;
                        }
                    }
                    if (job == null)
                    {
                        // WaitAll needs both handles, so the worker sleeps until the scheduler is
                        // resumed and an append has signalled; waiting here consumes the
                        // auto-reset signal.
                        WaitHandle.WaitAll(handlers);
                    }
                    else
                    {
                        job.RunningState = AppJobRunningState.InstallRunning;

                        // Runs synchronously on this thread; the state it leaves decides which
                        // event follows, and any other state raises neither.
                        job.DoInstallWork();

                        _runningJob = null;
                        if (job.RunningState == AppJobRunningState.InstallCompleted)
                        {
                            OnJobCompleted(job);
                        }
                        else if (job.RunningState == AppJobRunningState.InstallPaused)
                        {
                            OnJobPaused(job);
                        }
                        // Set only after the completed or paused event, so Suspend(true) returns
                        // once those handlers have run.
                        _noExecuteTaskEvent.Set();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // If RethrowInGui returns false, the exception is rethrown here and the worker
                // thread ends.
                if (!DispatchedException.RethrowInGui(ex, null))
                {
                    throw;
                }
            }

        }

        /// <summary>
        /// Returns the queued jobs in queue order, followed by the running job if there is one; the
        /// list is new, but it holds the same job instances.
        /// </summary>
        public List<AppJob> TakeSnapshot()
        {
            var snapShot = new List<AppJob>();
            lock (_jobList)
            {
                snapShot.AddRange(_jobList);
            }
            if (_runningJob != null)
            {
                snapShot.Add(_runningJob);
            }
            return snapShot;
        }

        public void Suspend(bool wait)
        {
            // Acts only when not already suspended, so a second call returns at once even with
            // wait set; the current job keeps running and only the next one is held back.
            if (_runningEvent.WaitOne(0))
            {
                _runningEvent.Reset();
                if (wait)
                {
                    _noExecuteTaskEvent.WaitOne();
                }
            }
        }

        public void Resume()
        {
            _runningEvent.Set();
        }

        /// <summary>
        /// Returns false without raising any event for a null job, a missing local file, or a
        /// package name that is already running or queued.
        /// </summary>
        public bool AppendJob(AppJob job)
        {
            if (job == null)
            {
                _logger.Warn("job append to install scheduler cannot be null.");
                return false;
            }
            else if (job.LocalFile == null || !File.Exists(job.LocalFile))
            {
                _logger.Warn("job append to install scheduler has invaild local file.");
                return false;
            }

            lock (_jobList)
            {
                var running = _runningJob;
                if (running != null && running.AppPackageName == job.AppPackageName)
                {
                    return false;
                }
                if (_jobList.Exists(j => (j.AppPackageName == job.AppPackageName)))
                {
                    return false;
                }
                job.RunningState = AppJobRunningState.InstallPending;
                _jobList.Add(job);
                _hasItemEvent.Set();
                // Raised while the lock is still held, so handlers run before another thread can
                // change the queue.
                OnJobScheduled(job);
                return true;
            }
        }

        /// <summary>
        /// Only queued jobs can be paused; the running job gets false and keeps going.
        /// </summary>
        public bool PauseJob(AppJob job)
        {
            if (job == null)
            {
                throw new System.ArgumentNullException("job to be pause from install scheduler cannot be null.");
            }
            if (job == _runningJob)
            {
                return false;
            }

            lock (_jobList)
            {
                if (_jobList.Remove(job))
                {
                    job.RunningState = AppJobRunningState.InstallPaused;
                    OnJobPaused(job);
                    return true;
                }
                return false;
            }
        }

        public bool AbortJob(AppJob job)
        {
            if (job == null)
            {
                throw new System.ArgumentNullException("job to be abort from install scheduler cannot be null.");
            }

            lock (_jobList)
            {
                if (job == _runningJob)
                {
                    // The running job is only asked to cancel; it still finishes through the
                    // worker, which raises its completed or paused event from the state
                    // DoInstallWork leaves.
                    job.CancelAsync();
                    return true;
                }
                if (_jobList.Remove(job))
                {
                    // An aborted queued job is reported through the completed event with
                    // UserAborted as its error, not through a separate event.
                    job.LastError = AppJobError.UserAborted;
                    job.RunningState = AppJobRunningState.InstallCompleted;
                    this.OnJobCompleted(job);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reports installing if the package is queued or running; anything else, including
        /// finished jobs, gives not exists.
        /// </summary>
        public AppJobQueryResult QueryAppPackageJobState(string packageName)
        {
            lock (_jobList)
            {
                if (_jobList.Exists(t => t.AppPackageName == packageName))
                {
                    return AppJobQueryResult.AJQR_Installing;
                }
            }

            if (_runningJob != null && _runningJob.AppPackageName == packageName)
            {
                return AppJobQueryResult.AJQR_Installing;
            }
            return AppJobQueryResult.AJQR_NotExists;
        }
    }
}
