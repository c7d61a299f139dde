using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObsaRix.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 内网地址设置：显示地址所在网卡当前是自动获取（DHCP）还是静态地址，可把当前地址固定下来或改回自动获取。
    /// 改动成功后 ConfigurationChanged 为 true，主界面据此刷新地址。
    /// </summary>
    public class StaticLanAddressWindow : Window
    {
        private readonly string _address;
        private readonly TextBlock _detailText;
        private readonly TextBlock _statusText;
        private readonly Button _staticButton;
        private readonly Button _dhcpButton;
        private StaticLanAddressService.AddressInfo _info;

        public bool ConfigurationChanged { get; private set; }

        public StaticLanAddressWindow(string address)
        {
            _address = address;
            Title = "内网地址设置";
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new StackPanel { Margin = new Thickness(20) };
            _detailText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MainWindowAppearance.Text, LineHeight = 22 };
            root.Children.Add(_detailText);
            root.Children.Add(new TextBlock
            {
                Text = "NAS网站需要固定的内网地址，手机和其他电脑才能一直访问到。固定地址需要管理员授权；也可以在路由器中为本机保留DHCP地址。",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MainWindowAppearance.Muted,
                FontSize = 12,
                Margin = new Thickness(0, 12, 0, 0)
            });
            _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MainWindowAppearance.Warning, Margin = new Thickness(0, 8, 0, 0) };
            root.Children.Add(_statusText);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            _staticButton = new Button { Content = "固定为当前地址", Padding = new Thickness(12, 0, 12, 0), Height = 32 };
            MainWindowAppearance.StyleButton(_staticButton, MainWindowAppearance.Cyan, MainWindowAppearance.White, MainWindowAppearance.Cyan);
            _staticButton.Click += async (s, e) => await ApplyAsync(StaticLanAddressService.ApplyStatic);
            _dhcpButton = new Button { Content = "改回自动获取", Padding = new Thickness(12, 0, 12, 0), Height = 32, Margin = new Thickness(10, 0, 0, 0) };
            MainWindowAppearance.StyleButton(_dhcpButton, MainWindowAppearance.Card, MainWindowAppearance.Text, MainWindowAppearance.Outline);
            _dhcpButton.Click += async (s, e) => await ApplyAsync(StaticLanAddressService.ApplyDhcp);
            var closeButton = new Button { Content = "关闭", Width = 80, Height = 32, IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
            MainWindowAppearance.StyleButton(closeButton, MainWindowAppearance.Card, MainWindowAppearance.Text, MainWindowAppearance.Outline);
            closeButton.Click += (s, e) => Close();
            buttons.Children.Add(_staticButton);
            buttons.Children.Add(_dhcpButton);
            buttons.Children.Add(closeButton);
            root.Children.Add(buttons);

            MainWindowAppearance.ApplyWindow(this, root);
            Loaded += async (s, e) => await RefreshAsync();
        }

        private async Task RefreshAsync()
        {
            _staticButton.IsEnabled = _dhcpButton.IsEnabled = false;
            try
            {
                _info = await Task.Run(() => StaticLanAddressService.Inspect(_address));
            }
            catch (Exception ex)
            {
                _statusText.Text = "读取网卡设置失败：" + ex.Message;
                return;
            }
            if (string.IsNullOrEmpty(_info.AdapterName))
            {
                _detailText.Text = "地址：" + _address + "\n未找到该地址所在的网卡。";
                return;
            }
            _detailText.Text = "地址：" + _info.Address +
                               "\n网卡：" + _info.AdapterName + "（" + _info.Description + "）" +
                               "\n获取方式：" + (_info.DhcpEnabled ? "自动获取（DHCP）" : "静态地址") +
                               "\n子网掩码：" + _info.SubnetMask +
                               "\n默认网关：" + _info.Gateway +
                               "\nDNS：" + string.Join("，", _info.DnsServers);
            _staticButton.IsEnabled = _info.DhcpEnabled && !string.IsNullOrEmpty(_info.SubnetMask);
            _dhcpButton.IsEnabled = !_info.DhcpEnabled;
        }

        private async Task ApplyAsync(Func<StaticLanAddressService.AddressInfo, string> apply)
        {
            _staticButton.IsEnabled = _dhcpButton.IsEnabled = false;
            _statusText.Text = "正在修改网络设置…";
            StaticLanAddressService.AddressInfo info = _info;
            string error = await Task.Run(() => apply(info));
            if (string.IsNullOrEmpty(error))
            {
                ConfigurationChanged = true;
                _statusText.Text = "网络设置已修改。";
            }
            else
            {
                _statusText.Text = error;
            }
            await RefreshAsync();
        }
    }
}
