/*
 * Builds the dashboard page inside controllersGrid from code and rebuilds it from scratch on each
 * call. The shared fields left, top, right, bottom, w and h act as a layout cursor that each
 * section resets before placing its elements with margins. Upper sections are top-aligned and push
 * top down by each section's height plus a gap. The bottom button rows are bottom-aligned and grow
 * the bottom margin upward. New controls are stored in window fields, then restyled at the end,
 * and BindDynamicControlEvents is called last so it sees the controls created here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ColorManager = ObsaRix.Utils.ColorManager;
using StyleHelper = ObsaRix.View.StyleHelper;

namespace ObsaRix {
    public partial class MainWindow : Window {
        private void CreateControllersView() {
            // Parses a color string such as "#252834" into a brush; a new converter is created on
            // each call, and a string it cannot parse throws.
            Brush ToBrush(object color) => (Brush)new BrushConverter().ConvertFrom(color);

            // Saves the current start-button text before the rebuild replaces the button, so it
            // can be put back at the end; on the first call the field is null and the default text
            // is used.
            object startWebsiteContent = Btn_StartWebSite?.Content ?? "启动网站";
            // Clearing first means repeated calls replace the whole view rather than stacking
            // duplicates.
            controllersGrid.Children.Clear();
            // Provisional height; it is set again near the end once the AI button's visibility is
            // known.
            controllersGrid.Height = 690d;

            // Header row: a 10 px inset on the left and top, so w is FormWidth minus 20 and h is
            // the header height.
            left = 10d;
            top = left;
            right = 0d;
            bottom = 0d;
            w = FormWidth - 2d * left;
            h = TopInfoHeight;
            // LastChildFill is off, so the greeting docks left and the actions dock right with
            // empty space between them.
            var header = new DockPanel { Width = w, Height = h, VerticalAlignment = VerticalAlignment.Top, LastChildFill = false, Margin = new Thickness(left, top, right, bottom) };
            var greetingPanel = new StackPanel { Width = w * 0.43, Height = h, Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var avatar = new Border { Width = 28d, Height = 28d, CornerRadius = new CornerRadius(14d), Background = ToBrush("#252834"), BorderBrush = ToBrush("#353949"), BorderThickness = new Thickness(1d), VerticalAlignment = VerticalAlignment.Center };
            avatar.Child = new Path {
                Data = Geometry.Parse("M16 7a4 4 0 11-8 0 4 4 0 018 0z M12 14a7 7 0 00-7 7h14a7 7 0 00-7-7z"),
                Stroke = ToBrush("#cbd5e1"),
                StrokeThickness = 2d,
                Stretch = Stretch.Uniform,
                Width = 16d,
                Height = 16d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The nickname can use the greeting panel's width (43% of w) minus TopInfoHeight and
            // 10 more; anything longer is cut with an ellipsis instead of overlapping the actions.
            nicknameText = new TextBlock { MaxWidth = w * 0.43 - TopInfoHeight - 10d, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12d, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8d, 0d, 0d, 0d) };
            // The greeting is two runs so the second part can carry its own color and weight.
            nicknameText.Inlines.Add(new Run("您好，") { Foreground = ToBrush("#cbd5e1") });
            nicknameText.Inlines.Add(new Run("朋友！") { Foreground = ToBrush("#38bdf8"), FontWeight = FontWeights.SemiBold });
            greetingPanel.Children.Add(avatar);
            greetingPanel.Children.Add(nicknameText);
            DockPanel.SetDock(greetingPanel, Dock.Left);
            header.Children.Add(greetingPanel);

            var actionsPanel = new StackPanel { Height = h, Margin = new Thickness(0d, 0d, left, 0d), Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            rechargePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.Hand };
            // The border brush uses an eight-digit ARGB value, so its first byte makes the amber
            // outline translucent.
            var rechargeBorder = new Border { Background = ToBrush("#201d16"), BorderBrush = ToBrush("#4Cf59e0b"), BorderThickness = new Thickness(1d), CornerRadius = new CornerRadius(12d), Padding = new Thickness(8d, 4d, 8d, 4d), VerticalAlignment = VerticalAlignment.Center };
            var rechargeContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var coinIcon = new Border {
                Width = 14d,
                Height = 14d,
                CornerRadius = new CornerRadius(7d),
                Background = ToBrush("#fbbf24"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "¥", Foreground = Brushes.Black, FontSize = 9d, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, -1d, 0d, 0d) }
            };
            var rechargeText = new TextBlock { Text = "会员中心", Foreground = ToBrush("#fbbf24"), FontSize = 11d, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4d, 0d, 0d, 0d) };
            // Hover swaps the background to a translucent amber tint and leave restores the exact
            // base color; the two values must stay in step.
            rechargeBorder.MouseEnter += (s, e) => rechargeBorder.Background = ToBrush("#33f59e0b");
            rechargeBorder.MouseLeave += (s, e) => rechargeBorder.Background = ToBrush("#201d16");
            rechargeContent.Children.Add(coinIcon);
            rechargeContent.Children.Add(rechargeText);
            rechargeBorder.Child = rechargeContent;
            rechargePanel.Children.Add(rechargeBorder);

            // The settings menu receives its actions as delegates passed by position, so their
            // order must match the menu's constructor parameters.
            var settingsMenu = new DesktopSettingsMenu(
                new Action(() => Btn_ResetCount_Click(this, EventArgs.Empty)),
                new Action(DeleteLogFolderAsync),
                new Action(OpenStaticLanAddressSettings),
                new Func<Task<bool?>>(ReadSettingsAddressModeAsync),
                new Action(async () => {
                    // Guards against opening a second logout confirmation or starting a second
                    // logout while one is already running.
                    if (_isLoggingOut) {
                        return;
                    }
                    // Logout proceeds only on an explicit Yes; closing or answering No leaves the
                    // session as is.
                    if (ObsaRix.Utils.DarkMessageBox.Show("确定要退出当前账号吗？", "退出确认", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes) {
                        await LogoutCurrentAccountAsync();
                    }
                }),
                new Action(OpenIpv6RemoteAccessSettings),
                new Action(async () => await BindWebsitePortAsync()),
                new Func<Task<bool?>>(ReadSettingsPortBindingAsync)) {
                Margin = new Thickness(8d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            actionsPanel.Children.Add(rechargePanel);
            actionsPanel.Children.Add(settingsMenu);
            DockPanel.SetDock(actionsPanel, Dock.Right);
            header.Children.Add(actionsPanel);
            controllersGrid.Children.Add(header);

            // Chart row: top moves past the header plus a 10 px gap, and the size switches to the
            // chart area constants.
            left = 0d;
            top += h + 10d;
            right = 0d;
            bottom = 0d;
            w = CaveWidth;
            h = CaveHeight;
            // The chart is 28 px taller than CaveHeight to make room for the legend at the bottom.
            _pieChart = new LiveCharts.Wpf.PieChart {
                Width = w,
                Height = h + 28d,
                LegendLocation = LiveCharts.LegendLocation.Bottom,
                InnerRadius = 76d,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            _pieChart.DisableAnimations = true;
            // Used and free storage are two series with one ObservableValue each, both starting at
            // 0; changing those values later redraws the slices without rebuilding the chart.
            _usedSeries = new LiveCharts.Wpf.PieSeries {
                Title = "已用",
                Values = new LiveCharts.ChartValues<LiveCharts.Defaults.ObservableValue> { new LiveCharts.Defaults.ObservableValue(0d) },
                DataLabels = false,
                Fill = ToBrush(ColorManager.ColorFolder)
            };
            _pieChart.Series.Add(_usedSeries);
            _freeSeries = new LiveCharts.Wpf.PieSeries {
                Title = "剩余",
                Values = new LiveCharts.ChartValues<LiveCharts.Defaults.ObservableValue> { new LiveCharts.Defaults.ObservableValue(0d) },
                DataLabels = false,
                Fill = ToBrush(ColorManager.ColorBasic)
            };
            _pieChart.Series.Add(_freeSeries);
            controllersGrid.Children.Add(_pieChart);
            // The storage caption is positioned against the chart, so the chart must already be in
            // the grid.
            MainWindowAppearance.AddStorageCaption(controllersGrid, _pieChart);

            // The log panel uses the same top as the chart and is centered, so when visible it
            // overlays the chart area rather than taking its own row.
            double logWidth = FormWidth - 2d * Margin;
            _logContainer = new Border {
                Width = logWidth,
                Height = h,
                Margin = new Thickness(left, top, 0d, 0d),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = MainWindowAppearance.Card,
                BorderBrush = ToBrush(ColorManager.ColorBasic),
                BorderThickness = new Thickness(1d),
                CornerRadius = new CornerRadius(6d),
                Visibility = ShowVoiceNoiceWindow ? Visibility.Visible : Visibility.Collapsed,
                Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString(ColorManager.ColorBasic), BlurRadius = 8d, ShadowDepth = 0d, Opacity = 0.5 }
            };
            _logScrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(4d) };
            // Bottom alignment keeps a short log pinned to the bottom of the panel, with newer
            // lines appearing there.
            _logStackPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            _logScrollViewer.Content = _logStackPanel;
            _logContainer.Child = _logScrollViewer;
            // The panel starts collapsed at this point, whatever value the initializer computed.
            _logContainer.Visibility = Visibility.Collapsed;
            controllersGrid.Children.Add(_logContainer);
            // One-shot timer: after 60 seconds it collapses the log panel and stops itself, so it
            // fires at most once per start.
            _logHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60d) };
            _logHideTimer.Tick += (s, e) => {
                if (_logContainer != null) {
                    _logContainer.Visibility = Visibility.Collapsed;
                }
                _logHideTimer.Stop();
            };
            _logHideTimer.Start();

            left = 15d;
            // The extra 28 matches the chart's legend allowance above, so the address row starts
            // below the legend.
            top += h + Margin + 28d;
            right = 0d;
            bottom = 0d;
            w = FormWidth - 2d * left;
            h = 38d;
            // An empty address list produces a single row with an empty string instead of failing.
            string[] displayIps = GetDashboardDisplayAddresses();
            // The collapsed selector shows only the first address; the final argument marks it as
            // the first entry.
            Grid currentIpRow = CreateIpRow(displayIps.FirstOrDefault() ?? "", w, h, true);
            currentIpRow.Margin = new Thickness(left, top, 0d, 0d);
            currentIpRow.VerticalAlignment = VerticalAlignment.Top;
            currentIpRow.HorizontalAlignment = HorizontalAlignment.Left;
            controllersGrid.Children.Add(currentIpRow);
            // The dropdown uses the same margin as the current-address row, so when shown it opens
            // directly over that row.
            var dropdownList = new StackPanel {
                Width = w,
                Background = MainWindowAppearance.Card,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(left, top, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Effect = new DropShadowEffect { BlurRadius = 10d, ShadowDepth = 2d, Opacity = 0.3 }
            };
            for (int i = 0; i < displayIps.Length; i++) {
                // The row height is written as 38 here, which equals h at this point; the first
                // entry is again flagged as first.
                Grid ipRow = CreateIpRow(displayIps[i], w, 38d, i == 0);
                // The sender is cast to Panel because each row is a Grid, and the cast lets one
                // handler work for every row.
                ipRow.MouseEnter += (s, e) => ((Panel)s).Background = MainWindowAppearance.Brush("#242733");
                ipRow.MouseLeave += (s, e) => ((Panel)s).Background = MainWindowAppearance.Card;
                dropdownList.Children.Add(ipRow);
            }
            // MaxHeight 228 fits six 38 px rows before the scroll bar appears, for example seven
            // addresses need 266 px and scroll.
            var dropdownScroller = new ScrollViewer {
                Content = dropdownList,
                Width = w,
                MaxHeight = 228d,
                Margin = dropdownList.Margin,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The positioning margin moves to the scroller, so the list itself must have none or
            // the offset would be applied twice.
            dropdownList.Margin = new Thickness(0d);
            dropdownScroller.Resources.Add(typeof(ScrollBar), MainWindowAppearance.ScrollBarStyle());
            controllersGrid.Children.Add(dropdownScroller);
            // The high Z index keeps the open dropdown above the quick-action buttons placed right
            // below it.
            Panel.SetZIndex(dropdownScroller, 999);
            // The dropdown opens on hover only when there is more than one address; it closes when
            // the pointer leaves the scroller, not the row.
            currentIpRow.MouseEnter += (s, e) => dropdownList.Visibility = displayIps.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
            dropdownScroller.MouseLeave += (s, e) => dropdownList.Visibility = Visibility.Collapsed;

            // Quick-action row: 10 px below the address row, 32 px high.
            left = 15d;
            top += h + 10d;
            right = 0d;
            bottom = 0d;
            w = FormWidth - 2d * left;
            h = 32d;
            var quickActionsGrid = new Grid { Width = w, Height = h, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(left, top, 0d, 0d), HorizontalAlignment = HorizontalAlignment.Left };
            controllersGrid.Children.Add(quickActionsGrid);
            // Four equal star columns give each quick-action button a quarter of the row.
            for (int i = 0; i < 4; i++) {
                quickActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
            }
            Brush normalBrush = ToBrush(ColorManager.ColorBasic);
            Brush hoverBrush = ToBrush(ColorManager.ColorFolder);
            // Both templates are built once and shared by all four buttons; hover swaps the
            // template rather than editing it.
            ControlTemplate normalTemplate = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8);
            ControlTemplate hoverTemplate = StyleHelper.GetButtonStyle(ColorManager.ColorFolder, 8, 1, 8);

            // Reads the field h when it is called, so every call must happen while h is still 32,
            // before the next section changes it.
            Button CreateQuickActionButton(string text, int column, double leftMargin, bool handCursor) {
                var button = new Button {
                    Content = text,
                    Width = double.NaN,
                    Height = h,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.White,
                    Foreground = normalBrush,
                    BorderBrush = normalBrush,
                    Template = normalTemplate,
                    Margin = new Thickness(leftMargin, 0d, 0d, 0d),
                    Padding = new Thickness(10d, 5d, 10d, 5d)
                };
                if (handCursor) {
                    button.Cursor = Cursors.Hand;
                }
                button.MouseEnter += (s, e) => {
                    button.Foreground = hoverBrush;
                    button.BorderBrush = hoverBrush;
                    button.Template = hoverTemplate;
                };
                button.MouseLeave += (s, e) => {
                    button.Foreground = normalBrush;
                    button.BorderBrush = normalBrush;
                    button.Template = normalTemplate;
                };
                Grid.SetColumn(button, column);
                quickActionsGrid.Children.Add(button);
                return button;
            }

            // Columns after the first get a 5 px left margin as a gap; the third button keeps the
            // default cursor.
            btn_enable_public_network_user = CreateQuickActionButton("开启公网", 0, 0d, true);
            btn_manage_permission = CreateQuickActionButton("下载管理", 1, 5d, true);
            btn_reset_count = CreateQuickActionButton("修改密码", 2, 5d, false);
            btn_open_website = CreateQuickActionButton("打开易等", 3, 5d, true);

            // The summary block is two rows high, each row holding a menu icon, a title and a
            // progress bar.
            left = 15d;
            top += h + 12d;
            right = 0d;
            bottom = 0d;
            w = FormWidth - 2d * left;
            h = (MenuIconHeight + MenuTitleHeight + MenuProgreedHeight) * 2d;
            Grid sumView = CreateSumView(left, top, right, bottom, w, h);
            controllersGrid.Children.Add(sumView);

            // From here elements are anchored to the bottom edge; top is reset to 0 and bottom is
            // the offset from below, starting at 10.
            left = 15d;
            right = 15d;
            h = 38d;
            top = 0d;
            w = FormWidth - 2d * left;
            bottom = 10d;
            // Two star columns split by a fixed 6 px column give the two NAS buttons equal widths
            // with a gap.
            var nasButtonsGrid = new Grid { Height = h, Margin = new Thickness(left, 0d, right, bottom), VerticalAlignment = VerticalAlignment.Bottom };
            nasButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            nasButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6d) });
            nasButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition());
            Btn_FullAmountAddFile = new Button {
                Content = "NAS全量入库",
                Height = h,
                Margin = new Thickness(0d),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = ToBrush(ColorManager.ColorBasic),
                Foreground = Brushes.White,
                BorderBrush = ToBrush(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                FontSize = 12d
            };
            nasButtonsGrid.Children.Add(Btn_FullAmountAddFile);
            Btn_FloderToDatabase = new Button {
                Content = "添加文件夹到NAS",
                Height = h,
                Margin = new Thickness(0d),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = ToBrush(ColorManager.ColorFolder),
                Foreground = ToBrush(ColorManager.ColorBlack),
                BorderBrush = ToBrush(ColorManager.ColorFolderBorder),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorFolderBorder, 8, 1, 8),
                FontSize = 12d
            };
            Grid.SetColumn(Btn_FloderToDatabase, 2);
            nasButtonsGrid.Children.Add(Btn_FloderToDatabase);
            controllersGrid.Children.Add(nasButtonsGrid);

            // Each bottom row moves up by its 38 px height plus 5: the NAS row sits at 10, this
            // row at 53, the website row at 96 and the AI row at 139.
            bottom += h + 5d;
            Btn_ImportBrowserBookmarks = new Button {
                Content = "导入收藏夹网站到浏览器主页",
                Height = h,
                FontSize = 12d,
                Margin = new Thickness(left, 0d, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            controllersGrid.Children.Add(Btn_ImportBrowserBookmarks);

            bottom += h + 5d;
            // The start and stop buttons get identical margins and alignment, so they occupy the
            // same slot and overlap.
            Btn_StartWebSite = new Button {
                Content = "启动网站",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0d),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = Brushes.White,
                Foreground = ToBrush(ColorManager.ColorBasic),
                BorderBrush = ToBrush(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                FontSize = 12d
            };
            controllersGrid.Children.Add(Btn_StartWebSite);
            Btn_StopWebSite = new Button {
                Content = "停止网站",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                BorderThickness = new Thickness(0d),
                Foreground = ToBrush(ColorManager.Color999),
                Background = ToBrush(ColorManager.ColorF2),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorF2, 8, 1, 8),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 12d
            };
            controllersGrid.Children.Add(Btn_StopWebSite);

            bottom += h + 5d;
            Btn_OpenAI = new Button {
                Content = "开启AI识图",
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = ToBrush(ColorManager.ColorRED),
                Foreground = Brushes.White,
                BorderBrush = ToBrush(ColorManager.ColorRED),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorRED, 8, 1, 8),
                FontSize = 12d
            };
            controllersGrid.Children.Add(Btn_OpenAI);
            // The AI button is hidden when IsVCRedist64Installed returns true.
            if (IsVCRedist64Installed()) {
                Btn_OpenAI.Visibility = Visibility.Collapsed;
            }
            // The 43 px difference between 733 and 690 is the AI row's 38 px height plus its 5 px
            // gap.
            controllersGrid.Height = Btn_OpenAI.Visibility == Visibility.Collapsed ? 690d : 733d;

            // Restores the saved dashboard state first, then puts back the start-button text saved
            // at the top, which the new button's default text would otherwise lose.
            RestoreDashboardDisplay();
            Btn_StartWebSite.Content = startWebsiteContent;
            // Restyling runs last, after the initializer colors and templates, for all four
            // quick-action buttons; their font and padding are shrunk to fit a quarter-width
            // column.
            foreach (Button quickButton in new Button[] { btn_enable_public_network_user, btn_manage_permission, btn_reset_count, btn_open_website }) {
                MainWindowAppearance.StyleButton(quickButton, MainWindowAppearance.Card, MainWindowAppearance.Brush(ColorManager.ColorBasic), MainWindowAppearance.Brush("#24516A"));
                quickButton.FontSize = 11d;
                quickButton.Padding = new Thickness(2d);
            }
            MainWindowAppearance.StyleButton(Btn_StartWebSite, MainWindowAppearance.Brush("#232631"), MainWindowAppearance.Text, MainWindowAppearance.Outline);
            MainWindowAppearance.StyleButton(Btn_ImportBrowserBookmarks, MainWindowAppearance.Cyan, Brushes.White, MainWindowAppearance.Cyan);
            MainWindowAppearance.StyleButton(Btn_StopWebSite, MainWindowAppearance.Brush("#232631"), MainWindowAppearance.Muted, MainWindowAppearance.Outline);
            MainWindowAppearance.StyleButton(Btn_FloderToDatabase, MainWindowAppearance.Gold, Brushes.Black, MainWindowAppearance.Gold);
            MainWindowAppearance.StyleButton(Btn_FullAmountAddFile, MainWindowAppearance.Gold, Brushes.Black, MainWindowAppearance.Gold);
            MainWindowAppearance.StyleButton(Btn_OpenAI, MainWindowAppearance.Brush("#4A2730"), MainWindowAppearance.Text, MainWindowAppearance.Brush("#78404E"));
            // Event wiring happens last, once every button field refers to the instance created in
            // this pass.
            BindDynamicControlEvents();
        }
    }
}
