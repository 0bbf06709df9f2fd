using System.Windows.Controls;

namespace Elvidor.Controls
{
    /// <summary>
    /// 上方带尖角的文字提示（由CommonShapeTipUI放进Popup显示）：TipMessage是提示文字，TipPolygon是带尖角的外框，
    /// ShapeTipCanvas随文字长度调整高度，ShapeTipStoryboard是淡入动画
    /// </summary>
    public partial class CommonShapeTip : UserControl
    {
        public CommonShapeTip()
        {
            InitializeComponent();
        }
    }
}
