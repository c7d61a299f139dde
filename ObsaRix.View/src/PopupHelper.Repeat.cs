/*
 * Shows a short-lived toast over a Grid. A white rounded card with an icon and a message fades and
 * slides in, stays about three seconds, then fades out and is removed. Cards live on one
 * transparent Canvas per Grid. That Canvas is found by its Tag or created on first use, and it
 * ignores hit testing so the page below stays clickable. A new message removes any card still on
 * the Canvas, so one shows at a time. The call must run on the UI thread because it builds WPF
 * elements directly.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace ObsaRix.View
{
    public static class PopupHelper
    {
        public static void ShowMessage(Grid g, string msg, string pic)
        {
            Canvas overlayCanvas = GetOrCreateOverlayCanvas(g);
            // Matching on the Tag string removes only a previous card made here and leaves any
            // other Border on the canvas alone.
            var existingPopup = overlayCanvas.Children.OfType<Border>().FirstOrDefault(b => b.Tag as string == "messagePopup");
            if (existingPopup != null)
            {
                overlayCanvas.Children.Remove(existingPopup);
            }

            // Opacity starts at 0, so the card stays invisible until the entry animation runs.
            Border popupBorder = new Border
            {
                Tag = "messagePopup",
                Background = Brushes.White,
                Opacity = 0,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom("#dfe1e6"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(20, 10, 20, 10),
                CornerRadius = new CornerRadius(8),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    Opacity = 0.1,
                    BlurRadius = 25,
                    ShadowDepth = 10,
                    Direction = 270
                }
            };

            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 0)
            };

            // pic is a file name under the ObsaRix assembly's Resource folder, loaded the same way
            // as the FormMaker icons.
            Image image = new Image
            {
                Width = 22,
                Height = 22,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + pic)), 
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            stackPanel.Children.Add(image);

            TextBlock popupText = new TextBlock
            {
                Text = msg,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14
            };
            stackPanel.Children.Add(popupText);

            popupBorder.Child = stackPanel;

            // The canvas already sits above the Grid's other children. This value only orders the
            // card among the canvas's own children.
            Panel.SetZIndex(popupBorder, 1000);
            overlayCanvas.Children.Add(popupBorder);

            // Centers the card horizontally once it is laid out. For example, a canvas 800 wide
            // and a card 200 wide give left = (800 - 200) / 2 = 300. Top is set to 100, but the
            // animation then drives Canvas.Top from 20 to 50 over half a second, so the card
            // settles at 50 as it fades in.
            popupBorder.Loaded += (s, e) =>
            {
                double left = (overlayCanvas.ActualWidth - popupBorder.ActualWidth) / 2;
                Canvas.SetLeft(popupBorder, left);
                Canvas.SetTop(popupBorder, 100);

                var popupIn = new Storyboard();
                var opacityAnim = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                Storyboard.SetTarget(opacityAnim, popupBorder);
                Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(Border.OpacityProperty));

                var moveAnim = new DoubleAnimation
                {
                    From = 20,
                    To = 50,
                    Duration = TimeSpan.FromSeconds(0.5)
                };
                Storyboard.SetTarget(moveAnim, popupBorder);
                Storyboard.SetTargetProperty(moveAnim, new PropertyPath("(Canvas.Top)"));

                popupIn.Children.Add(opacityAnim);
                popupIn.Children.Add(moveAnim);
                popupIn.Begin();
            };

            // Measuring with unbounded space and arranging at the desired size gives the card an
            // ActualWidth before centering. If the card already reports loaded, it is positioned
            // here directly.
            popupBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            popupBorder.Arrange(new Rect(0, 0, popupBorder.DesiredSize.Width, popupBorder.DesiredSize.Height));
            if (popupBorder.IsLoaded)
            {
                double left = (overlayCanvas.ActualWidth - popupBorder.ActualWidth) / 2;
                Canvas.SetLeft(popupBorder, left);
                Canvas.SetTop(popupBorder, 100);
            }

            // The delay continuation runs off the UI thread, so the exit animation is built inside
            // Dispatcher.Invoke. It starts from the card's current Canvas.Top and removes the card
            // from the canvas when it completes.
            Task.Delay(3000).ContinueWith(_ =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var popupOut = new Storyboard();
                    var opacityAnim = new DoubleAnimation
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.5)
                    };
                    Storyboard.SetTarget(opacityAnim, popupBorder);
                    Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(Border.OpacityProperty));

                    var moveAnim = new DoubleAnimation
                    {
                        From = Canvas.GetTop(popupBorder),
                        To = 50,
                        Duration = TimeSpan.FromSeconds(0.5)
                    };
                    Storyboard.SetTarget(moveAnim, popupBorder);
                    Storyboard.SetTargetProperty(moveAnim, new PropertyPath("(Canvas.Top)"));

                    popupOut.Completed += (s, e) =>
                    {
                        overlayCanvas.Children.Remove(popupBorder);
                    };

                    popupOut.Children.Add(opacityAnim);
                    popupOut.Children.Add(moveAnim);
                    popupOut.Begin();
                });
            });
        }

        /// <summary>
        /// Looking the overlay up by its Tag lets repeated calls reuse one Canvas per Grid instead
        /// of stacking new ones.
        /// </summary>
        private static Canvas GetOrCreateOverlayCanvas(Grid parentGrid)
        {
            var overlayCanvas = parentGrid.Children.OfType<Canvas>().FirstOrDefault(c => c.Tag as string == "overlayCanvas");
            if (overlayCanvas == null)
            {
                overlayCanvas = new Canvas
                {
                    Tag = "overlayCanvas",
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false 
                };
                // Span values are counts of definitions; a Grid with none gives 0, which is not a
                // valid span, so at least 1 is used.
                Grid.SetRowSpan(overlayCanvas, Math.Max(1, parentGrid.RowDefinitions.Count));
                Grid.SetColumnSpan(overlayCanvas, Math.Max(1, parentGrid.ColumnDefinitions.Count));
                // A ZIndex of 999 keeps the overlay above sibling children that use the default
                // ZIndex of 0.
                Panel.SetZIndex(overlayCanvas, 999);
                parentGrid.Children.Add(overlayCanvas);
            }
            return overlayCanvas;
        }
    }
}
