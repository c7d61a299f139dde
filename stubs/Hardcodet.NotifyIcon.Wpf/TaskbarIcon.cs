// Stand-in for Hardcodet.NotifyIcon.Wpf's TaskbarIcon (the package is not served here): only the members ObsaRix.Service calls; it puts no icon in the shell's tray.
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// A notify icon in the taskbar's tray. ContextMenu is the one FrameworkElement has.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public string ToolTipText { get; set; }

        public ImageSource IconSource { get; set; }

        public ICommand LeftClickCommand { get; set; }

        public ICommand DoubleClickCommand { get; set; }

        public void Dispose()
        {
        }
    }
}
