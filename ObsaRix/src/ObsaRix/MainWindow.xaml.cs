/*
 * Builds three parts of the main window in code: a startup view of logo, slogan, slim progress
 * bar, percentage label and version footer, a card-style address row that links to the local
 * website, and a flow that checks and adds a Windows Firewall inbound rule for the website port.
 * The startup view stacks controls with the shared fields top, w, h and left as a moving layout
 * cursor, and keeps the progress bar and percentage label in fields. Address rows take their
 * strings from the IPv6 list merged with IpList. Both firewall methods snapshot the current
 * website port, recheck it and the logout/exit flags after each await, and drop results that have
 * gone stale. An interlocked flag lets only one binding request run at a time.
 */
using ObsaRix.BLL;
using ObsaRix.Config;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObsaRix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds every control to updateGrid with top alignment and a top margin taken from the
        /// running top field, which grows after each control by its height plus a gap. The version
        /// label is the exception: it is bottom-anchored and ignores top. Because w, h, left and
        /// top are instance fields, the values left in them after this returns are those of the
        /// last control placed.
        /// </summary>
        private void CreateUpdateInfoView()
        {
            // The stack starts at 20% of the form height; for example FormHeight 600 gives top =
            // 120.
            top = FormHeight * 0.2f;                                                                                                                                                                                           // 评估距离顶部高度
            w = 68;                                                                                                                                                                                                            // 屏幕logo宽度
            h = 68;                                                                                                                                                                                                            // 屏幕logo高度
            left = 0;                                                                                                                                                                                                          // logo 左侧偏移
            string LogoPath = @"pack://application:,,,/ObsaRix;component/Resource/icon_logo_round.png";                                                                                                                        // logo图片
            // Height takes w and Width takes h; both are 68, so the logo stays square.
            Image iv_Logo = new Image()
            {
                Name = "iv_logo",
                Height = w,
                Width = h,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LogoPath))
            };  // 初始化logo控件
            updateGrid.Children.Add(iv_Logo);
            // MainWindow.Margin is read through the type name, so it is a static member declared
            // on the class, not the window's own Margin property. With top 120 the slogan starts
            // at 188 plus that value.
            top += h + MainWindow.Margin;

            w = FormWidth * 0.9;
            h = 30;
            string sloganText = "让您的时间更有价值";
            // The panel is horizontally centred and sized by its content. Its three children, a
            // brand label, a small dot and the slogan text, are each centred vertically inside the
            // 30-pixel height.
            StackPanel lab_slogan_panel = new StackPanel
            {
                Name = "lab_slogan_panel",
                Height = h,
                Margin = new Thickness(0, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            Label lab_slogan_brand = new Label
            {
                FontSize = 14,
                Foreground = MainWindowAppearance.Text,
                Content = "易等",
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0)
            };
            System.Windows.Shapes.Ellipse slogan_separator = new System.Windows.Shapes.Ellipse
            {
                Width = 4,
                Height = 4,
                Fill = Brushes.White,
                Opacity = 0.3,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Label lab_slogan_value = new Label
            {
                FontSize = 14,
                Foreground = MainWindowAppearance.Text,
                Content = sloganText,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0)
            };
            lab_slogan_panel.Children.Add(lab_slogan_brand);
            lab_slogan_panel.Children.Add(slogan_separator);
            lab_slogan_panel.Children.Add(lab_slogan_value);
            // The shimmer receives the panel after all three children are added and before the
            // panel enters the visual tree.
            MainWindowAppearance.ApplyStartupSloganShimmer(lab_slogan_panel);
            updateGrid.Children.Add(lab_slogan_panel);
            // Moves the cursor past the 30-pixel slogan row plus a 5-pixel gap.
            top += h + 5;

            // The bar is 43% of the form width and centred; for example FormWidth 800 gives 344
            // pixels.
            w = FormWidth * 0.43;
            h = 4;
            // Height, border, background and foreground set here are overwritten by the statements
            // below. Only name, width, margin, alignment and the starting Value of 0 survive.
            pbUnzipProgress = new ProgressBar
            {
                Name = "pb_unzip_progress",
                Height = h,
                Width = w,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                Foreground = ((SolidColorBrush)new BrushConverter().ConvertFrom("#FF00A0E9")),
                // 使用空心进度条，底部白色，进度显示蓝色
                Background = Brushes.WhiteSmoke,
                Value = 0
            };
            // pbHeight sets the bar's final height and radius rounds both template borders. The
            // cursor still advances by h (4) rather than by pbHeight.
            double pbHeight = 5;
            double radius = 2;
            pbUnzipProgress.Height = pbHeight;
            pbUnzipProgress.BorderThickness = new Thickness(0);
            // Dark track colour, delivered to PART_Track through the template binding below.
            pbUnzipProgress.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#272930")); // 底部轨道背景色
                                                                                                                  // 设置水平渐变色
            var linearGradientBrush = new System.Windows.Media.LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5)
            };
            // Start and end points share y = 0.5, so the gradient runs left to right. The two end
            // colours come from ColorManager and the middle stop is fixed.
            linearGradientBrush.GradientStops = new GradientStopCollection
            {
                new GradientStop((Color)ColorConverter.ConvertFromString(ColorManager.ColorBasic), 0.0),        // 渐变色起始点
                new GradientStop((Color)ColorConverter.ConvertFromString("#42D6CA"), 0.5),     // 中间色
                new GradientStop((Color)ColorConverter.ConvertFromString(ColorManager.ColorFolder), 1.0) // 渐变色结束点
            };
            pbUnzipProgress.Foreground = linearGradientBrush;

            // 定义控件模板，为 PART_Track 和 PART_Indicator 设置圆角
            var progressBarTemplate = new FrameworkElementFactory(typeof(Grid));
            var track = new FrameworkElementFactory(typeof(Border), "PART_Track");
            track.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            track.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ProgressBar.BackgroundProperty));
            progressBarTemplate.AppendChild(track);
            var indicator = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
            indicator.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            indicator.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(ProgressBar.ForegroundProperty));
            progressBarTemplate.AppendChild(indicator);
            pbUnzipProgress.Template = new ControlTemplate(typeof(ProgressBar))
            {
                VisualTree = progressBarTemplate
            };

            // Determinate mode makes Value, not an animation, set the indicator width. Value 0 on
            // the default 0–100 range starts the bar empty.
            pbUnzipProgress.IsIndeterminate = false;
            updateGrid.Children.Add(pbUnzipProgress);

            // Advances by 4 + 2 = 6 pixels, so the percentage label sits just under the bar.
            top += h + 2;

            w = FormWidth;
            h = 30;
            // Full-width label with centred text. Its starting "0%" matches the bar's Value of 0.
            labProgressPersent = new Label
            {
                Name = "lab_progress_persent",
                Content = "0%",
                Height = h,
                Width = w,
                Foreground = ((SolidColorBrush)new BrushConverter().ConvertFrom("#FF999999")),
                Opacity = 0.5,
                FontSize = 10,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            updateGrid.Children.Add(labProgressPersent);
            // Reuses w = FormWidth and h = 30 from the percentage label. The bottom alignment with
            // a 20-pixel bottom margin pins it to the grid's foot whatever top holds. The text
            // ends with AppVersion.ToString() after a "v".
            Label lab_version = new Label()
            {
                Width = w,
                Height = h,
                Margin = new Thickness(0, 0, 0, 20),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Foreground = ((SolidColorBrush)new BrushConverter().ConvertFrom("#FF999999")),
                FontSize = 10,
                Opacity = 0.6,
                Content = "酷思义版权所有 当前版本号：v" + AppVersion.ToString()
            };
            updateGrid.Children.Add(lab_version);
        }
        /// <summary>
        /// Returns NetworkHelper's IPv6 list as an array. On the three listed network exception
        /// types it logs and returns an empty array, so the display falls back to IPv4 entries
        /// alone. Any other exception propagates to the caller.
        /// </summary>
        private static string[] ReadDashboardIpv6Addresses()
            {
                try
                {
                    return NetworkHelper.GetIPv6Addresses().ToArray();
                }
                catch (Exception ex) when (ex is NetworkInformationException
                    || ex is InvalidOperationException
                    || ex is SocketException)
                {
                LogUtils.LogError("Dashboard.AddressRead",
                    "读取主窗口IPv6候选失败，暂使用IPv4地址。", ex);
                return Array.Empty<string>();
                }
            }

            private string[] GetDashboardDisplayAddresses()
            {
                return _mStringArrayIpv6Addresses
                    .Concat(IpList ?? new List<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        /// <summary>
        /// 动态创建带自定义间距、悬停变色及独立按钮的 IP Grid
        /// </summary>
        private Grid CreateIpRow(string ip, double width, double height, bool recommended = false)
        {
            // The Transparent background, unlike a null one, makes the whole row area
            // hit-testable, so the hover handlers fire anywhere over it.
            var grid = new Grid
            {
                Width = width,
                Height = height,
                Cursor = System.Windows.Input.Cursors.Arrow,
                Background = System.Windows.Media.Brushes.Transparent
            };

            // A null, empty or unparseable string yields a plain row with only a "connect to Wi-Fi
            // or cable" message and no buttons. Passing an empty string is therefore how the
            // no-address state is shown.
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out IPAddress address))
            {
                grid.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "未检测到可用访问地址，请连接 Wi-Fi 或网线",
                    FontSize = 12,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                });
                return grid;
            }

            bool isIpv6 = address.AddressFamily == AddressFamily.InterNetworkV6;
            // An IPv6 address gets the IPv6 tooltip whatever recommended says. Only for other
            // families does the recommended flag pick between the two remaining texts.
            grid.ToolTip = isIpv6 ? "本机公网IPv6候选（未验证外网可达性）；悬停可查看其他IPv6/IPv4地址"
                    : recommended ? "推荐局域网地址（未验证其他设备连通性）；悬停可查看其他候选地址"
                    : "局域网候选地址，访问取决于设备网络和防火墙设置";

            // The card fills the row, and the row's enter/leave handlers swap its background
            // between the hover and resting colours.
            var cardBorder = new Border
            {
                Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#191b22"),
                BorderBrush = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#2c2f3c"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 0, 10, 0)
            };
            grid.Children.Add(cardBorder);

            grid.MouseEnter += (s, e) =>
            {
                cardBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#242733");
            };
            grid.MouseLeave += (s, e) =>
            {
                cardBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#191b22");
            };

            Grid innerLayout = new Grid();
            cardBorder.Child = innerLayout;

            // The star column gives the address text all width left over after the two auto-sized
            // button columns, so long addresses are the part that gets trimmed.
            innerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            innerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            innerLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string urlPath = new UriBuilder(Uri.UriSchemeHttp, address.ToString(), WebSitePort).Uri.GetLeftPart(UriPartial.Authority);
            // NetworkHelper.IsGlobalIPv6Candidate picks the public or internal prefix. The prefix
            // goes only into the displayed text; urlPath stays a bare URL for the QR code.
            string addressType = NetworkHelper.IsGlobalIPv6Candidate(address)
                ? "【公网】"
                : "【内网】";
            string ipUrl = addressType + urlPath;

            // NoWrap with CharacterEllipsis cuts long text to the column width; the tooltip
            // repeats the full text.
            var mTextBlockIp = new System.Windows.Controls.TextBlock
            {
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Text = ipUrl,
                Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#38bdf8"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Arrow,
                ToolTip = ipUrl + "\n点击二维码查看、复制完整地址；固定内网地址请使用“设置”入口。"
            };
            mTextBlockIp.MouseEnter += (s, e) =>
            {
                mTextBlockIp.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#bae6fd");
            };
            mTextBlockIp.MouseLeave += (s, e) =>
            {
                mTextBlockIp.Foreground = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#38bdf8");
            };

            // Local factory shared by the settings and QR buttons. The geometry string is parsed
            // into a stroked icon scaled uniformly into 16×16, hover swaps background and stroke
            // colours, and the action runs on left-button press rather than release.
            Border CreateActionButton(string pathData, Action<object, System.Windows.Input.MouseButtonEventArgs> clickAction, Thickness margin)
            {
                var btnBorder = new Border
                {
                    Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#242733"),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6),
                    Margin = margin,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var iconPath = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(pathData),
                    Stroke = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#38bdf8"),
                    StrokeThickness = 2,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Width = 16,
                    Height = 16
                };
                btnBorder.Child = iconPath;

                btnBorder.MouseEnter += (s, e) =>
                {
                    btnBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#4C0ea5e9");
                    iconPath.Stroke = System.Windows.Media.Brushes.White;
                };
                btnBorder.MouseLeave += (s, e) =>
                {
                    btnBorder.Background = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#242733");
                    iconPath.Stroke = (System.Windows.Media.Brush)new BrushConverter().ConvertFrom("#38bdf8");
                };
                btnBorder.MouseLeftButtonDown += (s, e) =>
                {
                    clickAction(s, e);
                };

                return btnBorder;
            }

            Grid.SetColumn(mTextBlockIp, 0);
            innerLayout.Children.Add(mTextBlockIp);

            var settingsButton = CreateActionButton(
                "M21 12a9 9 0 01-9 9m9-9a9 9 0 00-9-9m9 9H3m9 9a9 9 0 01-9-9m9 9c1.657 0 3-4.03 3-9s-1.343-9-3-9m0 18c-1.657 0-3-4.03-3-9s1.343-9 3-9m-9 9a9 9 0 019-9",
                (s, e) =>
                {
                    // Marking the press handled stops it bubbling to the row and the window behind
                    // it.
                    e.Handled = true;
                    OpenIpv6RemoteAccessSettings();
                },
                new Thickness(0, 0, 8, 0));
            Grid.SetColumn(settingsButton, 1);
            settingsButton.ToolTip = "IPv6远程访问";
            // Copies the tooltip text into the automation name so assistive tools announce the
            // same label. It must run after ToolTip is set, or the name would be empty.
            System.Windows.Automation.AutomationProperties.SetName(
                settingsButton,
                System.Convert.ToString(settingsButton.ToolTip, System.Globalization.CultureInfo.InvariantCulture));
            innerLayout.Children.Add(settingsButton);

            Border qrButton = CreateActionButton(
                "M12 4v1m6 11h2m-6 0h-2v4m0-11v3m0 0h.01M12 12h4.01M16 20h4M4 12h4m12 0h.01M5 8h2a1 1 0 001-1V5a1 1 0 00-1-1H5a1 1 0 00-1 1v2a1 1 0 001 1zm12 0h2a1 1 0 001-1V5a1 1 0 00-1-1h-2a1 1 0 00-1 1v2a1 1 0 001 1zM5 20h2a1 1 0 001-1v-2a1 1 0 00-1-1H5a1 1 0 00-1 1v2a1 1 0 001 1z",
                (s, e) =>
                {
                    e.Handled = true;
                    WindowDisplay.Show(new QrCodeWindow(urlPath + "/guide_page.html")
                    {
                        Owner = this
                    }, this);
                },
                new Thickness(0));
            Grid.SetColumn(qrButton, 2);
            // The tooltip text depends on the address family; the automation name below copies
            // whichever one was chosen.
            qrButton.ToolTip = isIpv6 ? "显示此IPv6地址的访问二维码" : "显示此内网地址的访问二维码";
            System.Windows.Automation.AutomationProperties.SetName(
                qrButton,
                System.Convert.ToString(qrButton.ToolTip, System.Globalization.CultureInfo.InvariantCulture));
            innerLayout.Children.Add(qrButton);

            return grid;
        }

        /// <summary>
        /// Returns true when the firewall state is Ready and false when it is Missing or Blocked.
        /// It returns null for a port outside 1–65535, for CheckFailed or any other state, or when
        /// the result went stale. Port 0, for example, returns null without running a check.
        /// </summary>
        private async Task<bool?> ReadSettingsPortBindingAsync()
        {
            int port = mWebsiteProcessManager?.WebsitePort ?? WebSitePort;
            if (port < 1 ||
                port > 65535)
            {
                return null;
            }

            WebsiteFirewallRuleState state =
                await WebsiteFirewallAccess.CheckAsync(
                    port,
                    Path.Combine(WebSitePath, CalteTraEXE));
            // The check is awaited, so the port may have changed or logout or exit may have begun
            // meanwhile. A result for an old port is reported as null, not as a stale true or
            // false.
            if (port !=
                    (mWebsiteProcessManager?.WebsitePort ?? WebSitePort) ||
                _isLoggingOut || _mBooleanApplicationExiting)
            {
                return null;
            }

            switch (state)
            {
                case WebsiteFirewallRuleState.Ready:
                    return true;
                case WebsiteFirewallRuleState.Missing:
                case WebsiteFirewallRuleState.Blocked:
                    return false;
                default:
                    return null;
            }
        }

        private async Task BindWebsitePortAsync()
        {
            // Exchange sets the flag to 1 and returns its old value. A non-zero result means
            // another request is running, so this call leaves at once. The return sits before the
            // try block, so the finally cannot clear a flag owned by the running request.
            if (Interlocked.Exchange(ref _mInt32WebsiteFirewallRequestRunning, 1) != 0)
            {
                return;
            }
            // Incremented on each request that passes the guard, even one that then exits for an
            // invalid port.
            _mInt32WebsiteFirewallCheckVersion++;
            // Snapshot of the port. Every later staleness test compares the live port with this
            // value.
            int port = mWebsiteProcessManager?.WebsitePort ?? WebSitePort;
            try
            {
                // This return is inside the try block, so the finally still releases the request
                // flag.
                if (port < 1 ||
                    port > 65535 ||
                    _isLoggingOut || _mBooleanApplicationExiting)
                {
                    return;
                }

                string applicationPath = Path.Combine(WebSitePath, CalteTraEXE);
                WebsiteFirewallRuleState state =
                    await WebsiteFirewallAccess.CheckAsync(port, applicationPath);
                // Silently abandons the flow if the port changed or shutdown began while the state
                // check was awaited.
                if (port != (mWebsiteProcessManager?.WebsitePort ?? WebSitePort) ||
                    _isLoggingOut || _mBooleanApplicationExiting)
                {
                    return;
                }
                // Ready ends the flow with an informational message and no rule change.
                if (state == WebsiteFirewallRuleState.Ready)
                {
                    DarkMessageBox.Show(
                        $"当前网络下 TCP {port} 已具备入站放行条件，无需重复绑定。",
                        "端口绑定",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }
                // CheckFailed warns that nothing was changed and points to retrying from settings.
                if (state == WebsiteFirewallRuleState.CheckFailed)
                {
                    DarkMessageBox.Show(
                        "暂时无法确认端口绑定状态，尚未修改规则。请稍后通过“设置 → 端口绑定”重试。",
                        "端口绑定",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                // An allow rule cannot override a blocking rule, so Blocked shows guidance instead
                // of offering to add one.
                if (state == WebsiteFirewallRuleState.Blocked)
                {
                    ShowWebsitePortBlockedMessage(port);
                    return;
                }

                // Reached only for the remaining state, a missing rule. Ready, CheckFailed and
                // Blocked have each returned above with their own message.
                MessageBoxResult confirmation = DarkMessageBox.Show(
                    this,
                    $"是否为 TCP {port} 端口添加 Windows 防火墙入站规则？\r\n\r\n允许专用和公用网络中的本地子网设备访问易等 NAS。点击“是”后将申请管理员权限。",
                    "端口绑定",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Anything but Yes ends the flow. The port and lifecycle are rechecked because the
                // dialog can stay open for any length of time.
                if (confirmation != MessageBoxResult.Yes ||
                    (port !=
                     (mWebsiteProcessManager?.WebsitePort ?? WebSitePort) ||
                     _isLoggingOut || _mBooleanApplicationExiting))
                {
                    return;
                }

                // Adds the rule for the same snapshot port and executable path that were checked.
                // The confirmation text tells the user this asks for administrator rights.
                WebsiteFirewallApplyState result =
                    await WebsiteFirewallAccess.EnsureAsync(
                        port,
                        applicationPath);
                // Only shutdown is tested here; a port change during this await is handled in the
                // success text instead.
                if (_isLoggingOut || _mBooleanApplicationExiting)
                {
                    return;
                }
                if (result == WebsiteFirewallApplyState.Success)
                {
                    LogUtils.LogInfo(
                        $"Windows 防火墙规则 CalteTra 已允许专用和公用网络的本地子网访问 TCP {port}，边缘遍历已禁用。",
                        LogType.Debug);
                    // Compares the live port with the snapshot. For example, binding 8080 while
                    // the site has moved to 8081 reports the bind but asks the user to reopen
                    // settings.
                    int currentPort =
                        mWebsiteProcessManager?.WebsitePort ?? WebSitePort;
                    DarkMessageBox.Show(
                        port == currentPort
                            ? $"TCP {port} 端口绑定成功。"
                            : $"TCP {port} 端口已绑定，但网站端口已变化，请重新打开设置检查。",
                        "端口绑定",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else if (result == WebsiteFirewallApplyState.PolicyBlocked)
                {
                    // A policy block found while applying gets the same guidance as a block found
                    // by the check.
                    ShowWebsitePortBlockedMessage(port);
                }
                else
                {
                    // Every result other than Success, PolicyBlocked and PermissionDenied falls into the
                    // generic failure text. Both texts are logged as errors as well as shown.
                    string details = result == WebsiteFirewallApplyState.PermissionDenied
                        ? "未完成管理员授权，端口尚未绑定。需要时可再次点击“设置 → 端口绑定”重试。"
                        : "端口绑定或复查失败，尚未确认放行。请检查系统权限后通过“设置 → 端口绑定”重试。";
                    // Logged through LogInfo with the LogErr type, so failures are recorded as
                    // errors with the same text the user sees.
                    LogUtils.LogInfo(
                        $"Windows 防火墙 TCP {port} 绑定未完成：{details}",
                        LogType.LogErr);
                    DarkMessageBox.Show(
                        details,
                        "端口绑定",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check, the dialogs or the apply step ends here and is
                // logged with its message. The warning dialog is skipped during logout or exit.
                LogUtils.LogInfo(
                    $"Windows 防火墙 TCP {port} 端口绑定异常：{ex.Message}",
                    LogType.LogErr);
                if (!_isLoggingOut && !_mBooleanApplicationExiting)
                {
                    DarkMessageBox.Show(
                        "端口绑定未完成，请稍后重试。",
                        "端口绑定",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Runs on every path that entered the try block, exceptions included, so a later
                // click can start a new request.
                Interlocked.Exchange(
                    ref _mInt32WebsiteFirewallRequestRunning,
                    0);
            }
        }

        /// <summary>
        /// Shared warning for a Blocked check result and a PolicyBlocked apply result. It only
        /// shows a dialog owned by this window and changes no rules.
        /// </summary>
        private void ShowWebsitePortBlockedMessage(int port)
        {
            DarkMessageBox.Show(
                this,
                $"TCP {port} 检测到可能生效的入站阻止规则，新增允许规则不能覆盖它。\r\n\r\n请打开“Windows Defender 防火墙 → 高级设置 → 入站规则”，核对网站程序 CalteTra.exe 或该端口的阻止规则。仅在确认是误点取消留下的规则后，由管理员处理；企业策略请联系管理员。\r\n\r\n处理后再次点击“设置 → 端口绑定”检查。本程序不会自动删除阻止规则。",
                "端口规则需检查",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
