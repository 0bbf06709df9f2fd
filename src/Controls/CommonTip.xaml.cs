using System.Windows.Controls;

namespace Elvidor.Controls
{
    /// <summary>
    /// 短暂显示的文字提示（由CommonTipUI放进Popup显示），TipContent是提示文字，TipStoryboard是淡入动画
    /// </summary>
    public partial class CommonTip : UserControl
    {
        public CommonTip()
        {
            InitializeComponent();
        }
    }
}
