/*
 * Defines two attached ICommand properties that turn selection changes into command calls. Setting
 * SelectionChangedCommand on a TreeView hooks SelectedItemChanged, and the handler executes the
 * command with the newly selected item. Setting ListViewSelectionChangedCommand on a ListView
 * hooks SelectionChanged and executes the command with the ListView itself. Each handler reads the
 * property at event time, so the latest assigned command is the one that runs.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.Helper
{
    class AttachedProperty
    {
        /// <summary>
        /// 获取TreeView的ICommand
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ICommand GetSelectionChangedCommand(DependencyObject obj)
        {
           return (ICommand)obj.GetValue(SelectionChangedCommandProperty);
        }
        /// <summary>
        /// 设置TreeView的ICommand
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="command"></param>
        public static void SetSelectionChangedCommand(DependencyObject obj, ICommand command)
        {
            obj.SetValue(SelectionChangedCommandProperty, command);
        }
        /// <summary>
        /// 依赖属性 TreeView选择命令
        /// </summary>
        public static readonly DependencyProperty SelectionChangedCommandProperty =
            DependencyProperty.RegisterAttached("SelectionChangedCommand", typeof(ICommand), typeof(AttachedProperty), new UIPropertyMetadata(null, OnSelectionChanged));

        /// <summary>
        /// Runs on each change of the property value, including the first assignment from XAML, and
        /// subscribes the TreeView's SelectedItemChanged to the shared handler.
        /// </summary>
        private static void OnSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            
            TreeView myTreeView = d as TreeView;
            myTreeView.SelectedItemChanged += treeView_SelectedItemChanged;
        }
        /// <summary>
        /// TreeView选择命令实现
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView myTreeView = sender as TreeView;
            // The command is read from the sender when the event fires, so a command replaced
            // after the subscription is the one executed.
            ICommand command = myTreeView.GetValue(SelectionChangedCommandProperty) as ICommand;
            if (command != null)
            {
                // The parameter is the TreeView's SelectedItem, which is null when nothing is
                // selected.
                command.Execute(myTreeView.SelectedItem);
            }
        }

        /// <summary>
        /// 获取ListView的依赖项ICommand
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static ICommand GetListViewSelectionChangedCommand(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(ListViewSelectionChangedCommandProperty);
        }
        /// <summary>
        /// 　设置ListView的依赖项ICommand
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="command"></param>
        public static void SetListViewSelectionChangedCommand(DependencyObject obj, ICommand command)
        {
            obj.SetValue(ListViewSelectionChangedCommandProperty, command);
        }
        /// <summary>
        /// 依赖属性  ListView选择命令
        /// </summary>
        public static readonly DependencyProperty ListViewSelectionChangedCommandProperty =
            DependencyProperty.RegisterAttached("ListViewSelectionChangedCommand", typeof(ICommand), typeof(AttachedProperty), new UIPropertyMetadata(null, OnListViewSelectionChanged));

        private static void OnListViewSelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Follows the same pattern for ListView, hooking SelectionChanged to the shared
            // handler.
            ListView ls = d as ListView;
            ls.SelectionChanged += ListView_SelectedItemChanged;
        }

        private static void ListView_SelectedItemChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView ls = sender as ListView;
            ICommand command = ls.GetValue(ListViewSelectionChangedCommandProperty) as ICommand;
            if (command != null)
            {
                // Unlike the TreeView case, the parameter is the ListView itself, so the command
                // can read SelectedItem or SelectedItems from it.
                command.Execute(ls);
            }
        }
    }
}
