using System.Windows;
using System.Windows.Controls;

namespace ObsaRix.Setting
{
    /// <summary>
    /// 开启IPv6远程访问前的条件说明。用户确认“继续”时 DialogResult 为 true，再打开远程访问设置窗口。
    /// </summary>
    public class Ipv6ActivationConditionsWindow : Window
    {
        private static readonly string[] Conditions =
        {
            "宽带已分配公网IPv6地址（光猫、路由器已开启IPv6）。",
            "路由器防火墙允许从外网访问本机的IPv6地址。",
            "本机NAS网站已启动，Windows防火墙放行网站端口（下一步可自动配置）。",
            "访问端（如手机流量、其他网络）也有IPv6网络。",
            "IPv6远程访问为会员功能，开启时会核验会员状态。"
        };

        public Ipv6ActivationConditionsWindow()
        {
            Title = "IPv6远程访问开启条件";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = "开启前请确认以下条件：",
                FontSize = 15,
                Foreground = MainWindowAppearance.White,
                Margin = new Thickness(0, 0, 0, 10)
            });
            for (int i = 0; i < Conditions.Length; i++)
            {
                root.Children.Add(new TextBlock
                {
                    Text = (i + 1) + ". " + Conditions[i],
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = MainWindowAppearance.Text,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            var continueButton = new Button { Content = "我已了解，继续", Padding = new Thickness(12, 0, 12, 0), Height = 32, IsDefault = true };
            MainWindowAppearance.StyleButton(continueButton, MainWindowAppearance.Cyan, MainWindowAppearance.White, MainWindowAppearance.Cyan);
            continueButton.Click += (s, e) => DialogResult = true;
            var cancelButton = new Button { Content = "取消", Width = 80, Height = 32, IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
            MainWindowAppearance.StyleButton(cancelButton, MainWindowAppearance.Card, MainWindowAppearance.Text, MainWindowAppearance.Outline);
            buttons.Children.Add(continueButton);
            buttons.Children.Add(cancelButton);
            root.Children.Add(buttons);

            MainWindowAppearance.ApplyWindow(this, root);
        }
    }
}
