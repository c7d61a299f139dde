/*
 * Shows notification windows at the top right of the work area, running all the work on the
 * application's UI thread through the dispatcher. Show reuses the first tracked window while it is
 * visible and only replaces its text; otherwise it opens a new window that closes itself after 15
 * seconds. ShowError opens a new window each time and starts no timer. Close shuts every tracked
 * window and empties the shared list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace ObsaRix.View
{
    /// <summary>
    /// 脚本执行通知管理器
    /// 支持通知显示和自动消失
    /// </summary>
    public static class ScriptNotifier
    {
        /// <summary>
        /// Holds windows in the order they were opened; Show looks only at the first entry when
        /// deciding whether to reuse one.
        /// </summary>
        private static List<ScriptNotificationWindow> _activeNotifications = new();

        /// <summary>
        /// 显示简单通知
        /// </summary>
        public static void Show(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 如果已有通知窗口，复用它
                var existing = _activeNotifications.FirstOrDefault();
                // A head entry that is hidden or already closed falls through to creating a new
                // window.
                if (existing != null && existing.IsVisible)
                {
                    existing.MessageText.Text = message;
                    return;
                }

                // 创建新窗口
                var notification = new ScriptNotificationWindow();

                // 设置初始位置（右上角）
                var workingArea = SystemParameters.WorkArea;
                // For example, a work-area right edge of 1920 and a width of 300 give Left = 1920
                // - 300 - 20 = 1600.
                notification.Left = workingArea.Right - notification.Width - 20;
                notification.Top = workingArea.Top + 20;
                
                _activeNotifications.Add(notification);
                
                // 设置通知文本
                notification.MessageText.Text = message;
                
                // 启动15秒自动关闭定时器
                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(15)
                };
                timer.Tick += (s, e) =>
                {
                    // Stopping first keeps the tick from repeating, so the window is closed and
                    // removed from the list once.
                    timer.Stop();
                    notification.Close();
                    _activeNotifications.Remove(notification);
                };
                timer.Start();
                
                notification.Show();
            });
        }

        /// <summary>
        /// 关闭所有脚本通知
        /// </summary>
        public static void Close()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var notification in _activeNotifications.ToList())
                {
                    notification.Close();
                }
                _activeNotifications.Clear();
            });
        }

        /// <summary>
        /// 显示错误状态（显示错误文本，不自动关闭）
        /// </summary>
        public static void ShowError(string errorMessage)
        {
            // Unlike Show, this never reuses a window and never starts a timer, so each error
            // window stays open until Close runs.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 创建新窗口
                var notification = new ScriptNotificationWindow();

                // 设置初始位置（右上角）
                var workingArea = SystemParameters.WorkArea;
                notification.Left = workingArea.Right - notification.Width - 20;
                notification.Top = workingArea.Top + 20;
                
                _activeNotifications.Add(notification);
                
                // 设置错误状态
                notification.MessageText.Text = errorMessage;
                notification.Show();
            });
        }
    }
}
