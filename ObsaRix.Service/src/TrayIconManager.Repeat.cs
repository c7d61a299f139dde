/*
 * Shows a system tray icon with a tooltip, the application icon and a context menu.
 * Double-clicking the icon or choosing 打开 runs the given command with a null parameter; 退出 invokes
 * the exit action.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ObsaRix.Service
{
    public class  TrayIconManager
    {
        private TaskbarIcon? notifyIcon;
        public TrayIconManager()
        {
        }
 public void CreateNotifyIcon(System.Windows.Input.ICommand showWindowCommand, Action exitApplicationAction)
    {
        notifyIcon = new Hardcodet.Wpf.TaskbarNotification.TaskbarIcon
        {
            ToolTipText = "易等",
            IconSource = new BitmapImage(new Uri("pack://application:,,,/favicon.ico")),
            DoubleClickCommand = showWindowCommand
        };

        // 设置右键菜单
        var contextMenu = new System.Windows.Controls.ContextMenu();
        var openMenuItem = new System.Windows.Controls.MenuItem { Header = "打开" };
        openMenuItem.Click += (sender, e) => showWindowCommand.Execute(null);
        var exitMenuItem = new System.Windows.Controls.MenuItem { Header = "退出" };
        exitMenuItem.Click += (sender, e) => exitApplicationAction();
        contextMenu.Items.Add(openMenuItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(exitMenuItem);
        notifyIcon.ContextMenu = contextMenu;
    }
        public void Dispose()
        {
            // Does nothing when CreateNotifyIcon was never called.
            notifyIcon?.Dispose();
        }
    }
}
