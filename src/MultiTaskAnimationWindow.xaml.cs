/*
 * Moves a small window along a curve toward the top-right of its owner, and when the window closes
 * it schedules upgrade jobs for the queued applications. Callers fill the list with AppendTask
 * before the window loads. Window_Loaded builds a Bezier path from the window's current position
 * and runs a storyboard on Left and Top. Completion closes the window, and Window_Closed turns
 * each ready entry into a package record and an app job.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Elvidor.Phone;
using Elvidor.Local;
using Elvidor.JobCenter;

namespace Elvidor
{
    /// <summary>
    /// MultiTaskAnimationWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MultiTaskAnimationWindow : Window
    {
        private List<InstalledApplication> _tobeUpdateList = null;

        public MultiTaskAnimationWindow()
        {
            _tobeUpdateList = new List<InstalledApplication>();
            InitializeComponent();
        }

        /// <summary>
        /// Duplicates, as judged by the list's equality check, are skipped, so each application
        /// gets at most one job per window.
        /// </summary>
        public void AppendTask(InstalledApplication app)
        {
            if (!_tobeUpdateList.Contains(app))
            {
                _tobeUpdateList.Add(app);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty list throws instead of playing the animation, so AppendTask must be called
            // before the window is shown.
            if (_tobeUpdateList.Count == 0)
            {
                throw new InvalidOperationException("Must use AppendTask to populate the params list!");
            }

            // animation path
            Point relative = new Point(this.Owner.Left + this.Owner.ActualWidth - this.ActualWidth, this.Owner.Top + 30);
            // The endpoint puts this window's right edge on the owner's right edge, 30 units below
            // the owner's top. With the owner at Left 100, width 998 and Top 50, and this window
            // 200 wide, the endpoint is (898, 80) and the control points are (698, 80) and (823,
            // 20), so the curve arcs up before it lands.
            Point ctrlPoint1 = new Point(relative.X - 200, relative.Y);
            Point ctrlPoint2 = new Point(relative.X - 75, relative.Y - 60);
            BezierSegment bezierSeg = new BezierSegment(ctrlPoint1, ctrlPoint2,relative, true);

            PathSegmentCollection pathSegmentCollection = new PathSegmentCollection();
            pathSegmentCollection.Add(bezierSeg);

            PathFigure pathFigure = new PathFigure();
            pathFigure.StartPoint = new Point(this.Left, this.Top);
            pathFigure.Segments = pathSegmentCollection;

            PathFigureCollection pathFigureCollection = new PathFigureCollection();
            pathFigureCollection.Add(pathFigure);

            PathGeometry pathGeometry = new PathGeometry();
            pathGeometry.Figures = pathFigureCollection;

            TimeSpan LeadInTime = TimeSpan.FromMilliseconds(10);
            TimeSpan duration = TimeSpan.FromMilliseconds(2000);

            DoubleAnimationUsingPath xAnimation = new DoubleAnimationUsingPath();
            xAnimation.BeginTime = LeadInTime;
            xAnimation.Duration = duration;
            xAnimation.Source = PathAnimationSource.X;
            xAnimation.PathGeometry = pathGeometry;
            // With AccelerationRatio 0.8 and no deceleration, the window speeds up over the first
            // 1600 ms of the 2000 ms run, then moves at constant speed for the last 400 ms.
            xAnimation.AccelerationRatio = 0.8;

            DoubleAnimationUsingPath yAnimation = new DoubleAnimationUsingPath();
            yAnimation.BeginTime = LeadInTime;
            yAnimation.Duration = duration;
            yAnimation.Source = PathAnimationSource.Y;
            yAnimation.PathGeometry = pathGeometry;
            yAnimation.AccelerationRatio = 0.8;

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Completed += OnWindowStoryboard_Completed;

            // Target properties and the Completed handler have to be set before Freeze, because a
            // frozen Freezable can't be changed.
            Storyboard.SetTargetProperty(xAnimation, new PropertyPath(Window.LeftProperty));
            Storyboard.SetTargetProperty(yAnimation, new PropertyPath(Window.TopProperty));
            xAnimation.Freeze();
            yAnimation.Freeze();
            storyboard.Freeze();

            storyboard.Begin(this, true);
        }

        private void OnWindowStoryboard_Completed(object sender, EventArgs e)
        {
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            var model = JobModuleInterface.JobSubject;
            var localModel = LocalModuleInterface.LocalModel;
            // An entry is scheduled only if it is in the UJ_Ready state and both modules are
            // available. If CreateOrUpdateAppPackage returns null, the handler returns, so entries
            // later in the list get no job.
            foreach (var entry in _tobeUpdateList)
            {
                if (entry.OperationState == InstalledPackageState.UJ_Ready)
                {
                    if (model != null && localModel != null)
                    {
                        var pkg = localModel.CreateOrUpdateAppPackage(
                            entry.PackageName,
                            entry.DisplayName,
                            entry.UpdateAppVersionCode,
                            entry.FileSize,
                            null,
                            entry.Icon,
                            entry.UpdateAppUrl,
                            null);

                        if (pkg == null)
                        {
                            return;
                        }

                        // A record without icon data first takes the entry's icon, so the job
                        // receives pkg.IconData from the record.
                        if (pkg.IconData == null)
                        {
                            localModel.UpdateAppPackageIcon(pkg, entry.Icon);
                        }

                        model.ScheduleAppJob(
                            Elvidor.Statis.StatisSource.MobileAppUpgrade,
                            pkg.FileUrl,
                            pkg.FilePath,
                            pkg.PackageName,
                            pkg.VersionCode,
                            pkg.DisplayName,
                            pkg.IconData,
                            pkg.FileSize
                            );
                    }
                }
            }
        }
    }
}
