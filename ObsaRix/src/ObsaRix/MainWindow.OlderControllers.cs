/*
 * Builds the main window's control surface in code: it clears controllersGrid and adds every
 * element as a direct child, placed by its Margin rather than by rows or columns. The upper
 * sections are top-aligned and placed by a running top offset. That offset lives in the shared
 * fields left, top, right, bottom, w and h, which each section reassigns before using them. The
 * lower action buttons are bottom-aligned and stacked by a growing bottom margin. Controls that
 * later code must reach, such as the chart series, the log panel and the Btn_ buttons, are stored
 * in fields, and the method ends by calling SetWebSiteControlBtn and BindDynamicControlEvents once
 * all of them exist.
 */
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using MonoTorrent;
using NAudio.Wave;
using System;
using System.Management;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.Arm;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.BLL;
using ObsaRix.Service;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.Model;


namespace ObsaRix
{
    public partial class MainWindow : Window
    {
        
        #region CreateControllersView
        private void CreateControllersView()
        {

            // The grid is emptied first, so calling this method again rebuilds the layout instead
            // of adding a second copy of every control on top of the first.
            controllersGrid.Children.Clear();
            // Fields, not locals: later sections read top as the running vertical offset, so
            // reassigning these changes where everything below is placed.
            left = 10;
            top = left;
            right = 0;
            bottom = 0;
            // The width leaves left on both sides; with left at 10 the header spans FormWidth - 20
            // and starts 10 from the edge.
            w = FormWidth - 2 * left;
            h = TopInfoHeight;
            // LastChildFill is off so that rightPanel, added last, docks to the right at its
            // natural size instead of stretching over the middle.
            var topInfoPanel = new DockPanel
            {
                Width = w,
                Height = h,
                VerticalAlignment = VerticalAlignment.Top,
                LastChildFill = false,
                Margin = new Thickness(left, top, right, bottom)
            };
            var leftPanel = new StackPanel
            {
                Width = w * 0.5,
                Height = h,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A corner radius of half the side rounds the square border into a circle around the
            // icon.
            var avatarBorder = new Border
            {
                Width = TopInfoHeight,
                Height = TopInfoHeight,
                CornerRadius = new CornerRadius(TopInfoHeight / 2),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBorder),
                BorderThickness = new Thickness(0),
                ClipToBounds = true
            };
            var vipIcon = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/icon_vip.png")),
                Stretch = System.Windows.Media.Stretch.UniformToFill
            };

            avatarBorder.Child = vipIcon;
            // Stored in a field rather than a local, so the greeting can be reached after layout;
            // its text is built from two Runs with different colours.
            nicknameText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            Run run1 = new Run("您好！")
            {
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999)
            };
            Run run2 = new Run("朋友。")
            {
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic)
            };

            nicknameText.Inlines.Add(run1);
            nicknameText.Inlines.Add(run2);

            leftPanel.Children.Add(avatarBorder);
            leftPanel.Children.Add(nicknameText);
            DockPanel.SetDock(leftPanel, Dock.Left);
            topInfoPanel.Children.Add(leftPanel);

            // The right-hand margin of left keeps the recharge and exit links off the header's
            // edge.
            var rightPanel = new StackPanel
            {
                Height = h,
                Margin = new Thickness(0, 0, left, 0),
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            

            // rechargePanel and exitPanel are fields with hand cursors but no handlers here; they
            // act as clickable links once events are attached elsewhere.
            rechargePanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            var rechargeIcon = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(
                      new Uri("pack://application:,,,/ObsaRix;component/Resource/icon_recharge.png",
                UriKind.Absolute)),
                Width = TopInfoHeight * 0.5,
                Height = TopInfoHeight * 0.5,
                Margin = new Thickness(0, 0, 5, 0)
            };
           
            var rechargeText = new TextBlock
            {
                Text = "会员中心",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,

            };
            rechargePanel.Children.Add(rechargeIcon);
            rechargePanel.Children.Add(rechargeText);

            exitPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            var exitIcon = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/icon_login_out.png")),
                Width = TopInfoHeight * 0.4,
                Height = TopInfoHeight * 0.4,
                Margin = new Thickness(10, 0, 5, 0)
            };


            var exitText = new TextBlock
            {
                Text = "退出",
                FontSize = 12,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999),
                VerticalAlignment = VerticalAlignment.Center,
            };
            exitPanel.Children.Add(exitIcon);
            exitPanel.Children.Add(exitText);

            rightPanel.Children.Add(rechargePanel);
            rightPanel.Children.Add(exitPanel);
            DockPanel.SetDock(rightPanel, Dock.Right);
            topInfoPanel.Children.Add(rightPanel);

            controllersGrid.Children.Add(topInfoPanel);


            

            // The chart starts flush at the left edge and directly under the header, so top now
            // equals 10 + TopInfoHeight.
            left = 0;
            top = top + h;
            right = 0;
            bottom = 0;
            w = CaveWidth;
            h = CaveHeight;
            // The extra 28 in the height gives room for the bottom legend, and the dropdown
            // section below adds the same 28 to its offset to clear it.
            _pieChart = new PieChart
            {
                Width = w,
                Height = h + 28,
                LegendLocation = LegendLocation.Bottom,
                InnerRadius = 80,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Animations are off, so each update to the slice values redraws at once.
            _pieChart.DisableAnimations = true;

            // Both slices start at 0 and hold ObservableValue, so setting Value later updates the
            // chart in place without rebuilding the series.
            _usedSeries = new PieSeries
            {
                Title = "已用",
                Values = new ChartValues<ObservableValue>
                {
                     new ObservableValue(0)
                },
                DataLabels = false,
                Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorFolder),
            };
            _pieChart.Series.Add(_usedSeries);

            _freeSeries = new PieSeries
            {
                Title = "剩余",
                Values = new ChartValues<ObservableValue>
                {
                    new ObservableValue(0)
                },
                DataLabels = false,
                Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
            };
            _pieChart.Series.Add(_freeSeries);

            controllersGrid.Children.Add(_pieChart);


            ////// 启动日志

            w = CaveWidth + 3 * Margin;
            // The log box reuses the chart's top and left, so it lies over the chart area and is
            // centred over it, 3 * Margin wider.
            h = CaveHeight;
            top = top;
            left = left;
            right = 0;
            bottom = 0;

            // A=230 makes the white background about 90% opaque, so the chart stays faintly
            // visible behind the log.
            _logContainer = new Border
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Visibility = ShowVoiceNoiceWindow?  Visibility.Visible : Visibility.Collapsed,
            };
            _logContainer.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ColorManager.ColorBasic),
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 0.5
            };

            // The vertical scrollbar is hidden but scrolling still works; horizontal scrolling is
            // disabled, so lines are held to the box's width.
            _logScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(4)
            };
            // Bottom alignment keeps a short log against the lower edge, so newest lines sit at
            // the bottom.
            _logStackPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Bottom
            };
            _logScrollViewer.Content = _logStackPanel;
            _logContainer.Child = _logScrollViewer;

            // Overrides the visibility chosen in the initializer, so the log box always starts
            // hidden.
            _logContainer.Visibility = Visibility.Collapsed;

            controllersGrid.Children.Add(_logContainer);

            // A one-shot timer: 60 seconds after this build it collapses the log box and stops
            // itself, so it fires only once unless restarted.
            _logHideTimer = new DispatcherTimer();
            _logHideTimer.Interval = TimeSpan.FromSeconds(60);
            _logHideTimer.Tick += (s, e) =>
            {
                // Guards against the field being cleared before the tick fires.
                if (_logContainer != null)
                {
                    _logContainer.Visibility = Visibility.Collapsed;
                }
                _logHideTimer.Stop();
            };
            _logHideTimer.Start();



            left = 15;
            // The dropdown clears the chart: its offset adds the chart height, a 5-pixel gap and
            // the 28-pixel legend strip.
            top = top + h + 5 + 28;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * left;
            h = 38;

            // The collapsed header shows the first address, so IpList needs at least one entry or
            // this indexing throws.
            var dropdownGrid = CreateIpRow(IpList[0], w, h);
            dropdownGrid.Margin = new Thickness(left, top, 0, 0);
            dropdownGrid.VerticalAlignment = VerticalAlignment.Top;
            dropdownGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            controllersGrid.Children.Add(dropdownGrid);

            // The list has the same margin as the header, so when shown it covers the header
            // exactly, with its first row in the header's place.
            StackPanel dropdownList = new StackPanel
            {
                Width = w,
                Background = System.Windows.Media.Brushes.White,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Opacity = 0.3
                }
            };


            // Each address gets its own row, including the first, so the open list repeats the
            // header's entry as its top row.
            for (int i = 0; i < IpList.Count;i++)
            {
                var item = CreateIpRow(IpList[i],w, h);
                // The hover colours are set per row, giving a highlight that follows the pointer
                // and resets on leave.
                item.MouseEnter += (s, e) => (s as Grid).Background = System.Windows.Media.Brushes.AliceBlue;
                item.MouseLeave += (s, e) => (s as Grid).Background = System.Windows.Media.Brushes.White;
                dropdownList.Children.Add(item);
            }
            controllersGrid.Children.Add(dropdownList);
            // The high z-index puts the open list above the controls that come later in the grid,
            // such as the menu buttons and sum view.
            Panel.SetZIndex(dropdownList, 999);

            // Hovering the header opens the list; since the list then covers the header, the
            // pointer is over the list, and leaving it closes the list again.
            dropdownGrid.MouseEnter += (s, e) =>
            {
                 dropdownList.Visibility = Visibility.Visible;
            };

            dropdownList.MouseLeave += (s, e) =>
            {
                dropdownList.Visibility = Visibility.Collapsed;
            };

            dropdownGrid.MouseEnter += (s, e) =>
            {
                dropdownList.Visibility = Visibility.Visible;
            };

            dropdownList.MouseLeave += (s, e) =>
            {
                dropdownList.Visibility = Visibility.Collapsed;
            };

           




            ///////////// 菜单

            left = 0;
            // The menu row starts 5 pixels below the 38-pixel dropdown header.
            top = top + h + 5;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            h = 32;

            // A NaN width lets the grid size to its auto columns, and the centre alignment keeps
            // the four buttons as a centred group.
            Grid bottomButtons = new Grid
            {
                Width = double.NaN,
                Height = h,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            controllersGrid.Children.Add(bottomButtons);

            bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bottomButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Three of the four buttons carry a 5-pixel left margin, so 15 is taken out before
            // dividing; with w of 415, each button is 100 wide and the row fills 415.
            var columnWidth = (w - 15) / 4;

            btn_manage_user = new System.Windows.Controls.Button
            {
                Content = "用户管理",
                Width = columnWidth,
                Height = h,
                VerticalAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.White,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(10, 5, 10, 5),
            };

            // The column index decides each button's slot, left to right in the order 0 to 3.
            System.Windows.Controls.Grid.SetColumn(btn_manage_user, 0);
            bottomButtons.Children.Add(btn_manage_user);

            btn_manage_permission = new System.Windows.Controls.Button
            {
                Content = "清除缓存",
                Width = columnWidth,
                Height = h,
                VerticalAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.White,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(10, 5, 10, 5),
            };
            System.Windows.Controls.Grid.SetColumn(btn_manage_permission, 1);
            bottomButtons.Children.Add(btn_manage_permission);


            btn_open_website = new System.Windows.Controls.Button
            {
                Content = "打开易等",
                Width = columnWidth,
                Height = h,
                VerticalAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.White,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                Margin = new Thickness(5, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(10, 5, 10, 5),
            };
            System.Windows.Controls.Grid.SetColumn(btn_open_website, 2);
            bottomButtons.Children.Add(btn_open_website);


            btn_reset_count = new System.Windows.Controls.Button
            {
                Content = "修改密码",
                Width = columnWidth,
                Height = h,
                VerticalAlignment = VerticalAlignment.Center,
                Background = System.Windows.Media.Brushes.White,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(10, 5, 10, 5),
            };

            System.Windows.Controls.Grid.SetColumn(btn_reset_count, 3);
            bottomButtons.Children.Add(btn_reset_count);



            /////////// 统计区域

            left = 0;
            // The sum view begins Margin below the 32-pixel menu row.
            top = top + h + Margin;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            // Height for two rows of menu items, each an icon, a title and a progress bar.
            h = (MenuIconHeight + MenuTitleHeight + MenuProgreedHeight) * 2;

            // CreateSumView takes the current offsets and size explicitly and returns the element;
            // it is added here like every other child.
            var sumView = CreateSumView(left, top, right, bottom, w, h);
            controllersGrid.Children.Add(sumView);


            ////// 一键入库扫描

            left = Margin;
            right = Margin;
            h = 38;
            top = 0;
            w = FormWidth - 2 * Margin;
            bottom = Margin;

            // No width is set, so with left and right margins of Margin the button stretches
            // across the form's width.
            Btn_FullAmountAddFile = new System.Windows.Controls.Button
            {
                Content = "NAS全量入库",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                FontSize = 12,
            };

            controllersGrid.Children.Add(Btn_FullAmountAddFile);

            // Each step adds the 38-pixel height plus a 5-pixel gap: this button sits at Margin +
            // 43, the website buttons at Margin + 86 and the AI button at Margin + 129.
            bottom = bottom + h + 5;
            Btn_FloderToDatabase = new System.Windows.Controls.Button
            {
                Content = "NAS增量入库",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorFolder),
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBlack),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorFolderBorder),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorFolderBorder, 8, 1, 8),
                FontSize = 12,
            };

            controllersGrid.Children.Add(Btn_FloderToDatabase);


            /////////// 开启关闭网站

            bottom = bottom + h + 5;
            // The start and stop buttons get the same margin and so occupy the same spot;
            // SetWebSiteControlBtn below is handed their state.
            Btn_StartWebSite = new System.Windows.Controls.Button
            {
                Content = "启动网站",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Background = System.Windows.Media.Brushes.White,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                FontSize = 12,
            };

            controllersGrid.Children.Add(Btn_StartWebSite);


            Btn_StopWebSite = new System.Windows.Controls.Button
            {
                Content = "停止网站",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999),
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorF2),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorF2, 8, 1, 8),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 12,
            };

            controllersGrid.Children.Add(Btn_StopWebSite);


            /////////// 开启AI

            bottom = bottom + h + 5;
            Btn_OpenAI = new System.Windows.Controls.Button
            {
                Content = "开启AI识图",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorRED),
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorRED),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorRED, 8, 1, 8),
                FontSize = 12,
            };

            controllersGrid.Children.Add(Btn_OpenAI);
            // The AI button stays visible only when IsVCRedist64Installed returns false; otherwise
            // it is collapsed right after creation.
            if (IsVCRedist64Installed())
            {
                Btn_OpenAI.Visibility = Visibility.Collapsed;
            }

            // Called only after both website buttons are assigned, so it acts on the controls
            // built in this pass.
            SetWebSiteControlBtn(false);

            // Runs last, once every field it may wire up, from the header links to the bottom
            // buttons, holds the controls created in this call.
            BindDynamicControlEvents();
        }
        #endregion
    }
}
