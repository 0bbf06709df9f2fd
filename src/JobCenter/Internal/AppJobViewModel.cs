/*
 * Shows the job model's app jobs as an observable list for a view, keeps the count, empty and
 * selection flags in step with that list, and passes the view's commands on to the job model. The
 * constructor takes a snapshot of the jobs and subscribes to three things: each job's
 * PropertyChanged, the model's scheduled and removed events, and the connection manager's lost and
 * established events. CancelSubscribes detaches all of these. Scheduled and removed jobs are
 * applied to the list on the UI dispatcher, and the flags are then recomputed. When the connection
 * is lost, jobs that installed with no error are dropped; when a different device connects, every
 * job is dropped.
 */
using System;
using System.Collections.Generic;
using Elvidor.Business;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Elvidor.Phone;
using System.Windows;

namespace Elvidor.JobCenter.Internal
{
    /// <summary>
    /// 单个的界面使用模型类，针对某个特定的界面导出特有的功能和接口
    /// </summary>
    public class AppJobViewModel : Elvidor.Business.ModelBase
    {
        /// <summary>
        /// The properties below change these fields only through private setters, which raise
        /// PropertyChanged only when the value really differs. The constructor writes the fields
        /// directly, so construction raises no notifications.
        /// </summary>
        private int _totalJobCount;
        private bool _isContainsJob;
        private bool _isAllJobsSelected;
        private bool _isAnyJobsSelected;
        private ObservableCollection<IAppJob> _showedJobList;
        private bool _disposed;

        /// <summary>
        /// 获取所有任务的数量。
        /// </summary>
        public int TotalJobCount
        {
            get
            {
                return _totalJobCount;
            }
            private set
            {
                if( _totalJobCount != value )
                {
                    _totalJobCount = value;
                    RaisePropertyChanged("TotalJobCount");
                }
            }
        }

        /// <summary>
        /// 获取是否包含有任何任务。指示视图界面是否应该显示空白状态。
        /// </summary>
        public bool IsContainsJob
        {
            get
            {
                return _isContainsJob;
            }
            private set
            {
                if( _isContainsJob != value )
                {
                    _isContainsJob = value;
                    RaisePropertyChanged("IsContainsJob");
                }
            }
        }

        /// <summary>
        /// 获取是否选中所有任务。
        /// </summary>
        public bool IsAllJobsSelected
        {
            get
            {
                return _isAllJobsSelected;
            }
            private set
            {
                if( _isAllJobsSelected != value )
                {
                    _isAllJobsSelected = value;
                    RaisePropertyChanged("IsAllJobsSelected");
                }
            }
        }

        /// <summary>
        /// 用于指示是否有任何任务被界面选中了
        /// </summary>
        public bool IsAnyJobsSelected
        {
            get
            {
                return _isAnyJobsSelected;
            }
            private set
            {
                if( _isAnyJobsSelected != value )
                {
                    _isAnyJobsSelected = value;
                    RaisePropertyChanged("IsAnyJobsSelected");
                }
            }
        }

        /// <summary>
        /// 界面上绑定的任务列表。
        /// </summary>
        public ObservableCollection<IAppJob> JobList
        {
            get
            {
                return _showedJobList;
            }
        }

        /// <summary>
        /// Holds the IMEI of the device seen at the last established connection. It stays empty
        /// until the first connection and is compared with later connections to detect a device
        /// switch.
        /// </summary>
        string IMEI = string.Empty;

        public AppJobViewModel()
        {
            // The concrete JobModel is required here. If JobSubject is null or is another
            // IJobModel implementation, construction fails with
            // InvalidOperationException("SystemHalting").
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm == null )
            {
                throw new InvalidOperationException("SystemHalting");
            }

            List<IAppJob> jobs = jm.GetAppJobSnapshot();
            _totalJobCount = jobs.Count;
            _isContainsJob = jobs.Count > 0;
            _isAllJobsSelected = false;
            _isAnyJobsSelected = false;
            _showedJobList = new ObservableCollection<IAppJob>();

            int selectedCount = 0;
            jobs.ForEach( j =>
            {
                // Every job is cast to AppJob, so a job of another IAppJob type throws
                // InvalidCastException and aborts construction.
                AppJob aJob = (AppJob)j;
                if( aJob.IsSelected )
                {
                    ++selectedCount;
                }
                // This handler lets selection changes refresh the flags. It is detached again in
                // OnAppJobRemoved and CancelSubscribes.
                aJob.PropertyChanged += OnJobPropertyChanged;
                _showedJobList.Add( aJob );
            } );
            
            // All-selected needs at least one selected job. With 3 jobs and 3 selected, both flags
            // are true; with 3 jobs and 1 selected, only IsAnyJobsSelected is true; with 0 jobs,
            // both are false.
            _isAllJobsSelected = selectedCount == jobs.Count && selectedCount > 0;
            _isAnyJobsSelected = selectedCount > 0;

            jm.AppJobScheduled += OnAppJobScheduled;
            jm.AppJobRemoved += OnAppJobRemoved;

            IConnectionManager conn = PhoneModuleInterface.ConnectionManager;
            if (conn != null)
            {
                // These are fresh delegate instances, yet the -= in CancelSubscribes still removes
                // them, because delegate equality compares target and method.
                conn.ConnectionLosed += new Action<ConnectionDeviceAbstract>(OnConnectionLosed);
                conn.ConnectionEstablished += new Action<ConnectionDeviceAbstract>(pb_ConnectionEstablished);
            }
        }

        /// <summary>
        /// The job handler is detached at once on the raising thread. Removing the job from the
        /// bound collection is queued to the UI dispatcher, because a WPF-bound
        /// ObservableCollection must be changed on its dispatcher thread.
        /// </summary>
        private void OnAppJobRemoved( IAppJob job )
        {
            AppJob aJob = (AppJob)job;
            aJob.PropertyChanged -= OnJobPropertyChanged;

            Application.Current.Dispatcher.BeginInvoke( (Action)( () =>
            {
                _showedJobList.Remove( (IAppJob)aJob );

                // The total is recounted from the collection rather than decremented, so it always
                // matches the list after the removal.
                TotalJobCount = _showedJobList.Count;
                IsContainsJob = TotalJobCount > 0;
                UpdateSelectionState();
            } ) );
        }

        /// <summary>
        /// Unlike removal, both the Add and the PropertyChanged subscription happen inside the
        /// dispatched call, so the new job is not watched until the UI thread runs it.
        /// </summary>
        private void OnAppJobScheduled( IAppJob job )
        {
            Application.Current.Dispatcher.BeginInvoke( (Action)( () =>
            {
                _showedJobList.Add( job );
                AppJob aJob = (AppJob)job;
                aJob.PropertyChanged += OnJobPropertyChanged;

                TotalJobCount = _showedJobList.Count;
                IsContainsJob = TotalJobCount > 0;
                UpdateSelectionState();
            } ) );
        }

        /// <summary>
        /// The _disposed guard makes a second Dispose do nothing. The disposing argument is not
        /// consulted, so both paths only cancel subscriptions.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( _disposed )
            {
                return;
            }

            CancelSubscribes();
            _disposed = true;
        }

        /// <summary>
        /// This is public so callers can detach without disposing. It reads JobSubject as
        /// IJobModel, so it detaches even when the subject is not a JobModel.
        /// </summary>
        public override void CancelSubscribes()
        {
            IJobModel jm = JobModuleInterface.JobSubject;
            if( jm != null )
            {
                jm.AppJobScheduled -= OnAppJobScheduled;
                jm.AppJobRemoved -= OnAppJobRemoved;
            }
            IConnectionManager conn = PhoneModuleInterface.ConnectionManager;
            if( conn != null )
            {
                conn.ConnectionLosed -= new Action<ConnectionDeviceAbstract>(OnConnectionLosed);
                conn.ConnectionEstablished -= new Action<ConnectionDeviceAbstract>(pb_ConnectionEstablished);
            }
            // Handlers are detached from every job still listed, but the collection itself is left
            // intact.
            foreach( var job in _showedJobList)
            {
                ((AppJob)job).PropertyChanged -= OnJobPropertyChanged;
            }
        }

        /// <summary>
        /// Each job that reports the IsSelected change through PropertyChanged triggers
        /// UpdateSelectionState, so the flags are recounted once per changed job.
        /// </summary>
        public void CommandSelectAll( bool selected )
        {
            foreach( AppJob job in _showedJobList )
            {
                job.IsSelected = selected;
            }
        }

        /// <summary>
        /// This and the other Command methods forward to JobModel and silently do nothing when
        /// JobSubject is not a JobModel.
        /// </summary>
        public void CommandDelete( IAppJob job )
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.DeleteSingleJob( job );
            }
        }

        public void CommandResume( IAppJob job )
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.ResumeSingleJob( job );
            }
        }

        public void CommandPause( IAppJob job )
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.PauseSingleJob( job );
            }
        }

        public void CommandRetry( IAppJob job )
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.RetrySingleJob( job );
            }
        }

        /// <summary>
        /// The Selected variants take no job list; they act on whatever selection the model itself
        /// tracks.
        /// </summary>
        public void CommandResumeSelected()
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.ResumeSelectedJobs();
            }
        }

        public void CommandPauseSelected()
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.PauseSelectedJobs();
            }
        }

        public void CommandDeleteSelected()
        {
            JobModel jm = JobModuleInterface.JobSubject as JobModel;
            if( jm != null )
            {
                jm.DeleteSelectedJobs();
            }
        }

        /// <summary>
        /// Only an IsSelected change triggers a recount; changes to other properties are ignored.
        /// </summary>
        private void OnJobPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            AppJob aJob = (AppJob)sender;
            if( e.PropertyName == "IsSelected" )
            {
                UpdateSelectionState();
            }
        }

        /// <summary>
        /// Rescans the whole list on every call and applies the same all/any rule as the
        /// constructor.
        /// </summary>
        private void UpdateSelectionState()
        {
            int selectedCount = 0;

            foreach( var job in _showedJobList )
            {
                if( job.IsSelected )
                    ++selectedCount;
            }

            IsAllJobsSelected = selectedCount == _showedJobList.Count && selectedCount > 0;
            IsAnyJobsSelected = selectedCount > 0;
        }

        /// <summary>
        /// Walks the list backwards and queues, on the UI dispatcher, the removal and model
        /// deletion of each job that is InstallCompleted with NoError. Failed or aborted completed
        /// jobs stay. Each lambda captures its own job, because the variable is declared inside the
        /// loop.
        /// </summary>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            if (_showedJobList != null)
            {
                for (int i = _showedJobList.Count - 1; i >= 0;--i )
                {
                    IAppJob job = _showedJobList[i];
                    if (job.RunningState == AppJobRunningState.InstallCompleted && job.LastError == AppJobError.NoError)
                    {
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            _showedJobList.Remove((IAppJob)job);
                            IJobModel jm = JobModuleInterface.JobSubject;
                            jm.DeleteSingleJob(job);
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// The first call, while IMEI is empty, only records the opened connection's IMEI and
        /// returns, leaving the jobs untouched. Later calls compare IMEIs: the same device changes
        /// nothing, while a different device queues every listed job for removal and deletion.
        /// </summary>
        private void pb_ConnectionEstablished(ConnectionDeviceAbstract obj)
        {
            try
            {
                if (IMEI == null || IMEI == string.Empty)
                {
                    IPhoneConnection device = PhoneModuleInterface.GetOpenedConnection();
                    if (device != null)
                    {
                        IMEI = device.IMEI;
                        return;
                    }
                }
                
                if(_showedJobList != null) 
                {
                    IPhoneConnection openedConn = PhoneModuleInterface.GetOpenedConnection();
                    if (openedConn != null && IMEI != openedConn.IMEI)
                    {
                        IJobModel jm = JobModuleInterface.JobSubject;
                        if (jm != null)
                        {
                            for (int i = _showedJobList.Count - 1; i >= 0; --i)
                            {
                                IAppJob job = _showedJobList[i];
                                // Each queued removal catches its own exceptions; RecordException
                                // returning false rethrows the exception on the UI thread.
                                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                                {
                                    try
                                    {
                                        _showedJobList.Remove((IAppJob)job);
                                        jm.DeleteSingleJob(job);
                                    }
                                    catch (Exception exception)
                                    {
                                        if (!DispatchedException.RecordException(exception, "Remove job internal"))
                                            throw;
                                    }
                                }));
                            }
                        }
                        // The IMEI is updated immediately, before the queued removals run on the
                        // dispatcher.
                        IMEI = openedConn.IMEI;
                    }
                }
            }
            catch (Exception exec)
            {
                // Failures in the synchronous part are recorded under "Remove job" and rethrown
                // only when RecordException returns false.
                if (!DispatchedException.RecordException(exec, "Remove job"))
                    throw;
            }
        }
    }
}
