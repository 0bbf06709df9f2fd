using System.Windows;

namespace Elvidor.MainWindowImpl
{
    /// <summary>
    /// 主窗口的阴影：一个比主窗口四周各大10像素的透明窗口，WindowShadow负责把它放在主窗口的左上方10像素处
    /// </summary>
    public partial class ShadowWindow : Window
    {
        private const double ShadowWidth = 10;

        public ShadowWindow()
        {
            InitializeComponent();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible && this.Owner != null)
            {
                this.Width = this.Owner.Width + 2 * ShadowWidth;
                this.Height = this.Owner.Height + 2 * ShadowWidth;
            }
        }
    }
}
