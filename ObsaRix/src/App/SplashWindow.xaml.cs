/*
 * Window whose constructor only loads the layout defined in XAML.
 */
using System.Windows;

namespace App
{
    public sealed partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
