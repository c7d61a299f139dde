using System.Windows;

namespace ObsaRix
{
    /// <summary>
    /// 打开或唤起一个子窗口：归属到 owner（owner 已显示过时），未显示则显示，最小化则还原，
    /// 最后激活到前台。同一个窗口对象可反复传入。
    /// </summary>
    internal static class WindowDisplay
    {
        internal static void Show(Window window, Window owner)
        {
            if (owner != null && !ReferenceEquals(window, owner) && owner.IsLoaded && !ReferenceEquals(window.Owner, owner))
            {
                window.Owner = owner;
            }
            if (!window.IsVisible)
            {
                window.Show();
            }
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
    }
}
