/*
 * Runs download jobs one at a time on a dedicated background thread, taking them in FIFO order
 * from a list guarded by lock(_jobList). AppendJob queues a job and rejects duplicates by package
 * name or URL. AbortJob and PauseJob either signal the running job or pull a pending one out of
 * the queue, and the three events report scheduling, completion and pausing. _runningEvent gates
 * the worker for Suspend and Resume, and _hasItemEvent wakes it when work arrives.
 * _noExecuteTaskEvent is reset while a job executes so Suspend(true) can wait for that job.
 * Dequeuing AppJob.Empty ends the thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using log4net;

namespace Elvidor.JobCenter.Internal
{
    /// <summary>
    /// 文件下载任务调度类。负责具体任务的处理实际工作过程。
    /// </summary>
    public class DownloadJobScheduler
    {
        // 应用任务创建事件.
        public event AppJobEventHandler JobScheduled;

        // 应用任务完成事件.
        public event AppJobEventHandler JobCompleted;

        // 应用任务暂停事件.
        public event AppJobEventHandler JobPaused;

        // 任务引发的事件实际分发过程.
        protected void OnJobScheduled( AppJob job )
        {
            // The delegate is copied into a local before the null check, so a handler
            // unsubscribing on another thread cannot cause a null invocation. Handlers run on the
            // calling thread: the worker for loop results, and the caller for Append, Abort and
            // Pause, inside the lock.
            AppJobEventHandler handler = JobScheduled;
            if( handler != null )
            {
                handler( job );
            }
        }

        protected void OnJobCompleted( AppJob job )
        {
            AppJobEventHandler handler = JobCompleted;
            if( handler != null )
            {
                handler( job );
            }
        }

        protected void OnJobPaused( AppJob job )
        {
            AppJobEventHandler handler = JobPaused;
            if( handler != null )
            {
                handler( job );
            }
        }

        // 挂起的任务队列。
        private List<AppJob> _jobList;

        // 下载线程。
        private Thread _backgroundWorker;
        /// <summary>
        /// Auto-reset, so each Set releases a single wait of the worker.
        /// </summary>
        private AutoResetEvent _hasItemEvent;

        /// <summary>
        /// Starts signalled, meaning not suspended; Suspend resets it and Resume sets it.
        /// </summary>
        private ManualResetEvent _runningEvent;
        /// <summary>
        /// Starts signalled, meaning no job is executing.
        /// </summary>
        private ManualResetEvent _noExecuteTaskEvent;

        // 当前正在工作的任务对象
        private volatile AppJob _runningJob;

        private ILog _logger;

        /// <summary>
        /// The worker starts inside the constructor; IsBackground stops it from keeping the process
        /// alive.
        /// </summary>
        public DownloadJobScheduler()
        {
            _logger = log4net.LogManager.GetLogger( "JobModule" );
            _jobList = new List<AppJob>();
            _runningJob = null;

            _hasItemEvent = new AutoResetEvent( false );
            _runningEvent = new ManualResetEvent( true );
            _noExecuteTaskEvent = new ManualResetEvent( true );

            _backgroundWorker = new Thread( DownloadThreadFunc );
            _backgroundWorker.Name = "DownloadThread";
            _backgroundWorker.IsBackground = true;
            _backgroundWorker.Start();
        }

        /// <summary>
        /// 下载管理器的工作线程方法。
        /// </summary>
        private void DownloadThreadFunc()
        {
            try
            {
                WaitHandle[] signals =
                {
                    _runningEvent,
                    _hasItemEvent
                };

                for( ; ; )
                {
                    AppJob job = null;
                    _runningEvent.WaitOne();
                    lock( _jobList )
                    {
                        if( _jobList.Count > 0 )
                        {
                            job = _jobList[0];
                            _jobList.RemoveAt( 0 );
                        }

                        // AppJob.Empty acts as a stop marker: once it is dequeued, the worker
                        // returns and the thread ends.
                        if( job == AppJob.Empty )
                        {
                            return;
                        }
                    }

                    // With an empty queue, WaitAll needs the scheduler to be running and an item
                    // signal at the same time. The loop then returns to recheck the queue.
                    if( job == null )
                    {
                        // 没有可供下载的任务时，等待任务到达。
                        WaitHandle.WaitAll( signals );
                    }
                    else
                    {
                        // 在编脚本或其它需要线程阻塞操作的环境下，确保下次能顺利继续执行受阻阻塞。
                        _runningEvent.WaitOne();

                        // 重置事件，使得其它线程挂起操作可以知道该任务已经进入无法接受挂起操作的阶段了。
                        _noExecuteTaskEvent.Reset();

                        // 此处不是多线程同步过程，设置任务状态。
                        job.RunningState = AppJobRunningState.DownloadRunning;
                        // _runningJob is set only around DoDownloadWork. Only in this window do
                        // TakeSnapshot, AppendJob, AbortJob and PauseJob see the job as running.
                        _runningJob = job;
                        job.DoDownloadWork();
                        _runningJob = null;
                        // The state after the work selects the event: InstallCompleted or
                        // InstallPending raises JobCompleted, and DownloadPaused raises JobPaused.
                        // Any other state throws, which leaves the loop through the outer catch
                        // and ends the worker.
                        if ((job.RunningState == AppJobRunningState.InstallCompleted) || (job.RunningState == AppJobRunningState.InstallPending))
                        {
                            OnJobCompleted(job);
                        }
                        else if (job.RunningState == AppJobRunningState.DownloadPaused)
                        {
                            OnJobPaused(job);
                        }
                        else
                        {
                            throw new InvalidOperationException("Unexpect job state in download scheduler:" + job.RunningState);
                        }

                        // 已经允许执行挂起，但该任务已经允许完成了。
                        _noExecuteTaskEvent.Set();
                    }
                }
            }
            catch( Exception e )
            {
                // If RethrowInGui returns false, the exception is rethrown on the download thread.
                if (!DispatchedException.RethrowInGui(e, null))
                    throw;
            }
        }

        /// <summary>
        /// 获取内部列表的快照，用于内部接口代理的转发。
        /// </summary>
        /// <returns>包含有当前任务快照的列表。</returns>
        public List<AppJob> TakeSnapshot()
        {
            // Pending jobs are copied under the lock in FIFO order, and the running job is
            // appended last.
            List<AppJob> realJobList = new List<AppJob>();
            lock( _jobList )
            {
                realJobList.AddRange( _jobList );
            }
            if( _runningJob != null )
            {
                realJobList.Add( _runningJob );
            }
            return realJobList;
        }

        /// <summary>
        /// 挂起当前正在做的下载任务。
        /// </summary>
        /// <param name="wait"></param>
        public void Suspend( bool wait )
        {
            // WaitOne(0) tests the event without blocking, so Suspend acts only when the scheduler
            // is running and repeated calls do nothing. It never interrupts the current job. With
            // wait true, it blocks until that job finishes, or returns at once when the worker is
            // idle.
            if( _runningEvent.WaitOne( 0 ) )
            {
                _runningEvent.Reset();
                if( wait )
                {
                    _noExecuteTaskEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// 恢复当前正在做的下载任务。
        /// </summary>
        public void Resume()
        {
            _runningEvent.Set();
        }

        /// <summary>
        /// 给下载管理器任务队列中添加一个任务。
        /// </summary>
        /// <param name="job">添加的任务对象。</param>
        /// <returns>如果成功添加任务则返回true，否则为false。</returns>
        public bool AppendJob(AppJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job to be append to scheduler cannot be null.");
            }

            // 假定任务没有重复，再进行一次检查。
            if (_runningJob != null)
            {
                if (_runningJob.AppPackageName == job.AppPackageName || _runningJob.FileUrl == job.FileUrl)
                {
                    return false;
                }
            }

            lock (_jobList)
            {
                // 假定任务没有重复，再进行一次检查。
                if (_jobList.Exists(j => j.AppPackageName == job.AppPackageName || j.FileUrl == job.FileUrl))
                {
                    return false;
                }

                _jobList.Add( job );
                // The state change, the wake-up and JobScheduled all happen while the lock is
                // held.
                job.RunningState = AppJobRunningState.DownloadPending;
                _hasItemEvent.Set();
                OnJobScheduled( job );
                return true;
            }
        }

        /// <summary>
        /// 中断一个任务（从下载调度队列中删除任务本身）。
        /// </summary>
        /// <param name="job">被中断的任务。</param>
        /// <returns>任务的中断是否成功。</returns>
        public bool AbortJob( AppJob job )
        {
            if( job == null )
            {
                throw new ArgumentNullException( "job to be deleted from scheduler cannot be null." );
            }

            // 假定该任务是当前正在运行的那个，将会是一个取消操作。
            if( job == _runningJob )
            {
                job.CancelAsync();
                return true;
            }
            else
            {
                lock( _jobList )
                {
                    // A pending job is marked UserAborted and InstallCompleted, and JobCompleted
                    // is raised for it. False means the job was neither running nor queued.
                    if (_jobList.Remove(job))
                    {
                        job.LastError = AppJobError.UserAborted;
                        job.RunningState = AppJobRunningState.InstallCompleted;
                        OnJobCompleted(job);
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// 暂停一个任务。
        /// </summary>
        /// <param name="job">被暂停的任务。</param>
        /// <returns>任务的暂停是否成功。</returns>
        /// <remarks>本方法当前提供同步操作模式的实现。发生异常、详细信息可以从IAppJob对象的LastError属性查询。</remarks>
        /// <warn>该方法的调用可能是异步的，也可能会阻塞。</warn>
        public bool PauseJob( AppJob job )
        {
            if( job == null )
            {
                throw new ArgumentNullException( "job to be paused from scheduler cannot be null." );
            }

            // 假定暂停的任务就是当前下载的任务
            if( _runningJob == job )
            {
                // The worker raises JobPaused later, once DoDownloadWork returns in the
                // DownloadPaused state.
                job.PauseAsync();
                return true;
            }
            else
            {
                lock( _jobList )
                {
                    if (_jobList.Remove( job ))
                    {
                        job.RunningState = AppJobRunningState.DownloadPaused;
                        OnJobPaused( job );
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Pending and running jobs both report AJQR_Downloading. The queue is checked under the
        /// lock first, then the running job.
        /// </summary>
        public AppJobQueryResult QueryAppPackageJobState( string packageName )
        {
            lock (_jobList)
            {
                if ( _jobList.Exists( j => j.AppPackageName == packageName ) )
                {
                    return AppJobQueryResult.AJQR_Downloading;
                }
            }

            if( _runningJob != null && _runningJob.AppPackageName == packageName )
            {
                return AppJobQueryResult.AJQR_Downloading;
            }

            return AppJobQueryResult.AJQR_NotExists;
        }
    }
}
