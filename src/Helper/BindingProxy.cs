/*
 * Holds any object in the Data dependency property of a Freezable, which WPF lets take part in
 * binding and inherit DataContext even when declared as a resource.
 */
using System.Windows;

namespace Elvidor.Helper
{
    public class BindingProxy : Freezable
    {
       
        public static readonly DependencyProperty DataProperty =
          DependencyProperty.Register("Data", typeof(object),
         typeof(BindingProxy), new UIPropertyMetadata(null));
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
        public object Data
        {
            get { return GetValue(DataProperty); }
            // SetCurrentValue keeps a binding set on Data instead of replacing it.
            set { SetCurrentValue(DataProperty, value); }
        }
    }
}
