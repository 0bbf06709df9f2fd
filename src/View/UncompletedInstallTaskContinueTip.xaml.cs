/*
 * Offers to resume app installs left unfinished, showing how many there are. On OK, each record's
 * package is looked up in the local model and rescheduled as an app job. A statistics action is
 * then reported and the window closes. Pressing close, or the window losing focus, closes it
 * without rescheduling anything. Closing is always queued on the dispatcher rather than done
 * inside the event handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Elvidor.Local;
using Elvidor.Statis;





namespace Elvidor.View
{
    /// <summary>
    /// UncompletedInstallTaskContinueTip.xaml 的交互逻辑
    /// </summary>
    public partial class UncompletedInstallTaskContinueTip : Window
    {

        List<Elvidor.JobCenter.Internal.InstallTaskRecord> _installTasks;
        public UncompletedInstallTaskContinueTip(List<Elvidor.JobCenter.Internal.InstallTaskRecord> installTasks)
        {
            InitializeComponent();
            // Copies the records, so later changes to the caller's list do not affect what OK
            // reschedules.
            _installTasks = new List<Elvidor.JobCenter.Internal.InstallTaskRecord>();
            _installTasks.AddRange(installTasks);
            // For example, 3 records display as "3个".
            TipContent.Text = string.Format("{0}个", installTasks.Count.ToString());
            this.ShowInTaskbar = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            foreach (var task in _installTasks)
            {


                var localModel = Elvidor.Local.LocalModuleInterface.LocalModel as Elvidor.Local.Internal.LocalModel2;
                var jobModel = Elvidor.JobCenter.JobModuleInterface.JobSubject as Elvidor.JobCenter.Internal.JobModel;
                // If either model has an unexpected type, this leaves the whole handler: remaining
                // tasks are skipped, no action is reported and the window stays open.
                if (localModel == null || jobModel == null) return;

                // Records whose package can't be found locally are silently skipped.
                var appPackage = localModel.FindAppPackage(task.PackageName);
                if (appPackage != null)
                {

                    jobModel.ScheduleAppJob(Elvidor.Statis.StatisSource.UncompletedInstallTaskApp, appPackage.FileUrl, appPackage.FilePath,
                        appPackage.PackageName, appPackage.VersionCode, appPackage.DisplayName, appPackage.IconData, appPackage.FileSize);
                }

            }
            ModuleInterface.Action(10009, 1, 0, "", "");

            CloseWindow();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }


        private void OnDeactivated(object sender, EventArgs e)
        {
            // Any click outside the window dismisses the tip, the same as pressing close.
            CloseWindow();
        }
        private void CloseWindow()
        {
            // Queuing the close lets the current click or deactivation handler finish before the
            // window closes.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Close();
            }), null);
        }
    }
}
