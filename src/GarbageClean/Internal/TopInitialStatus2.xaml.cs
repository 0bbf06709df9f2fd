/*
 * WPF user control whose button click calls ModuleInterface.Action, then sets a shared static
 * flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Elvidor.Statis;
namespace Elvidor.GarbageClean.Internal
{
    public partial class TopInitialStatus2 : UserControl
    {
        /// <summary>
        /// Static, so shared by every instance; this code only sets it true and never resets it.
        /// </summary>
        public static bool _isStartGarbage;

        public TopInitialStatus2()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ModuleInterface.Action(11018, 1, 0, "", "");
            _isStartGarbage = true;
        }
    }
}
