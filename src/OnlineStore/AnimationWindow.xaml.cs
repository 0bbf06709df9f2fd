using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Elvidor.JobCenter;
using Elvidor.Local;
using Elvidor.Statis;
using log4net;

namespace Elvidor.OnlineStore
{
    /// <summary>
    /// 在线商店点击“安装”后，应用图标从鼠标处飞向主窗口右上方的任务按钮，飞到后为该应用建立下载安装任务
    /// </summary>
    public partial class AnimationWindow : Window
    {
        private readonly ILog _logger = LogManager.GetLogger("OnlineStore");

        public AnimationWindow()
        {
            InitializeComponent();
        }

        public string ImageHref { get; set; }
        public string AppPackageName { get; set; }
        public string AppDisplayName { get; set; }
        public int AppVersionCode { get; set; }
        /// <summary>
        /// 安装包大小（字节）
        /// </summary>
        public int FileSize { get; set; }
        public string AppFileUrl { get; set; }
        /// <summary>
        /// 商店网页给出的应用来源编号
        /// </summary>
        public string AppSource { get; set; }

        /// <summary>
        /// 从当前的Left/Top开始播放动画，动画结束后关闭窗口并建立任务
        /// </summary>
        public void ShowAnimationWithScheduleJob()
        {
            Uri iconUri;
            if (Uri.TryCreate(this.ImageHref, UriKind.Absolute, out iconUri))
            {
                this.AppIconImage.Source = new BitmapImage(iconUri);
            }

            this.Show();

            Window owner = this.Owner;
            double targetLeft = owner.Left + owner.ActualWidth - this.Width;
            double targetTop = owner.Top + 30;
            TimeSpan duration = TimeSpan.FromMilliseconds(800);

            DoubleAnimation leftAnimation = new DoubleAnimation(targetLeft, duration) { AccelerationRatio = 0.8 };
            DoubleAnimation topAnimation = new DoubleAnimation(targetTop, duration) { AccelerationRatio = 0.8 };

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(leftAnimation);
            storyboard.Children.Add(topAnimation);
            Storyboard.SetTargetProperty(leftAnimation, new PropertyPath(Window.LeftProperty));
            Storyboard.SetTargetProperty(topAnimation, new PropertyPath(Window.TopProperty));
            storyboard.Completed += (sender, e) => this.Close();
            storyboard.Begin(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            ILocalModel localModel = LocalModuleInterface.LocalModel;
            if (jobModel == null || localModel == null)
            {
                return;
            }

            // 任务下载完成后要更新这条应用包记录，所以先建立它
            IAppPackage pkg = localModel.CreateOrUpdateAppPackage(
                this.AppPackageName, this.AppDisplayName, this.AppVersionCode, this.FileSize,
                this.ImageHref, null, this.AppFileUrl, null);
            if (pkg == null)
            {
                _logger.WarnFormat("Cannot create app package for {0}", this.AppPackageName);
                return;
            }

            JobScheduleResult result = jobModel.ScheduleAppJob2(
                StatisSource.OnlineStore + this.AppSource,
                pkg.FileUrl,
                pkg.FilePath,
                pkg.PackageName,
                pkg.VersionCode,
                pkg.DisplayName,
                this.ImageHref,
                pkg.FileSize);
            _logger.InfoFormat("Schedule app job {0}: {1}", this.AppPackageName, result);
        }
    }
}
