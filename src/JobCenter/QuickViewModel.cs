/*
 * Keeps counts of unfinished app jobs for the quick view and recomputes them from a fresh
 * job-model snapshot whenever the job model raises a job event. Each count is a property that
 * raises PropertyChanged only when its value actually changes. Setup and recounting go through
 * JobModuleInterface.JobSubject, so they depend on the job model being present.
 */
namespace Elvidor.JobCenter
{
    using Business;

    /// <summary>
    /// 快览Model
    /// </summary>
    public class QuickViewModel : EntityModelBase
    {
        private bool _hasPendingJobs;
        private bool _hasPendingDownloadJobs;
        private int _pendingAppJobCounter;

        public QuickViewModel()
        {
        }

        ~QuickViewModel()
        {
            DisposeInternal(false);
        }

        public override void SetupEventHandler()
        {
            // The counts are computed once before subscribing, so the properties are right even if
            // no event follows.
            UpdateJobCounter();
            var subject = JobModuleInterface.JobSubject;
            subject.AppJobScheduled += OnAppJobChanged;
            subject.AppJobRetryed += OnAppJobChanged;
            subject.AppJobResumed += OnAppJobChanged;
            subject.AppJobCompleted += OnAppJobChanged;
            subject.AppJobPaused += OnAppJobChanged;
            subject.AppJobRemoved += OnAppJobChanged;
            subject.AppJobDownloadSucceed += OnAppJobChanged;
        }

        protected override void UnsetupEventHandler()
        {
            var subject = JobModuleInterface.JobSubject;
            // JobSubject is null before initialization and after the job model has been torn down,
            // and then there is nothing to detach.
            if (subject != null)
            {
                subject.AppJobScheduled -= OnAppJobChanged;
                subject.AppJobRetryed -= OnAppJobChanged;
                subject.AppJobResumed -= OnAppJobChanged;
                subject.AppJobCompleted -= OnAppJobChanged;
                subject.AppJobPaused -= OnAppJobChanged;
                subject.AppJobRemoved -= OnAppJobChanged;
                subject.AppJobDownloadSucceed -= OnAppJobChanged;
            }
        }

        private void UpdateJobCounter()
        {
            int jobCounter = 0;
            int downloadJobCounter = 0;
            var model = JobModuleInterface.JobSubject;
            if (model == null)
            {
                return;
            }
            var snapshot = model.GetAppJobSnapshot();
            foreach (var job in snapshot)
            {
                // Example: the states InstallCompleted, DownloadRunning and InstallPending give
                // PendingJobCount 2, HasPendingJobs true and HasPendingDownloadJobs true, because
                // download jobs count in both totals.
                if (job.RunningState != AppJobRunningState.InstallCompleted)
                {
                    if (job.RunningState == AppJobRunningState.DownloadPending || 
                        job.RunningState == AppJobRunningState.DownloadRunning)
                    {
                        downloadJobCounter++;
                    }
                    jobCounter++;
                }
            }
            PendingJobCount = jobCounter;
            HasPendingJobs = (jobCounter > 0);
            HasPendingDownloadJobs = (downloadJobCounter > 0);
        }

        private void OnAppJobChanged(IAppJob job)
        {
            // The job argument is ignored, and every event triggers a full recount.
            UpdateJobCounter();
        }

        /// <summary>
        /// 未完成的应用的任务数量
        /// </summary>
        public int PendingJobCount
        {
            get { return _pendingAppJobCounter; }
            private set
            {
                // Equal values are skipped, so bindings are not notified when nothing changed.
                if (value != _pendingAppJobCounter)
                {
                    _pendingAppJobCounter = value;
                    RaisePropertyChanged("PendingJobCount");
                }
            }
        }

        /// <summary>
        /// 有等待完成的应用的任务
        /// </summary>
        public bool HasPendingJobs
        {
            get { return _hasPendingJobs; }
            private set
            {
                if (value != _hasPendingJobs)
                {
                    _hasPendingJobs = value;
                    RaisePropertyChanged("HasPendingJobs");
                }
            }
        }

        /// <summary>
        /// 有等待或正在下载的应用的任务
        /// </summary>
        public bool HasPendingDownloadJobs
        {
            get { return _hasPendingDownloadJobs; }
            private set
            {
                if (value != _hasPendingDownloadJobs)
                {
                    _hasPendingDownloadJobs = value;
                    RaisePropertyChanged("HasPendingDownloadJobs");
                }
            }
        }
    }
}
