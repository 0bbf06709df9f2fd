/*
 * Shows the garbage management page, bound to the shared GarbageViewModel instance. When the
 * model's auto-clean flag is set, loading the page runs a garbage check once in the background.
 */
using System.Windows;
using System.Windows.Controls;

using System.Threading.Tasks;

using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using Elvidor.GarbageClean;



namespace Elvidor.View
{
    /// <summary>
    /// 垃圾管理页面
    /// </summary>
    public partial class GarbageManage : Page
    {
      
        public GarbageManage()
        {
            InitializeComponent();
            DataContext = GarbageViewModel.UniqueInstance;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (GarbageViewModel.UniqueInstance.IsAutoClean)
            {
                // The flag is cleared before the task starts, so later loads of the page do not
                // start another check unless the flag is set again.
                GarbageViewModel.UniqueInstance.IsAutoClean = false;
                // CheckGarbage runs on a thread-pool task, so the UI thread is not blocked; the
                // task is not awaited and its exceptions are not observed here.
                Task cleanTask = new Task(() =>
                {
                  GarbageViewModel.UniqueInstance.CheckGarbage();
                });
                cleanTask.Start();
            }
        }
    }
}
