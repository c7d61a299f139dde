/*
 * Positions the notification window 20 units in from the right and top edges of the desktop work
 * area.
 */
using System.Windows;

namespace ObsaRix.View
{
    public partial class ScriptNotificationWindow : Window
    {
        public ScriptNotificationWindow()
        {
            InitializeComponent();
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            var workingArea = SystemParameters.WorkArea;
            Left = workingArea.Right - Width - 20;
            Top = workingArea.Top + 20;
        }
    }
}
