using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObsaRix
{
    /// <summary>
    /// 本机有多个内网 IPv4 地址时，选出要设置的那一个。确定后 DialogResult 为 true，SelectedAddress 为所选地址。
    /// </summary>
    public class LanAddressSelectionWindow : Window
    {
        private readonly ListBox _addressList;

        public string SelectedAddress { get; private set; }

        public LanAddressSelectionWindow(List<string> addresses, string selectedAddress)
        {
            Title = "选择内网地址";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = "本机有多个内网地址，请选择NAS网站使用的地址：",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MainWindowAppearance.Text,
                Margin = new Thickness(0, 0, 0, 10)
            });
            _addressList = new ListBox
            {
                ItemsSource = addresses,
                SelectedItem = selectedAddress,
                Background = MainWindowAppearance.Card,
                Foreground = MainWindowAppearance.Text,
                BorderBrush = MainWindowAppearance.Outline,
                MaxHeight = 240
            };
            _addressList.MouseDoubleClick += (s, e) => Confirm();
            root.Children.Add(_addressList);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var okButton = new Button { Content = "确定", Width = 88, Height = 32, IsDefault = true };
            MainWindowAppearance.StyleButton(okButton, MainWindowAppearance.Cyan, MainWindowAppearance.White, MainWindowAppearance.Cyan);
            okButton.Click += (s, e) => Confirm();
            var cancelButton = new Button { Content = "取消", Width = 88, Height = 32, IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
            MainWindowAppearance.StyleButton(cancelButton, MainWindowAppearance.Card, MainWindowAppearance.Text, MainWindowAppearance.Outline);
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);

            MainWindowAppearance.ApplyWindow(this, root);
        }

        private void Confirm()
        {
            if (_addressList.SelectedItem is string address)
            {
                SelectedAddress = address;
                DialogResult = true;
            }
        }
    }
}
