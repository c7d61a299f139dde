using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalteTra.Model;
using ObsaRix.Service;
using ObsaRix.Utils;

namespace ObsaRix.Setting
{
    /// <summary>
    /// IPv6远程访问设置：本机设备登记、会员核验、公网IPv6地址检测、Windows防火墙放行、开关远程访问
    /// （向云端上报地址）、DDNS域名与解除绑定。所有操作都由主窗口交来的委托完成，本窗口只负责显示与按键；
    /// 开启远程访问前先向云端核验会员，未通过时不开启，只提供“开通会员”入口。
    /// </summary>
    public class Ipv6RemoteAccessWindow : Window
    {
        public enum DeviceBindingState
        {
            CheckingAccount,
            NotBound,
            Bound,
            PhysicalDeviceFailed
        }

        /// <summary>本机设备在页面上的状态。</summary>
        public sealed class DeviceState
        {
            public DeviceState(DeviceBindingState state, string message)
            {
                State = state;
                Message = message;
            }

            /// <summary>由本机保存的设备身份得出：有设备编号且未被撤销即为已登记。</summary>
            public DeviceState(Guid? deviceId, bool remoteEnabled, bool revoked, string pendingAct)
            {
                State = deviceId != null && !revoked ? DeviceBindingState.Bound : DeviceBindingState.NotBound;
                DeviceId = deviceId;
                RemoteEnabled = remoteEnabled;
                Revoked = revoked;
                PendingAct = pendingAct;
                Message = "";
            }

            public DeviceBindingState State { get; }
            public string Message { get; }
            public Guid? DeviceId { get; }
            public bool RemoteEnabled { get; }
            public bool Revoked { get; }
            public string PendingAct { get; }
        }

        /// <summary>云端账号尚未确认；HttpStatus 为最近一次账号核验的 HTTP 状态。</summary>
        public sealed class AccountNotReadyException : InvalidOperationException
        {
            public AccountNotReadyException(int httpStatus)
                : base("云端账号尚未确认，请稍后重试。")
            {
                HttpStatus = httpStatus;
            }

            public int HttpStatus { get; }
        }

        private readonly Func<Ipv6AddressMonitor.Snapshot> _readSnapshot;
        private readonly Func<bool> _requestRefresh;
        private readonly Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> _register;
        private readonly Func<bool, CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> _setDiscovery;
        private readonly Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> _retryDiscovery;
        private readonly Func<string> _readDdnsHostname;
        private readonly Func<string, CancellationToken, Task<string>> _saveDdnsHostname;
        private readonly Func<CancellationToken, Task<DeviceState>> _readPageState;
        private readonly Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> _rebind;
        private readonly Func<CancellationToken, Task<WebsiteFirewallApplyState>> _ensureFirewall;
        private readonly Func<CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> _unbind;
        private readonly Func<CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> _refreshCloudState;
        private readonly Func<CancellationToken, Task<JsonBaseResponse>> _checkMembership;
        private readonly Action<Window> _openMembershipCenter;
        private readonly Func<CancellationToken, Task<WebsiteFirewallRuleState>> _checkFirewall;

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly DispatcherTimer _addressTimer;
        private readonly StackPanel _root;
        private readonly TextBlock _deviceText;
        private readonly TextBlock _membershipText;
        private readonly TextBox _deviceNameBox;
        private readonly TextBlock _addressText;
        private readonly TextBlock _firewallText;
        private readonly TextBox _ddnsBox;
        private readonly TextBlock _messageText;
        private readonly Button _retryButton;
        private bool _activateOnShow;
        private bool _busy;
        // 最近一次失败的开关操作（EnableDiscovery/DisableDiscovery），用于“重试”
        private string _failedAct;

        /// <summary>MainWindow 在 unbind 与 openMembershipCenter 之后各传入一个 null（unused1、unused2），本窗口不使用它们。</summary>
        public Ipv6RemoteAccessWindow(
            Func<Ipv6AddressMonitor.Snapshot> readSnapshot,
            Func<bool> requestRefresh,
            Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> register,
            Func<bool, CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> setDiscovery,
            Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> retryDiscovery,
            Func<string> readDdnsHostname,
            Func<string, CancellationToken, Task<string>> saveDdnsHostname,
            Func<CancellationToken, Task<DeviceState>> readPageState,
            Func<string, CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> rebind,
            Func<CancellationToken, Task<WebsiteFirewallApplyState>> ensureFirewall,
            Func<CancellationToken, Task<JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation>>> unbind,
            object unused1,
            Func<CancellationToken, Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>>> refreshCloudState,
            Func<CancellationToken, Task<JsonBaseResponse>> checkMembership,
            Action<Window> openMembershipCenter,
            object unused2,
            string engineerWechat,
            Func<CancellationToken, Task<WebsiteFirewallRuleState>> checkFirewall)
        {
            _readSnapshot = readSnapshot;
            _requestRefresh = requestRefresh;
            _register = register;
            _setDiscovery = setDiscovery;
            _retryDiscovery = retryDiscovery;
            _readDdnsHostname = readDdnsHostname;
            _saveDdnsHostname = saveDdnsHostname;
            _readPageState = readPageState;
            _rebind = rebind;
            _ensureFirewall = ensureFirewall;
            _unbind = unbind;
            _refreshCloudState = refreshCloudState;
            _checkMembership = checkMembership;
            _openMembershipCenter = openMembershipCenter;
            _checkFirewall = checkFirewall;

            Title = "IPv6远程访问";
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            _root = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };

            AddSection("本机设备");
            _deviceText = AddText();
            _deviceNameBox = new TextBox { Text = Environment.MachineName, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "设备名称（1～100字）" };
            MainWindowAppearance.StyleTextBox(_deviceNameBox);
            _root.Children.Add(_deviceNameBox);
            AddButtons(
                CreateButton("登记本机", true, () => RunAsync(RegisterAsync)),
                CreateButton("重新绑定", false, () => RunAsync(RebindAsync)),
                CreateButton("同步云端状态", false, () => RunAsync(RefreshCloudStateAsync)),
                CreateButton("解除绑定", false, () => RunAsync(UnbindAsync)));

            AddSection("会员");
            _membershipText = AddText();
            _membershipText.Text = "IPv6远程访问为会员功能，开启时核验。";
            AddButtons(
                CreateButton("核验会员", false, () => RunAsync(CheckMembershipAsync)),
                CreateButton("开通会员", false, () => _openMembershipCenter?.Invoke(this)));

            AddSection("公网IPv6地址");
            _addressText = AddText();
            AddButtons(CreateButton("重新检测", false, RequestAddressRefresh));

            AddSection("Windows防火墙");
            _firewallText = AddText();
            AddButtons(
                CreateButton("检查", false, () => RunAsync(CheckFirewallAsync)),
                CreateButton("自动配置", false, () => RunAsync(EnsureFirewallAsync)));

            AddSection("远程访问");
            _retryButton = CreateButton("重试上次操作", false, () => RunAsync(RetryDiscoveryAsync));
            _retryButton.IsEnabled = false;
            AddButtons(
                CreateButton("开启远程访问", true, () => RunAsync(EnableAsync)),
                CreateButton("关闭远程访问", false, () => RunAsync(DisableAsync)),
                _retryButton);

            AddSection("DDNS域名（可选）");
            _ddnsBox = new TextBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "已在路由器或DDNS服务中指向本机IPv6的域名" };
            MainWindowAppearance.StyleTextBox(_ddnsBox);
            _root.Children.Add(_ddnsBox);
            AddButtons(CreateButton("保存域名", false, () => RunAsync(SaveDdnsAsync)));

            if (!string.IsNullOrWhiteSpace(engineerWechat))
            {
                AddSection("技术支持");
                AddText().Text = "工程师微信：" + engineerWechat;
            }

            _messageText = AddText();
            _messageText.Foreground = MainWindowAppearance.Gold;
            _messageText.Margin = new Thickness(0, 14, 0, 0);

            MainWindowAppearance.ApplyWindow(this, new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _root });

            _addressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _addressTimer.Tick += (s, e) => ShowAddresses();
            Loaded += (s, e) =>
            {
                ShowAddresses();
                _addressTimer.Start();
                try
                {
                    _ddnsBox.Text = _readDdnsHostname() ?? "";
                }
                catch (InvalidOperationException)
                {
                    // 云端账号尚未确认时读不到，保存时再提示
                }
                RunAsync(async cancellationToken =>
                {
                    await ShowPageStateAsync(cancellationToken);
                    await CheckFirewallAsync(cancellationToken);
                });
            };
            ContentRendered += (s, e) =>
            {
                if (_activateOnShow)
                {
                    Activate();
                    Topmost = true;
                    Topmost = false;
                }
            };
            Closed += (s, e) =>
            {
                _addressTimer.Stop();
                _cancellation.Cancel();
            };
        }

        /// <summary>显示时把窗口带到前台（从托盘菜单打开时主窗口可能不在前台）。</summary>
        public void RequestExplicitActivation()
        {
            _activateOnShow = true;
        }

        #region 界面
        private void AddSection(string title)
        {
            _root.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                Foreground = MainWindowAppearance.White,
                Margin = new Thickness(0, 12, 0, 6)
            });
        }

        private TextBlock AddText()
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MainWindowAppearance.Text, Margin = new Thickness(0, 0, 0, 6) };
            _root.Children.Add(text);
            return text;
        }

        private void AddButtons(params Button[] buttons)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (Button button in buttons)
            {
                button.Margin = new Thickness(0, 0, 8, 6);
                row.Children.Add(button);
            }
            _root.Children.Add(row);
        }

        private static Button CreateButton(string text, bool primary, Action onClick)
        {
            var button = new Button { Content = text, Height = 30, Padding = new Thickness(12, 0, 12, 0) };
            MainWindowAppearance.StyleButton(button,
                primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Card,
                primary ? MainWindowAppearance.White : MainWindowAppearance.Text,
                primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Outline);
            button.Click += (s, e) => onClick();
            return button;
        }

        /// <summary>
        /// 一次只运行一个操作；窗口关闭或账号变化时的取消不提示，其余异常显示在底部。操作后刷新设备状态。
        /// </summary>
        private async void RunAsync(Func<CancellationToken, Task> action)
        {
            if (_busy || _cancellation.IsCancellationRequested)
            {
                return;
            }
            _busy = true;
            _root.IsEnabled = false;
            try
            {
                await action(_cancellation.Token);
                await ShowPageStateAsync(_cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _messageText.Text = ex.Message;
            }
            finally
            {
                _busy = false;
                _root.IsEnabled = true;
            }
        }
        #endregion

        #region 设备
        private async Task ShowPageStateAsync(CancellationToken cancellationToken)
        {
            DeviceState state = await _readPageState(cancellationToken);
            string text = state.State switch
            {
                DeviceBindingState.Bound => "本机已登记到云端。",
                DeviceBindingState.NotBound => "本机尚未登记，请先登记本机。",
                DeviceBindingState.CheckingAccount => "正在确认云端账号…",
                _ => "本机设备记录不可用。"
            };
            _deviceText.Text = string.IsNullOrEmpty(state.Message) ? text : text + "\n" + state.Message;
        }

        private async Task RegisterAsync(CancellationToken cancellationToken)
        {
            ShowResponse(await _register(_deviceNameBox.Text.Trim(), cancellationToken), "本机登记成功。");
        }

        private async Task RebindAsync(CancellationToken cancellationToken)
        {
            ShowResponse(await _rebind(_deviceNameBox.Text.Trim(), cancellationToken), "本机已重新绑定。");
        }

        private async Task RefreshCloudStateAsync(CancellationToken cancellationToken)
        {
            ShowResponse(await _refreshCloudState(cancellationToken), "云端状态已同步。");
        }

        private async Task UnbindAsync(CancellationToken cancellationToken)
        {
            if (DarkMessageBox.Show("解除绑定后，外网将无法通过云端找到本机。确定解除？", "解除绑定",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            ShowResponse(await _unbind(cancellationToken), "已解除绑定。");
        }
        #endregion

        #region 会员
        private async Task<bool> CheckMembershipAsync(CancellationToken cancellationToken)
        {
            JsonBaseResponse response = await _checkMembership(cancellationToken);
            bool member = response.Status == ApiStatusCode.Status_Success;
            _membershipText.Text = member ? "会员有效，可以使用IPv6远程访问。" : "会员未通过核验：" + response.Message;
            return member;
        }
        #endregion

        #region 地址与防火墙
        private void ShowAddresses()
        {
            Ipv6AddressMonitor.Snapshot snapshot = _readSnapshot();
            if (snapshot == null)
            {
                _addressText.Text = "NAS网站未运行，未检测IPv6地址。";
                return;
            }
            string state = snapshot.State switch
            {
                Ipv6AddressMonitor.MonitorState.Pending => "等待检测…",
                Ipv6AddressMonitor.MonitorState.Checking => "正在检测…",
                Ipv6AddressMonitor.MonitorState.NoAddresses => "本机没有公网IPv6地址，请确认光猫、路由器已开启IPv6。",
                Ipv6AddressMonitor.MonitorState.Completed => "检测完成（端口 " + snapshot.Port + "）：",
                Ipv6AddressMonitor.MonitorState.TimedOut => "检测超时，请重新检测。",
                Ipv6AddressMonitor.MonitorState.Failed => "检测失败，请重新检测。",
                _ => "未启动检测。"
            };
            _addressText.Text = string.Join("\n", snapshot.Addresses
                .Select(item => item.Address + "  " + (item.Result?.Status switch
                {
                    NetworkHelper.LocalWebsiteCheckStatus.Success => "网站可访问",
                    NetworkHelper.LocalWebsiteCheckStatus.Failed => "网站无法访问",
                    _ => "未检测"
                }))
                .Prepend(state));
        }

        private void RequestAddressRefresh()
        {
            _messageText.Text = _requestRefresh() ? "已开始重新检测IPv6地址。" : "NAS网站未运行，无法检测IPv6地址。";
            ShowAddresses();
        }

        private async Task CheckFirewallAsync(CancellationToken cancellationToken)
        {
            WebsiteFirewallRuleState state = await _checkFirewall(cancellationToken);
            _firewallText.Text = state switch
            {
                WebsiteFirewallRuleState.Ready => "已放行网站端口的IPv6入站访问。",
                WebsiteFirewallRuleState.Missing => "尚未放行网站端口，请点击“自动配置”。",
                WebsiteFirewallRuleState.FirewallDisabled => "当前网络的Windows防火墙已关闭。",
                WebsiteFirewallRuleState.Desktop => "NAS网站未运行或云端账号未确认，暂不检查。",
                _ => "无法检查防火墙规则，请以管理员身份运行后重试。"
            };
        }

        private async Task EnsureFirewallAsync(CancellationToken cancellationToken)
        {
            WebsiteFirewallApplyState state = await _ensureFirewall(cancellationToken);
            _firewallText.Text = state == WebsiteFirewallApplyState.Success
                ? "已放行网站端口的IPv6入站访问。"
                : state == WebsiteFirewallApplyState.NotApplied
                    ? "NAS网站未运行或云端账号未确认，未修改防火墙。"
                    : WebsiteFirewallAccess.GetIpv6FailureMessage(state);
        }
        #endregion

        #region 远程访问开关与域名
        /// <summary>开启前先向云端核验会员，未通过不开启。</summary>
        private async Task EnableAsync(CancellationToken cancellationToken)
        {
            if (!await CheckMembershipAsync(cancellationToken))
            {
                _messageText.Text = "IPv6远程访问为会员功能，请先开通会员。";
                return;
            }
            ShowDiscovery("EnableDiscovery", await _setDiscovery(true, cancellationToken));
        }

        private async Task DisableAsync(CancellationToken cancellationToken)
        {
            ShowDiscovery("DisableDiscovery", await _setDiscovery(false, cancellationToken));
        }

        private async Task RetryDiscoveryAsync(CancellationToken cancellationToken)
        {
            if (_failedAct == "EnableDiscovery" && !await CheckMembershipAsync(cancellationToken))
            {
                _messageText.Text = "IPv6远程访问为会员功能，请先开通会员。";
                return;
            }
            ShowDiscovery(_failedAct, await _retryDiscovery(_failedAct, cancellationToken));
        }

        private void ShowDiscovery(string act, JsonDetailResponse<RemoteDeviceIdentityStore.ReportConfirmation> response)
        {
            bool success = response.Status == ApiStatusCode.Status_Success;
            _failedAct = success ? null : act;
            _retryButton.IsEnabled = !success;
            if (response.Status == ApiStatusCode.Status_Ipv6_Member_Required)
            {
                _membershipText.Text = "会员未通过核验：" + response.Message;
            }
            _messageText.Text = success
                ? (act == "EnableDiscovery" ? "远程访问已开启。" : "远程访问已关闭。")
                : response.Message;
        }

        private async Task SaveDdnsAsync(CancellationToken cancellationToken)
        {
            _ddnsBox.Text = await _saveDdnsHostname(_ddnsBox.Text.Trim(), cancellationToken) ?? "";
            _messageText.Text = "域名已保存。";
        }
        #endregion

        private void ShowResponse(JsonBaseResponse response, string successText)
        {
            _messageText.Text = response.Status == ApiStatusCode.Status_Success ? successText : response.Message;
        }
    }
}
