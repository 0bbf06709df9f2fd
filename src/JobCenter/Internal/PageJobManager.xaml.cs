/*
 * Side panel window that lists jobs from an AppJobViewModel and forwards its buttons to that
 * model's commands. It is placed as a 413-wide strip along the right edge of its owner.
 * AnimateShow recomputes that position, shows the window and activates it, and the Activated
 * handler fades opacity from 0 to 1 over 150 ms. Losing activation calls AnimateHide, which fades
 * to 0 and hides the window only when the fade completes. Both paths write
 * MainWindow.TaskManagerState and raise NotifyTaskManagerStateAction. The storyboards are built
 * once, on Loaded or first activation, and Unloaded disposes the view model.
 */
namespace Elvidor.JobCenter.Internal
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media.Animation;

    public partial class PageJobManager : Window
    {
        private const int WIDTH = 0x19d;
        private AppJobViewModel _appJobViewModel;
        private DoubleAnimation _opacityDecreaseAnimation;
        private Storyboard _opacityDecreaseStoryBoard;
        private DoubleAnimation _opacityIncreaseAnimation;
        private Storyboard _opacityIncreaseStoryBoard;
        private Rect _workingArea;
        public event Action NotifyTaskManagerStateAction;

        public PageJobManager(Window owner)
        {
            this.InitializeComponent();
            base.Owner = owner;
            this._workingArea = this.GetWorkingArea(owner);
            base.Top = this._workingArea.Top;
            base.Height = this._workingArea.Height;
            base.Width = this._workingArea.Width;
            base.Left = this._workingArea.Left;
            this._appJobViewModel = new AppJobViewModel();
            base.DataContext = this._appJobViewModel;
        }

        /// <summary>
        /// Reads Win32 visibility, so it stays false throughout the 150 ms fade-out and becomes
        /// true only after Hide runs on completion.
        /// </summary>
        public bool IsDisappeared
        {
            get
            {
                return !this.IsVisibleWin32();
            }
        }

        public void AnimateHide()
        {
            // Needs SetupStoreBoards to have run first, because the storyboard field is null until
            // then.
            this._opacityDecreaseStoryBoard.Begin(this, true);
            ((MainWindow) Application.Current.MainWindow).TaskManagerState = TaskManagerState.Hide;
            this.Notify();
        }

        public void AnimateShow()
        {
            // The position is recomputed on each show, so the panel follows an owner that has
            // moved, resized or changed its window state.
            this._workingArea = this.GetWorkingArea(base.Owner);
            base.Top = this._workingArea.Top;
            base.Height = this._workingArea.Height;
            base.Width = this._workingArea.Width;
            base.Left = this._workingArea.Left;
            base.Show();
            ((MainWindow) Application.Current.MainWindow).TaskManagerState = TaskManagerState.Show;
            this.Notify();
            // Activating raises Activated, whose handler starts the fade-in.
            if (!base.IsActive)
            {
                base.Activate();
            }
        }

        private void DeleteSeletedButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBoxUI.Show("确定要取消所有选中任务？", "取消任务", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                this._appJobViewModel.CommandDeleteSelected();
            }
        }

        private Rect GetWorkingArea(Window owner)
        {
            if (owner.WindowState == WindowState.Maximized)
            {
                // When maximized, the window's own origin is used. With ActualWidth 1920 and
                // ActualHeight 1040 this gives x = 1920 - 414 = 1506, y = 112, width 413 and
                // height 931. Otherwise the owner's Left and Top are added: Left 100, Top 50,
                // width 1200 and height 800 give (886, 162, 413, 691).
                return new Rect((0.0 + owner.ActualWidth) - 413.0 - 1.0, 112.0, 413.0, owner.ActualHeight - 109.0);
            }
            return new Rect(((owner.Left + owner.ActualWidth) - 413.0) - 1.0, owner.Top + 112.0, 413.0, owner.ActualHeight - 109.0);
        }

        public bool IsVisibleWin32()
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            return NativeMethods.IsWindowVisible(helper.Handle);
        }

        public void Notify()
        {
            if (this.NotifyTaskManagerStateAction != null)
            {
                this.NotifyTaskManagerStateAction();
            }
        }

        private void OpenSpecialFolderButton_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(0x36b6, 1, 0, "", "");
            string storagePath = Elvidor.Config.ConfigService.UserProfile.GetStoragePath();
            storagePath += @"\app\";
            // A failure to create the folder is swallowed, and the folder is still opened
            // afterwards.
            if (!Directory.Exists(storagePath))
            {
                try
                {
                    Directory.CreateDirectory(storagePath);
                }
                catch
                {
                }
            }
            NativeMethods.OpenFolderAndSelectFile(storagePath);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetupStoreBoards();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is detached before disposing, so bindings stop reading from the view
            // model first.
            base.DataContext = null;
            this._appJobViewModel.Dispose();
            this._appJobViewModel = null;
        }

        private void PauseSeletedButton_Click(object sender, RoutedEventArgs e)
        {
            this._appJobViewModel.CommandPauseSelected();
        }

        private void ResumeSeletedButton_Click(object sender, RoutedEventArgs e)
        {
            this._appJobViewModel.CommandResumeSelected();
        }

        private void SelecteAllButton_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox box = sender as CheckBox;
            bool? isChecked = box.IsChecked;
            // The checkbox can hold null. Checked selects all, unchecked clears the selection, and
            // null does nothing.
            if ((isChecked.GetValueOrDefault() && isChecked.HasValue))
            {
                this._appJobViewModel.CommandSelectAll(true);
            }
            else
            {
                isChecked = box.IsChecked;
                if (!isChecked.GetValueOrDefault() && isChecked.HasValue)
                {
                    this._appJobViewModel.CommandSelectAll(false);
                }
            }
        }

        private void SetupStoreBoards()
        {
            // Both Loaded and Activated call this method, and the null check makes the setup run
            // only once.
            if (this._opacityIncreaseStoryBoard == null)
            {
                this._opacityIncreaseAnimation = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(150.0));
                this._opacityDecreaseAnimation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(150.0));
                Storyboard.SetTargetProperty(this._opacityIncreaseAnimation, new PropertyPath(OpacityProperty));
                Storyboard.SetTargetProperty(this._opacityDecreaseAnimation, new PropertyPath(OpacityProperty));
                this._opacityIncreaseStoryBoard = new Storyboard();
                this._opacityIncreaseStoryBoard.Children.Add(this._opacityIncreaseAnimation);
                this._opacityDecreaseStoryBoard = new Storyboard();
                this._opacityDecreaseStoryBoard.Children.Add(this._opacityDecreaseAnimation);
                // The Completed handler is attached before freezing, because a frozen storyboard
                // can no longer be modified.
                this._opacityDecreaseStoryBoard.Completed += new EventHandler(this._opacityDecreaseStoryBoard_Completed);
                this._opacityIncreaseAnimation.Freeze();
                this._opacityDecreaseAnimation.Freeze();
                this._opacityIncreaseStoryBoard.Freeze();
                this._opacityDecreaseStoryBoard.Freeze();
            }
        }

        private void _opacityDecreaseStoryBoard_Completed(object sender, EventArgs e)
        {
            base.Hide();
        }

        private void SingleDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            // Each row button carries its job in Tag. Anything else in Tag arrives as null.
            IAppJob tag = button.Tag as IAppJob;
            this._appJobViewModel.CommandDelete(tag);
        }

        private void SinglePauseButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            IAppJob tag = button.Tag as IAppJob;
            this._appJobViewModel.CommandPause(tag);
        }

        private void SingleResumeButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            IAppJob tag = button.Tag as IAppJob;
            this._appJobViewModel.CommandResume(tag);
        }

        private void SingleRetryButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            IAppJob tag = button.Tag as IAppJob;
            this._appJobViewModel.CommandRetry(tag);
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            this.SetupStoreBoards();
            // Resetting opacity to 0 makes every activation fade in from fully transparent.
            base.Opacity = 0.0;
            this._opacityIncreaseStoryBoard.Begin(this, true);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Losing focus to any other window starts the fade-out and hide.
            this.AnimateHide();
        }
    }
}
