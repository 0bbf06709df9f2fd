/*
 * Runs queued OtaJob downloads one at a time on a background thread that the constructor starts.
 * AppendJob, AbortJob and PauseJob share _jobList with the worker under a Monitor lock, while the
 * job being executed sits outside the list in _runningJob. The worker takes jobs in FIFO order,
 * calls DoDownloadWork, and turns the job's resulting RunningState into a JobCompleted or
 * JobPaused notification. Suspend and Resume gate the worker through _runningEvent, and
 * _noExecuteTaskEvent lets Suspend wait until no job is mid-execution.
 */
namespace Elvidor.SystemUpdate
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using log4net;

    public class OtaDownloadScheduler
    {
        private OtaJobEventHandler JobScheduledEvent;
        private OtaJobEventHandler JobCompletedEvent;
        private OtaJobEventHandler JobPausedEvent;

        /// <summary>
        /// Subscribes without a lock: each accessor reads the current delegate, builds a combined
        /// or reduced copy, and publishes it with CompareExchange only if the field still holds the
        /// value read. If another thread changed the field in between, the loop retries with the
        /// newer value, so concurrent subscriptions are not lost.
        /// </summary>
        public event OtaJobEventHandler JobScheduled
        {
            add
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobScheduledEvent = this.JobScheduledEvent;
                do
                {
                    handler2 = jobScheduledEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Combine(handler2, value);
                    jobScheduledEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobScheduledEvent, handler3, handler2);
                }
                while (jobScheduledEvent != handler2);
            }

            remove
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobScheduledEvent = this.JobScheduledEvent;
                do
                {
                    handler2 = jobScheduledEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Remove(handler2, value);
                    jobScheduledEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobScheduledEvent, handler3, handler2);
                }
                while (jobScheduledEvent != handler2);
            }
        }


        /// <summary>
        /// Uses the same compare-and-swap subscription loop as JobScheduled, on the completion
        /// delegate.
        /// </summary>
        public event OtaJobEventHandler JobCompleted
        {
            add
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobCompletedEvent = this.JobCompletedEvent;
                do
                {
                    handler2 = jobCompletedEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Combine(handler2, value);
                    jobCompletedEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobCompletedEvent, handler3, handler2);
                }
                while (jobCompletedEvent != handler2);
            }

            remove
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobCompletedEvent = this.JobCompletedEvent;
                do
                {
                    handler2 = jobCompletedEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Remove(handler2, value);
                    jobCompletedEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobCompletedEvent, handler3, handler2);
                }
                while (jobCompletedEvent != handler2);
            }
        }


        /// <summary>
        /// Uses the same compare-and-swap subscription loop as JobScheduled, on the pause delegate.
        /// </summary>
        public event OtaJobEventHandler JobPaused
        {
            add
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobPausedEvent = this.JobPausedEvent;
                do
                {
                    handler2 = jobPausedEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Combine(handler2, value);
                    jobPausedEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobPausedEvent, handler3, handler2);
                }
                while (jobPausedEvent != handler2);
            }

            remove
            {
                OtaJobEventHandler handler2;
                OtaJobEventHandler jobPausedEvent = this.JobPausedEvent;
                do
                {
                    handler2 = jobPausedEvent;
                    OtaJobEventHandler handler3 = (OtaJobEventHandler)Delegate.Remove(handler2, value);
                    jobPausedEvent = Interlocked.CompareExchange<OtaJobEventHandler>(ref this.JobPausedEvent, handler3, handler2);
                }
                while (jobPausedEvent != handler2);
            }
        }

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe between the null check and
        /// the call cannot leave a null to invoke. Handlers run on the thread that calls AppendJob,
        /// while it still holds the list lock.
        /// </summary>
        protected void OnJobScheduled(OtaJob job)
        {
            OtaJobEventHandler jobScheduledEvent = this.JobScheduledEvent;
            if (jobScheduledEvent != null)
            {
                jobScheduledEvent(job);
            }
        }

        /// <summary>
        /// Raised on the worker thread after a download, and on the caller's thread inside the list
        /// lock when AbortJob removes a queued job.
        /// </summary>
        protected void OnJobCompleted(OtaJob job)
        {
            OtaJobEventHandler jobCompletedEvent = this.JobCompletedEvent;
            if (jobCompletedEvent != null)
            {
                jobCompletedEvent(job);
            }
        }

        protected void OnJobPaused(OtaJob job)
        {
            OtaJobEventHandler jobPausedEvent = this.JobPausedEvent;
            if (jobPausedEvent != null)
            {
                jobPausedEvent(job);
            }
        }

        private ILog _logger;

        private List<OtaJob> _jobList;
        private Thread _backgroundWorker;
        /// <summary>
        /// Set by each AppendJob and consumed by the worker only while its queue is empty.
        /// </summary>
        private AutoResetEvent _hasItemEvent;
        /// <summary>
        /// Set means the worker may start jobs; it starts set, Suspend clears it and Resume sets it
        /// again.
        /// </summary>
        private ManualResetEvent _runningEvent;
        /// <summary>
        /// Cleared while a job executes and set afterwards; it starts set because nothing runs at
        /// construction.
        /// </summary>
        private ManualResetEvent _noExecuteTaskEvent;
        /// <summary>
        /// Holds the job inside DoDownloadWork, or null. It is volatile because other threads read
        /// it without the list lock.
        /// </summary>
        private volatile OtaJob _runningJob;

        public OtaDownloadScheduler()
        {
            this._logger = LogManager.GetLogger("OtaModule");
            this._jobList = new List<OtaJob>();
            this._runningJob = null;
            this._hasItemEvent = new AutoResetEvent(false);
            this._runningEvent = new ManualResetEvent(true);
            this._noExecuteTaskEvent = new ManualResetEvent(true);
            this._backgroundWorker = new Thread(new ThreadStart(this.DownloadThreadFunc));
            this._backgroundWorker.Name = "DownloadThread";
            this._backgroundWorker.IsBackground = true;
            this._backgroundWorker.Start();
        }


        private void DownloadThreadFunc()
        {
            try
            {
                // WaitAll on this pair returns only when the scheduler is running and an item was
                // signaled, and it consumes the auto-reset item signal only then.
                WaitHandle[] waitHandleArray = new WaitHandle[] { this._runningEvent, this._hasItemEvent };

                while (true)
                {
                    bool lockTaken = false;
                    OtaJob job = null;
                    this._runningEvent.WaitOne();
                    try
                    {
                        Monitor.Enter(this._jobList, ref lockTaken);
                        if (this._jobList.Count > 0)
                        {
                            job = this._jobList[0];
                            this._jobList.RemoveAt(0);
                        }
                        // Dequeuing the shared OtaJob.Empty instance ends the worker thread; the
                        // finally block still releases the lock.
                        if (object.ReferenceEquals(job, OtaJob.Empty))
                        {
                            return;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(this._jobList);
                        }
                    }
                    if (job != null)
                    {
                        // A second check makes a Suspend issued between dequeuing a job and
                        // starting it hold that job until Resume.
                        this._runningEvent.WaitOne();
                        this._noExecuteTaskEvent.Reset();
                        job.RunningState = OtaJobRunningState.DownloadRunning;


                        // Publishing the job lets TakeSnapshot report it and lets AbortJob or
                        // PauseJob signal it instead of searching the list.
                        this._runningJob = job;
                        job.DoDownloadWork();
                        this._runningJob = null;


                        // DoDownloadWork reports failures and aborts as DownloadCompleted with a
                        // LastError, so both raise JobCompleted; only a pause yields
                        // DownloadPaused.
                        if (job.RunningState == OtaJobRunningState.DownloadCompleted || job.RunningState == OtaJobRunningState.UploadPending)
                        {
                            this.OnJobCompleted(job);
                        }
                        else if (job.RunningState == OtaJobRunningState.DownloadPaused)
                        {
                            this.OnJobPaused(job);
                        }
                        else
                        {
                            // Any other state leaves the loop through the outer catch.
                            throw new InvalidOperationException("Unexpect job state in download scheduler:" + job.RunningState.ToString());
                        }
                        this._noExecuteTaskEvent.Set();
                    }
                    else
                    {
                        // This point is reached only on an empty list. The auto-reset signal stays
                        // set until it is consumed, so appends made during a download still wake
                        // this wait. For example, three appends during a download leave one
                        // signal: the worker runs all three jobs, then consumes the signal on the
                        // empty list, loops once more and blocks.
                        WaitHandle.WaitAll(waitHandleArray);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown on this thread only when RethrowInGui returns false.
                if (!DispatchedException.RethrowInGui(ex, null))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a new list that callers may iterate freely. Queued jobs come first in queue
        /// order, and the running job comes last; for example, queue [B, C] while A downloads gives
        /// [B, C, A].
        /// </summary>
        public List<OtaJob> TakeSnapshot()
        {
            List<OtaJob> list = new List<OtaJob>();
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._jobList, ref lockTaken);
                list.AddRange(this._jobList);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._jobList);
                }
            }
            if (this._runningJob != null)
            {
                list.Add(this._runningJob);
            }
            return list;
        }

        public void Suspend(bool wait)
        {
            // The zero-timeout WaitOne tests the signal without blocking. Suspending an already
            // suspended scheduler returns at once, even when wait is true. Suspend does not stop a
            // download in progress: it keeps the next job from starting, and with wait true it
            // blocks until the current job returns.
            if (this._runningEvent.WaitOne(0))
            {
                this._runningEvent.Reset();
                if (wait)
                {
                    this._noExecuteTaskEvent.WaitOne();
                }
            }
        }

        public void Resume()
        {
            this._runningEvent.Set();
        }

        /// <summary>
        /// Returns false when the job's PatchName or its FileUrl matches the running job or any
        /// queued job; a match on either field is enough. Example: with "p1" from url U queued, a
        /// job named "p2" from U is refused.
        /// </summary>
        public bool AppendJob(OtaJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job to be append to scheduler cannot be null.");
            }

            // Read once into a local, because the worker may clear _runningJob concurrently.
            var rj = this._runningJob;
            if (rj != null)
            {
                if (rj.PatchName == job.PatchName || rj.FileUrl == job.FileUrl)
                {
                    return false;
                }
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._jobList, ref lockTaken);
                if (this._jobList.Exists(j => j.PatchName == job.PatchName || j.FileUrl == job.FileUrl))
                {
                    return false;
                }
                this._jobList.Add(job);
                // The state, the signal and the event are all set under the lock, so the worker
                // cannot dequeue the job before it is marked DownloadPending.
                job.RunningState = OtaJobRunningState.DownloadPending;
                this._hasItemEvent.Set();
                this.OnJobScheduled(job);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._jobList);
                }
            }
            return true;
        }

        /// <summary>
        /// For the running job this only requests cancellation and returns true; the worker raises
        /// JobCompleted when DoDownloadWork returns. A queued job is finished here. A job that is
        /// in neither place gives false.
        /// </summary>
        public bool AbortJob(OtaJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job to be deleted from scheduler cannot be null.");
            }
            if (object.ReferenceEquals(job, this._runningJob))
            {
                job.CancelAsync();
                return true;
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._jobList, ref lockTaken);

                if (this._jobList.Remove(job))
                {
                    // These values match what DoDownloadWork sets when a running job is cancelled,
                    // so listeners see one outcome either way.
                    job.LastError = OtaJobError.UserAborted;
                    job.RunningState = OtaJobRunningState.DownloadCompleted;
                    this.OnJobCompleted(job);
                    return true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._jobList);
                }
            }
            return false;
        }

        public bool PauseJob(OtaJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job to be paused from scheduler cannot be null.");
            }
            // For the running job this sets the pause request, and the worker raises JobPaused
            // once the download returns as DownloadPaused. A queued job is dropped from the queue
            // here, so continuing it needs another AppendJob, which marks it DownloadPending
            // again.
            if (this._runningJob == job)
            {
                job.PauseAsync();
                return true;
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this._jobList, ref lockTaken);
                if (this._jobList.Remove(job))
                {
                    job.RunningState = OtaJobRunningState.DownloadPaused;
                    this.OnJobPaused(job);
                    return true;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this._jobList);
                }
            }
            return false;
        }
    }

}
