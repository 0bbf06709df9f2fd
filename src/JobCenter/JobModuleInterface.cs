/*
 * Static entry point that owns the job model and the quick view model, creating them once, wiring
 * their handlers, and disposing both when the WPF application exits.
 */
namespace Elvidor.JobCenter
{
    using Elvidor.JobCenter.Internal;

    /// <summary>
    /// 外界操作Job的接口。
    /// </summary>
    public class JobModuleInterface
    {
        private static JobModel s_jobModel;
        private static QuickViewModel s_quickViewModel;

        /// <summary>
        /// Setup event handler about other module.
        /// </summary>
        public static void Initialize()
        {
            // init job module
            if (s_jobModel == null)
            {
                // Repeat calls keep the existing instances.
                s_jobModel = new JobModel();
                s_quickViewModel = new QuickViewModel();
            }
        }

        public static void Setup()
        {
            // Must follow Initialize; the job model is set up first because the quick view reads
            // JobModuleInterface.JobSubject during its own setup.
            s_jobModel.SetupEventHandler();
            s_quickViewModel.SetupEventHandler();

            Program.Instance.WpfApplicationExit += OnWpfApplicationExit;
        }

        private static void OnWpfApplicationExit(object sender, System.EventArgs e)
        {
            // Detaching first means a repeated exit event does nothing.
            Program.Instance.WpfApplicationExit -= OnWpfApplicationExit;

            if (s_quickViewModel != null)
            {
                // The quick view is disposed while s_jobModel is still set, so JobSubject still
                // returns the job model while the quick view is torn down.
                s_quickViewModel.Dispose();
                s_quickViewModel = null;
            }
            if (s_jobModel != null)
            {
                s_jobModel.Dispose();
                s_jobModel = null;
            }
        }

        /// <summary>
        /// 专供表示层提供观察执行状态所用。
        /// </summary>
        public static IJobModel JobSubject
        {
            get { return s_jobModel; }
        }

        public static QuickViewModel QuickViewModel
        {
            get { return s_quickViewModel; }
        }
    }
}
