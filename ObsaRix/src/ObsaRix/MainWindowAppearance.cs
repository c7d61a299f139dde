using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ObsaRix
{
    /// <summary>
    /// 深色主题的公共画刷与控件样式。画刷都已冻结，可在任意线程和窗口间共用。
    /// </summary>
    internal static class MainWindowAppearance
    {
        internal static readonly Brush Surface = Brush("#111318");   // 窗口底色
        internal static readonly Brush TitleBar = Brush("#111318");  // 系统标题栏（须为纯色）
        internal static readonly Brush Card = Brush("#191B22");      // 卡片、输入框
        internal static readonly Brush Outline = Brush("#2C2F3C");   // 边框、分隔线
        internal static readonly Brush Text = Brush("#E2E8F0");      // 正文
        internal static readonly Brush Muted = Brush("#94A3B8");     // 次要文字
        internal static readonly Brush White = Brush("#FFFFFF");
        internal static readonly Brush Cyan = Brush("#38BDF8");      // 强调色
        internal static readonly Brush Gold = Brush("#FBBF24");
        internal static readonly Brush Warning = Brush("#F59E0B");

        /// <summary>
        /// 由 "#RRGGBB" 或 "#AARRGGBB" 生成冻结的纯色画刷。
        /// </summary>
        internal static Brush Brush(string color)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// 滚动条：透明轨道，滑块用边框色。
        /// </summary>
        internal static Style ScrollBarStyle()
        {
            var style = new Style(typeof(ScrollBar));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Outline));
            style.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
            return style;
        }

        /// <summary>
        /// 圆角按钮：模板绑定背景、边框，替换掉构造时设置的模板。
        /// </summary>
        internal static void StyleButton(Button button, Brush background, Brush foreground, Brush border)
        {
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            root.AppendChild(content);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            button.Background = background;
            button.Foreground = foreground;
            button.BorderBrush = border;
            // 悬停时略微提亮，禁用时变暗
            button.MouseEnter += (s, e) => button.Opacity = 0.85;
            button.MouseLeave += (s, e) => button.Opacity = button.IsEnabled ? 1 : 0.5;
            button.IsEnabledChanged += (s, e) => button.Opacity = button.IsEnabled ? 1 : 0.5;
        }

        internal static void StyleTextBox(TextBox textBox)
        {
            textBox.Background = Card;
            textBox.Foreground = Text;
            textBox.BorderBrush = Outline;
            textBox.CaretBrush = Cyan;
            textBox.SelectionBrush = Cyan;
        }

        internal static void StyleComboBox(ComboBox comboBox)
        {
            comboBox.Background = Card;
            comboBox.Foreground = Text;
            comboBox.BorderBrush = Outline;
        }

        /// <summary>
        /// 给代码生成界面的窗口套用深色外观。root 还不是窗口内容时放入窗口；cornerRadius 大于 0 时
        /// 外包一层圆角卡片；adaptive 时窗口高度不超过工作区。
        /// </summary>
        internal static void ApplyWindow(Window window, FrameworkElement root, double cornerRadius = 12, bool adaptive = true)
        {
            window.Background = Surface;
            window.Foreground = Text;
            window.FontFamily = new FontFamily("Microsoft YaHei UI");
            if (!ReferenceEquals(window.Content, root) && root.Parent == null)
            {
                window.Content = cornerRadius > 0
                    ? new Border { CornerRadius = new CornerRadius(cornerRadius), Background = Surface, Child = root }
                    : root;
            }
            if (adaptive)
            {
                window.MaxHeight = SystemParameters.WorkArea.Height;
            }
        }

        /// <summary>
        /// 在饼图圆环中央加“存储空间”说明，与饼图同在 host 的一个单元格内。
        /// </summary>
        internal static void AddStorageCaption(Panel host, FrameworkElement chart)
        {
            var caption = new TextBlock
            {
                Text = "存储空间",
                FontSize = 12,
                Foreground = Muted,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                // 图例占底部 28，圆环中心在其余高度的一半处
                Margin = new Thickness(chart.Margin.Left, chart.Margin.Top + (chart.Height - 28) / 2 - 8, chart.Margin.Right, 0)
            };
            host.Children.Add(caption);
        }

        /// <summary>
        /// 启动页标语的微光效果：透明度在 0.55 与 1 之间往复。
        /// </summary>
        internal static void ApplyStartupSloganShimmer(UIElement slogan)
        {
            var shimmer = new DoubleAnimation(0.55, 1.0, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            slogan.BeginAnimation(UIElement.OpacityProperty, shimmer);
        }
    }
}
