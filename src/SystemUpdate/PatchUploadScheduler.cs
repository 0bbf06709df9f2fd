/*
 * Queues patch upload jobs and runs them one at a time on a background thread that the constructor
 * starts. Callers add, pause or abort jobs under a lock on the job list. The thread takes jobs
 * from the front, calls DoUploadWork, and then raises JobCompleted or JobPaused depending on the
 * job's final RunningState. Three wait handles coordinate the two sides: one gates running, one
 * signals new items, and one marks that no job is executing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;

namespace Elvidor.SystemUpdate
{
    public class PatchUploadScheduler
    {
        /// <summary>
        /// Each raiser copies the event into a local first, so a handler removed on another thread
        /// between the null check and the call cannot cause a NullReferenceException.
        /// </summary>
        protected void OnJobScheduled(OtaJob job)
        {
            OtaJobEventHandler handler = JobScheduled;
            if (handler != null)
                handler(job);
        }

        protected void OnJobCompleted(OtaJob job)
        {
            OtaJobEventHandler handler = JobCompleted;
            if (handler != null)
                handler(job);
        }

        protected void OnJobPaused(OtaJob job)
        {
            OtaJobEventHandler handler = JobPaused;
            if (handler != null)
                handler(job);
        }

        /// <summary>
        /// Both manual events start set, meaning the scheduler is running and idle, so
        /// Suspend(true) right after construction does not block.
        /// </summary>
        public PatchUploadScheduler()
        {
            _logger = LogManager.GetLogger("OtaModule");
            _jobList = new List<OtaJob>();
            _runningJob = null;

            _hasItemEvent = new AutoResetEvent(false);
            _runningEvent = new ManualResetEvent(true);
            _noExecuteTaskEvent = new ManualResetEvent(true);

            _backgroundUploader = new Thread(UploadThreadFunc);
            _backgroundUploader.Name = "UploadThread";
            _backgroundUploader.IsBackground = true;
            _backgroundUploader.Start();
        }

        private void UploadThreadFunc()
        {
            try
            {
            WaitHandle[] handles = new WaitHandle[]{_runningEvent, _hasItemEvent};
            while (true)
            {
                OtaJob currentJob = null;
                _runningEvent.WaitOne();
                lock (_jobList)
                {
                    if (_jobList.Count > 0)
                    {
                        currentJob = _jobList[0];
                        _jobList.RemoveAt(0);
                    }
                    // Taking OtaJob.Empty from the queue ends the thread, and that job is never
                    // uploaded.
                    if (currentJob == (OtaJob)OtaJob.Empty) return;
                }

                if (currentJob == null)
                {
                    // When the queue is empty, this waits until the scheduler is running and
                    // AppendJob has signalled an item, so each Set wakes the loop once.
                    ManualResetEvent.WaitAll(handles);
                }
                else
                {
                    // This is checked again because Suspend may be called after the first wait,
                    // and the dequeued job then waits here before it starts.
                    _runningEvent.WaitOne();
                    // The event stays reset while the job runs, so Suspend(true) blocks until this
                    // upload ends.
                    _noExecuteTaskEvent.Reset();

                    currentJob.RunningState = OtaJobRunningState.UploadRunning;
                    _runningJob = currentJob;
                    currentJob.DoUploadWork();
                    _runningJob = null;

                    // Any other final state raises no event, even though the job has already left
                    // the queue.
                    if (currentJob.RunningState == OtaJobRunningState.UploadCompleted)
                        OnJobCompleted(currentJob);
                    else if (currentJob.RunningState == OtaJobRunningState.UploadPaused)
                        OnJobPaused(currentJob);

                    _noExecuteTaskEvent.Set();
                }
            }
            }
            catch (Exception e)
            {
                // If RethrowInGui returns false, the exception is rethrown and ends the upload
                // thread.
                if (!DispatchedException.RethrowInGui(e, null))
                    throw;
            }
        }

        /// <summary>
        /// Queued jobs come first in queue order, and the running job, if any, is added last; the
        /// list is new, so changing it leaves the queue untouched.
        /// </summary>
        public List<OtaJob> TakeSnapshot()
        {
            List<OtaJob> result = new List<OtaJob>();
            lock (_jobList)
            {
                result.AddRange(_jobList);
            }
            if (_runningJob != null)
                result.Add(_runningJob);
            return result;
        }

        public void Suspend(bool wait)
        {
            // WaitOne(0) only tests the event, so an already suspended scheduler returns at once,
            // even when wait is true.
            if (_runningEvent.WaitOne(0))
            {
                _runningEvent.Reset();
                if (wait)
                {
                    // With wait set, this returns only after any upload in progress finishes.
                    _noExecuteTaskEvent.WaitOne();
                }
            }
        }

        public void Resume()
        {
            _runningEvent.Set();
        }

        /// <summary>
        /// Returns false for a null job, a missing LocalFile, or a PatchName that is already
        /// running or queued. Accepted jobs enter in the UploadPaused state, and JobScheduled is
        /// raised while the list lock is held.
        /// </summary>
        public bool AppendJob(OtaJob job)
        {           
            if (job == null)
            {
                this._logger.Warn("job append to install scheduler cannot be null.");
                return false;
            }

            if (job.LocalFile == null || !System.IO.File.Exists(job.LocalFile))
            {
                this._logger.Warn("job append to install scheduler has invaild local file.");
                return false;
            }

            if (this._runningJob != null && this._runningJob.PatchName == job.PatchName)
                return false;

            lock (_jobList)
            {
                if (_jobList.Exists(j => j.PatchName == job.PatchName))
                    return false;

                job.RunningState = OtaJobRunningState.UploadPaused;
                _jobList.Add(job);
                _hasItemEvent.Set();
                OnJobScheduled(job);
                return true;
            }
        }

        /// <summary>
        /// Only queued jobs can be paused, and any other job returns false; a paused job leaves the
        /// queue and must be appended again to run.
        /// </summary>
        public bool PauseJob(OtaJob job)
        {   
            if (job == null)
            {
                throw new System.ArgumentNullException("job to be pause from install scheduler cannot be null.");
            }

            if (job == this._runningJob)
            {
                return false;
            }

            lock (_jobList)
            {
                if (_jobList.Remove(job))
                {
                    job.RunningState = OtaJobRunningState.UploadPaused;
                    OnJobPaused(job);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// For the running job this only requests cancellation, and the worker later raises
        /// whatever event its final state selects. A queued job is instead reported through
        /// JobCompleted with LastError set to UserAborted.
        /// </summary>
        public bool AbortJob(OtaJob job)
        {   
            if (job == null)
            {
                throw new System.ArgumentNullException("job to be abort from install scheduler cannot be null.");
            }

            //当然任务, 允许中断
            if (job == this._runningJob)
            {
                job.CancelAsync();
                return true;
            }

            lock (_jobList)
            {
                if (_jobList.Remove(job))
                {
                    job.LastError = OtaJobError.UserAborted;
                    job.RunningState = OtaJobRunningState.UploadCompleted;
                    OnJobCompleted(job);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public event OtaJobEventHandler JobScheduled;
        public event OtaJobEventHandler JobCompleted;
        public event OtaJobEventHandler JobPaused;

        private List<OtaJob> _jobList;
        private Thread _backgroundUploader;

        private AutoResetEvent _hasItemEvent;
        private ManualResetEvent _runningEvent;
        private ManualResetEvent _noExecuteTaskEvent;

        /// <summary>
        /// The field is volatile because the upload thread writes it and callers read it without
        /// the lock.
        /// </summary>
        private volatile OtaJob _runningJob;
        private ILog _logger; 
    }
}
