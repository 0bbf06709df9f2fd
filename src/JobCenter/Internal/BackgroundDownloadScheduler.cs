/*
 * Runs queued BackgroundAppJob downloads one at a time on a dedicated background thread and
 * reports each result through events. AppendJob validates and enqueues a job, creating or updating
 * its package record in the local model, and then signals the worker. The worker takes jobs from
 * the front of _jobList under its lock and publishes the current one in _runningJob. Suspend and
 * Resume gate the worker through _runningEvent. _noExecuteTaskEvent lets Suspend wait for an
 * in-flight download to finish. Pause and abort act on the running job through its async methods,
 * and on a queued job by removing it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvidor.Phone;
using System.Threading;
using log4net;
using Elvidor.Local;

namespace Elvidor.JobCenter.Internal
{
    public class BackgroundDownloadScheduler
    {
        public event AppJobEventHandler JobScheduled;
        public event AppJobEventHandler JobCompleted;
        public event AppJobEventHandler JobPaused;

        /// <summary>
        /// Copying the delegate to a local before the null check avoids a race with a handler being
        /// removed between the check and the call. Handlers run on whichever thread raises the
        /// event.
        /// </summary>
        protected void OnJobScheduled(BackgroundAppJob job)
        {
            AppJobEventHandler handle = JobScheduled;
            if (handle != null)
            {
                handle(job);
            }
        }

        protected void OnJobCompleted(BackgroundAppJob job)
        {
            AppJobEventHandler handle = JobCompleted;
            if (handle != null)
            {
                handle(job);
            }
        }

        protected void OnJobPaused(BackgroundAppJob job)
        {
            AppJobEventHandler handle = JobPaused;
            if (handle != null)
            {
                handle(job);
            }
        }

        private List<BackgroundAppJob> _jobList = new List<BackgroundAppJob>();
        private Thread _backgroundWorker = null;
        /// <summary>
        /// _hasItemEvent signals that a job was appended. _runningEvent is set while the scheduler
        /// is not suspended. _noExecuteTaskEvent is set whenever no download is in progress.
        /// </summary>
        private AutoResetEvent _hasItemEvent = null;
        private ManualResetEvent _runningEvent = null;
        private ManualResetEvent _noExecuteTaskEvent = null;
        private volatile BackgroundAppJob _runningJob = null;
        private ILog _logger = null;

        public BackgroundDownloadScheduler()
        {
            _logger = LogManager.GetLogger("JobModule");
            _jobList.Clear();
            _runningJob = null;
            _hasItemEvent = new AutoResetEvent(false);
            // Both manual events start set, so the scheduler starts unsuspended and reports that
            // nothing is running.
            _runningEvent = new ManualResetEvent(true);
            _noExecuteTaskEvent = new ManualResetEvent(true);
            _backgroundWorker = new Thread(DownloadThreadFunc);
            _backgroundWorker.Name = "DownloadThread";
            _backgroundWorker.IsBackground = true;
            _backgroundWorker.Start();
        }

        private void DownloadThreadFunc()
        {
                        
            try
            {
                WaitHandle[] events = new WaitHandle[] { _runningEvent, _hasItemEvent };
                while (true)
                {
                    BackgroundAppJob job = null;
                    // When suspended, the worker blocks here before it looks at the queue.
                    _runningEvent.WaitOne();
                    lock (_jobList)
                    {
                        if (_jobList.Count > 0)
                        {
                            job = _jobList[0];
                            _jobList.RemoveAt(0);
                        }

                        // The loop and the thread end only when the dequeued object is the Empty
                        // instance itself. A different job that happens to share Empty's package
                        // name does not stop the loop.
                        if (job == BackgroundAppJob.Empty)
                            break;
                    }
                    if (job == null)
                    {
                        // With an empty queue, the worker waits until it is not suspended and
                        // until AppendJob signals an item. The auto-reset event is consumed here,
                        // and the loop then rechecks the queue.
                        WaitHandle.WaitAll(events);
                    }
                    else
                    {
                        // A suspend that arrives after a job was dequeued holds that job here
                        // until Resume. At that point it is neither in _jobList nor in
                        // _runningJob.
                        _runningEvent.WaitOne();
                        // The event is cleared for the duration of the download, so Suspend(true)
                        // blocks until the job returns.
                        _noExecuteTaskEvent.Reset();
                        
                        job.RunningState = AppJobRunningState.DownloadRunning;
                        _runningJob = job;
                        job.DoDownloadWork();
                        _runningJob = null;                        
                        
                        // A job finishing as InstallCompleted (success, failure or user abort) or
                        // as InstallPending raises JobCompleted. DownloadPaused raises JobPaused.
                        // Any other state throws and leaves the loop through the catch below.
                        if (job.RunningState == AppJobRunningState.InstallCompleted || job.RunningState == AppJobRunningState.InstallPending)
                            OnJobCompleted(job);
                        else if( job.RunningState == AppJobRunningState.DownloadPaused )
                            OnJobPaused(job);
                        else
                            throw new InvalidOperationException("Unexpect job state in download scheduler:" + job.RunningState.ToString());
                        _noExecuteTaskEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is handed to the GUI rethrow helper. It is rethrown on this thread
                // only when that helper reports that it did not take it.
                if (!DispatchedException.RethrowInGui(ex, null))
                    throw;
            }
        }

        /// <summary>
        /// Returns the queued jobs in queue order, followed by the running job if there is one. The
        /// queue is copied under the lock, but the running job is read afterwards without it.
        /// </summary>
        public List<BackgroundAppJob> TakeSnapshot()
        {
            List<BackgroundAppJob> list = new List<BackgroundAppJob>();

            lock (_jobList)
            {
                list.AddRange(_jobList);
            }

            if (_runningJob != null)
                list.Add(_runningJob);

            return list;
        }

        public void Suspend(bool wait)
        {
            // WaitOne(0) tests whether the scheduler is running without blocking. Calling Suspend
            // while already suspended does nothing and does not wait.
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
        /// Returns false without enqueueing when the running job or any queued job has the same
        /// package name or the same file URL. It also returns false when the package is already at
        /// this version with its file ready, or when creating the package record fails.
        /// </summary>
        public bool AppendJob(BackgroundAppJob job)
        {
            if (job == null)
                throw new ArgumentNullException("job to be append to scheduler cannot be null.");
            

            // check whether the running job is overlapping
            if(_runningJob != null)
            {
                if (_runningJob.AppPackageName == job.AppPackageName || _runningJob.FileUrl == job.FileUrl)
                    return false;
            }            

            lock (_jobList)
            {
                if (_jobList.Exists((j) =>
                {
                    return j.AppPackageName == job.AppPackageName || j.FileUrl == job.FileUrl;
                }))
                    return false;
                ILocalModel model = LocalModuleInterface.LocalModel;
                // create pkg if not exists
                if (model != null)
                {
                    IAppPackage pkg = model.FindAppPackage(job.AppPackageName);
                    if (pkg != null)
                    {
                        // For a package that exists at the same version, whose file is not ready
                        // yet, the job is queued without changing the record. A different version
                        // creates or updates the record first.
                        if (job.AppVersionCode == pkg.VersionCode)
                        {
                            if (pkg.IsFileReady)
                                return false;
                        }
                        else
                        {
                            IAppPackage newpkg = model.CreateOrUpdateAppPackage(
                                job.AppPackageName,
                                job.AppDisplayName,
                                job.AppVersionCode,
                                (int)job.FileSize, null, job.AppIcon,
                                job.FileUrl, null
                                );
                            if (newpkg == null)
                                return false; // create pkg failed, don't continue
                        }

                    }
                    else
                    {
                       IAppPackage newpkg = model.CreateAppPackage(
                            job.AppPackageName,
                            job.AppDisplayName,
                            job.AppVersionCode,
                            (int)job.FileSize, null, job.AppIcon,
                            job.FileUrl, null
                           );
                       if (newpkg == null)
                           return false; // create pkg failed, don't continue
                    }
                }
                _jobList.Add(job);
                // The job becomes DownloadPending and the worker is woken while the lock is still
                // held. JobScheduled is therefore raised on the caller's thread inside the lock.
                job.RunningState = AppJobRunningState.DownloadPending;
                _hasItemEvent.Set();
                OnJobScheduled(job);
                return true;
            }
        }

        public bool AbortJob(BackgroundAppJob job)
        {
            if (job == null)
                throw new ArgumentNullException("job to be deleted from scheduler cannot be null.");

            // For the running job, this only requests cancellation and returns true. JobCompleted
            // comes later from the worker thread, after DoDownloadWork returns as
            // InstallCompleted.
            if (job == _runningJob)
            {
                job.CancelAsync();
                return true;
            }

            lock (_jobList)
            {
                // A queued job is removed and completed as UserAborted right away, and
                // JobCompleted is raised on the caller's thread. Returns false if the job is
                // neither running nor queued.
                if (_jobList.Remove(job))
                {
                    job.LastError = AppJobError.UserAborted;
                    job.RunningState = AppJobRunningState.InstallCompleted;
                    OnJobCompleted(job);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool PauseJob(BackgroundAppJob job)
        {
            if (job == null)
                throw new ArgumentNullException("job to be paused from scheduler cannot be null.");

            // For the running job, this only requests a pause, and JobPaused comes later from the
            // worker. A queued job is removed from the queue and marked DownloadPaused
            // immediately, so it must be appended again to run.
            if (_runningJob == job)
            {
                job.PauseAsync();
                return true;
            }

            lock (_jobList)
            {
                if (_jobList.Remove(job))
                {
                    job.RunningState = AppJobRunningState.DownloadPaused;
                    OnJobPaused(job);                    
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public AppJobQueryResult QueryAppPackageJobState(string packageName)
        {
            lock (_jobList)
            {
                // Matches on package name only, looking first at the queue under the lock and then
                // at the running job. Paused or finished jobs are reported as AJQR_NotExists.
                if (_jobList.Exists((j) => { return j.AppPackageName == packageName; }))
                {
                    return AppJobQueryResult.AJQR_Downloading;
                }
            }

            if (_runningJob != null && _runningJob.AppPackageName == packageName)
            {
                return AppJobQueryResult.AJQR_Downloading;
            }

            return AppJobQueryResult.AJQR_NotExists;
        }
    }
}
