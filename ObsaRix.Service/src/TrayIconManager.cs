/*
 * Builds a WPF taskbar icon. A left click, a double click and the first context-menu item all run
 * the given show-window command, and the last menu item calls the exit action. Dispose releases
 * the icon and clears the field, so a second call, or a call before CreateNotifyIcon, does
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Hardcodet.Wpf.TaskbarNotification;

namespace ObsaRix.Service {
    /// <summary>
    /// 托盘图标管理器，负责处理系统托盘图标的创建、显示和交互
    /// </summary>
    public class TrayIconManager {
        #region 预留字段
        // 托盘图标控件实例
        private TaskbarIcon? notifyIcon;
        #endregion

        #region 构造函数
        /// <summary>
        /// Nothing is created here, and the icon field stays null until CreateNotifyIcon. Menu
        /// items are later reached by index, so the separator at index 1 puts the exit item at
        /// index 2.
        /// </summary>
        public TrayIconManager () { }
        #endregion

        #region 公开方法
        /// <summary>
        /// 创建并初始化系统托盘图标
        /// </summary>
        /// <param name="showWindowCommand">显示主窗口的命令</param>
        /// <param name="exitApplicationAction">退出应用程序的动作</param>
        public void CreateNotifyIcon (ICommand showWindowCommand, Action exitApplicationAction) {
            // 初始化托盘图标实例
            this.notifyIcon = new TaskbarIcon {
                ToolTipText = "易登授课 - 服务中",
                IconSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/icon.ico")),
                LeftClickCommand = showWindowCommand,
                DoubleClickCommand = showWindowCommand
            };

            // 创建并配置右键菜单
            ContextMenu contextMenu = new () {
                Items = {
                    new MenuItem { Header = "显示主窗口" },
                    new Separator(),
                    new MenuItem { Header = "退出服务" }
                }
            };

            // 绑定右键菜单项的点击事件
            ((MenuItem)contextMenu.Items[0]).Click += (sender, e) => showWindowCommand.Execute(null);
            ((MenuItem)contextMenu.Items[2]).Click += (sender, e) => exitApplicationAction?.Invoke();

            // 设置托盘图标的上下文菜单
            this.notifyIcon.ContextMenu = contextMenu;
        }
        #endregion

        #region 公开方法
        /// <summary>
        /// 释放托盘图标资源
        /// </summary>
        public void Dispose () {
            // 释放托盘图标控件资源
            this.notifyIcon?.Dispose();
            // 清空引用
            this.notifyIcon = null;
        }
        #endregion
    }
}
