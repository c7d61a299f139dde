/*
 * Shows a short-lived message on top of a Grid. GetTopCanvas finds or adds a tagged Canvas that
 * covers the whole Grid. ShowMessage replaces any earlier message on that canvas, builds an icon
 * and a scrolling text block, fades the result in and sizes and centers it through
 * UpdateSizeAndPosition. AutoHideAsync then waits, holds the message while the user hovers or
 * focuses it, and fades it out and removes it. The Tag strings "Topguanggao" and "Popup" are the
 * shared state that lets later calls find the same canvas and the message already shown, so each
 * Grid shows at most one message at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace ObsaRix.View
{
    public static class PopupHelper
    {
        #region 消息提示
        /// <summary>
        /// 显示消息，支持多行显示，宽度不足时自动换行，超出最大行数后可滚动查看
        /// </summary>
        /// <param name="grid">父容器</param>
        /// <param name="msg">显示内容</param>
        public static void ShowMessage(Grid grid, string msg, string pic)
        {
            // 获取顶层 Canvas
            var canvas = GetTopCanvas(grid);

            // 找到是否已有存在的消息框(Tag 为 "Popup")
            var existingPopup = canvas.Children.OfType<Border>().FirstOrDefault(b => (string)b.Tag == "Popup");
            // Removing the old message here also stops its pending auto-hide, because
            // AutoHideAsync exits once its border is no longer on the canvas.
            if (existingPopup != null)
            {
                // 如果存在，移除旧的消息框
                canvas.Children.Remove(existingPopup);
            }

            // 创建一个支持阴影的 Border 容器
            var border = new Border
            {
                Tag = "Popup",
                Background = (Brush)new BrushConverter().ConvertFrom("#FFFFFF"), // 背景色
                Padding = new Thickness(20, 10, 20, 10), // 内边距
                CornerRadius = new CornerRadius(8), // 圆角
                Opacity = 0, // 初始透明度为 0
                BorderBrush = (Brush)new BrushConverter().ConvertFrom("#FFE5EE"), // 边框颜色
                BorderThickness = new Thickness(1), // 边框厚度
                // 添加短阴影效果
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,  // 阴影颜色
                    Opacity = 0.35,
                    BlurRadius = 22, // 阴影模糊半径
                    ShadowDepth = 6, // 阴影深度（离内容的距离）    
                    Direction = 270, // 阴影方向
                }
            };

            // 创建一个水平布局的 Grid，用于放置图像和文本块
            var grid_image_msg = new Grid();
            // The Auto column fits the 22-pixel icon plus its 10-pixel right margin, and the star
            // column takes the rest, so the text wraps within the message's maximum width.
            grid_image_msg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 图像列
            grid_image_msg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 文字部分
            var img = new Image
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 10, 0), // 边距
                VerticalAlignment = VerticalAlignment.Center,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + pic)), // 设置图片资源
            };
            grid_image_msg.Children.Add(img); // 将图像添加到第一列
            // 设置文本块属性，支持显示多行内容
            var txt = new TextBlock
            {
                Name = "Txt",
                Text = msg,
                TextWrapping = TextWrapping.Wrap, // 自动换行，确保长文字不超出容器
                TextTrimming = TextTrimming.None, // 禁用默认裁剪，避免显示省略号
                TextAlignment = TextAlignment.Center, // 文本居中对齐
                VerticalAlignment = VerticalAlignment.Center, // 垂直居中对齐
                Foreground = (Brush)new BrushConverter().ConvertFrom("#FD477E"), // 设置文本颜色
                FontFamily = new FontFamily("Segoe UI"), // 设置字体为 "Segoe UI"
                FontSize = 14, // 设置字体大小
            };

            // 将文本块放入滚动容器中，以便内容超出高度时可滚动查看
            var sp = new ScrollViewer
            {
                Name = "scrollViewer1", // 滚动查看器的名称
                Content = txt, // 将文本块放在滚动容器内
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, // 垂直滚动条自动显示
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, // 禁用水平滚动条，确保内容与容器同宽
                VerticalAlignment = VerticalAlignment.Center, // 垂直居中对齐
            };
            // Column 1 is the star column defined above.
            Grid.SetColumn(sp, 1);
            grid_image_msg.Children.Add(sp); // 将文本区域添加到第二列
            // 将 Grid 放入 Border 中
            border.Child = grid_image_msg;

            // 将 Border 设置到 Canvas 顶层
            Panel.SetZIndex(border, 1000); // Z 轴排序，确保消息框位于最上层
            canvas.Children.Add(border); // 将 Border 添加到 Canvas
            // After finishing, the fade-in holds Opacity at 1; AutoHideAsync reads that value as
            // the start of its fade-out.
            border.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5))); // 淡入

            // ---------- 动态计算和更新消息框的大小和位置 ----------
            SizeChangedEventHandler _UpdateSizeAndPosition = EventHandler;
            // This local function serves both as the Loaded handler and, through delegate
            // contravariance, as a SizeChangedEventHandler, since SizeChangedEventArgs derives
            // from RoutedEventArgs.
            void EventHandler(object s, RoutedEventArgs e)
            {
                UpdateSizeAndPosition(grid, canvas, border, sp);
            }

            // 当消息框加载时，动态更新其大小和位置
            border.Loaded += EventHandler;
            // Unloaded detaches the handlers so the border no longer responds to later Loaded or
            // SizeChanged events.
            border.Unloaded += (o, s) =>
            {
                border.Loaded -= EventHandler;
                border.SizeChanged -= _UpdateSizeAndPosition;
            };

            // 首次计算大小和位置
            UpdateSizeAndPosition(grid, canvas, border, sp);
            // The task is discarded, so ShowMessage returns at once; called on the UI thread, each
            // await resumes there, which is what lets AutoHideAsync touch the controls.
            _ = AutoHideAsync(canvas, border); // 异步调用自动隐藏方法
        }

        // 动态更新消息框的大小和位置
        private static void UpdateSizeAndPosition(Grid parent, Canvas canvas, Border border, ScrollViewer sp)
        {
            // 计算可用宽度
            double availableWidth = canvas.ActualWidth > 0 ? canvas.ActualWidth : parent.ActualWidth;
            // Width falls back from canvas to parent actual width, then to the parent's set Width,
            // and finally to 330.
            if (availableWidth <= 0)
            {
                availableWidth = double.IsNaN(parent.Width) ? 330 : parent.Width; // 默认宽度
            }

            // 计算可用高度
            double availableHeight = canvas.ActualHeight > 0 ? canvas.ActualHeight : parent.ActualHeight;
            if (availableHeight <= 0)
            {
                availableHeight = SystemParameters.WorkArea.Height;
            }

            // 设置顶部固定边距比例
            double minTopMargin = Math.Min(50, Math.Max(0, availableHeight / 5));

            // 设置最大宽度与最大高度，并确保它们不会小于 1
            border.MaxWidth = Math.Max(1, Math.Min(440, availableWidth - 16));
            // The extra 2 taken off for the scroll viewer covers the top and bottom border lines.
            border.MaxHeight = Math.Max(1, availableHeight - minTopMargin - 16);

            // 限制滚动容器的最大高度
            sp.MaxHeight = Math.Max(1, border.MaxHeight - border.Padding.Top - border.Padding.Bottom - 2);

            // 测量消息框实际大小
            border.Measure(new Size(border.MaxWidth, border.MaxHeight));
            // DesiredSize includes padding and border and is capped by MaxWidth, so the message is
            // centered by its real width.
            var messageBoxWidth = border.DesiredSize.Width;

            // 设置左边和顶部的位置
            Canvas.SetLeft(border, Math.Max(0, (availableWidth - messageBoxWidth) / 2));
            Canvas.SetTop(border, minTopMargin);
        }
        // 异步显示消息后，自动隐藏
        private static async Task AutoHideAsync(Canvas Canvas, Border border)
        {
            // 延迟 3 秒，不影响 UI 线程
            await Task.Delay(3000);

            // 鼠标是否在其中，如果在则延迟0.5秒
            while (Canvas.Children.Contains(border) && (border.IsMouseOver || border.IsKeyboardFocusWithin))
            {
                // The message stays while the pointer is over it or it holds keyboard focus,
                // checked every 500 ms, and this stops at once if it has been removed.
                await Task.Delay(500);
            }

            // 如果 border 已经被删除或正在删除中，则直接退出
            if (!Canvas.Children.Contains(border) || Canvas.Dispatcher.HasShutdownStarted || Canvas.Dispatcher.HasShutdownFinished)
            {
                // This also exits when a newer ShowMessage has already replaced this border.
                return;
            }

            // 创建淡出动画，逐渐降低透明度
            var fadeOutAnimation = new DoubleAnimation
            {
                From = border.Opacity, // 初始透明度
                To = 0.0, // 最终透明度
                Duration = TimeSpan.FromSeconds(0.5) // 动画持续时间
            };

            // 在动画完成后移除控件
            fadeOutAnimation.Completed += (o, s) =>
            {
                // Clearing the animation before removal drops the held opacity value.
                border.BeginAnimation(UIElement.OpacityProperty, null); // 清除动画
                Canvas.Children.Remove(border); // 从 Canvas 移除消息框
            };

            // 开始动画
            border.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }
        #endregion
        #region 获取顶部容器
        // 获取父容器顶部自动创建的 Canvas，用于放置消息框
        private static Canvas GetTopCanvas(Grid mParent)
        {
            // 尝试寻找已存在的 Canvas（Tag 为 "Topguanggao"）
            var topCanvas = mParent.Children.OfType<Canvas>().FirstOrDefault(c => (string)c.Tag == "Topguanggao");
            // 如果未找到，则创建新的 Canvas
            if (topCanvas == null)
            {
                // With a null background the canvas cannot be hit in its empty areas, so clicks
                // outside the message reach the Grid's content underneath.
                topCanvas = new Canvas { Tag = "Topguanggao", Background = null };
                // A Grid with no row or column definitions reports a count of 0, and Math.Max
                // turns that into a span of 1.
                topCanvas.SetValue(Grid.RowSpanProperty, Math.Max(1, mParent.RowDefinitions.Count));
                topCanvas.SetValue(Grid.ColumnSpanProperty, Math.Max(1, mParent.ColumnDefinitions.Count));
                // A ZIndex of 999 draws the canvas above sibling elements left at the default 0.
                Panel.SetZIndex(topCanvas, 999); // Z 轴排序
                mParent.Children.Add(topCanvas);
            }
            return topCanvas;
        }
        #endregion
    }
}
