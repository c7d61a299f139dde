/*
 * Builds, in code, a window that first shows a home screen with a logo, a title line, a progress
 * bar and status text, and then a list of network addresses that the user can open or copy.
 * BuildWindowLayout must run first: it sizes the window and creates mainGrid holding homeGrid
 * (visible) and contentGrid (hidden) before filling them. BuildAddressPanel stacks the home
 * elements top to bottom by passing a running top offset through the shared fields chartWidth,
 * chartHeight and elementHeight. GetCombinedAddresses merges two address lists, and
 * CreateAddressCard turns one address string into a card with open and copy actions.
 * UpdateChartValues pushes stored values into two pie series, and ReattachClickHandlers rewires
 * button clicks without duplicating them.
 */
using LiveCharts.Defaults;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ObsaRix;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.Utils;
using ProgressBar = System.Windows.Controls.ProgressBar;
namespace App
{
    public sealed partial class MainWindow3 : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Sets the window's size and behaviour, then builds the element tree; the builders called
        /// at the end add to homeGrid and mainGrid, so those grids must exist before the calls.
        /// </summary>
        private void BuildWindowLayout()
        {
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            // Keeps the fixed-size window on the primary screen: with a 1080-pixel screen and a
            // windowHeight of 1200, the height becomes 1026. The reduced value is written back to
            // windowHeight, so BuildAddressPanel later places its elements from the clamped
            // height.
            if (windowHeight > screenHeight)
            {
                windowHeight = screenHeight * 0.95;
            }
            base.Title = ChineseCC.ClassicIPScreenTitle;
            base.Width = contentWidth;
            base.Height = windowHeight;
            base.ResizeMode = ResizeMode.NoResize;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            base.Background = Brushes.White;
            // Both child grids share mainGrid's single cell and overlap, so only their Visibility
            // decides which one shows; the home grid starts visible and the content grid hidden.
            mainGrid = new Grid();
            base.Content = mainGrid;
            homeGrid = new Grid();
            contentGrid = new Grid();
            mainGrid.Children.Add(homeGrid);
            mainGrid.Children.Add(contentGrid);
            homeGrid.Visibility = Visibility.Visible;
            contentGrid.Visibility = Visibility.Hidden;
            BuildAddressPanel();
            BuildContentPanel();
            // Runs after the panels are built, so anything it adds to mainGrid comes later in the
            // children list and draws above the home and content grids in the same cell.
            voiceNotifier.CreatePlayerUI(mainGrid);
            ResourceFactory.py(this, mainGrid, 690.0, true);
        }
        private void BuildAddressPanel()
        {
            // chartWidth is used here as the running top margin for the stacked home elements,
            // starting at a fifth of the window height: a 700-pixel window puts the logo's top at
            // about 140.
            chartWidth = windowHeight * 0.20000000298023224;
            chartHeight = 68.0;
            elementHeight = 68.0;
            cardLeftOffset = 0.0;
            // Width is taken from elementHeight and height from chartHeight; both are 68 at this
            // point, so the logo is square.
            Image logoImage = new Image
            {
                Name = ChineseCC.IPScreenLogoName,
                Height = chartHeight,
                Width = elementHeight,
                Margin = new Thickness(cardLeftOffset, chartWidth, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                Source = new BitmapImage(new Uri(ChineseCC.IPScreenLogoPath))
            };
            homeGrid.Children.Add(logoImage);
            // Moves the offset below the logo: with a start of 140 the next element begins at 140
            // + 68 + pieMargin.
            chartWidth = chartWidth + elementHeight + pieMargin;
            chartHeight = contentWidth * 0.9;
            elementHeight = 30.0;
            // The panel is centred horizontally and only its top margin sets its vertical place,
            // so it sits just below the logo whatever the window width is.
            StackPanel infoPanel = new StackPanel
            {
                Name = ChineseCC.IPScreenInformationStackPanelName,
                Height = elementHeight,
                Margin = new Thickness(0.0, chartWidth, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            Label titleLabel = new Label
            {
                FontSize = 14.0,
                Foreground = ResourceFactory.qd(),
                Content = ChineseCC.ClassicIPScreenTitle,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0.0)
            };
            Ellipse separatorDot = new Ellipse
            {
                Width = 4.0,
                Height = 4.0,
                Fill = Brushes.White,
                Opacity = 0.3,
                Margin = new Thickness(8.0, 0.0, 8.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Label versionLabel = new Label
            {
                FontSize = 14.0,
                Foreground = ResourceFactory.qd(),
                Content = ChineseCC.IPScreenVersion,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0.0)
            };
            infoPanel.Children.Add(titleLabel);
            infoPanel.Children.Add(separatorDot);
            infoPanel.Children.Add(versionLabel);
            ResourceFactory.py(infoPanel);
            homeGrid.Children.Add(infoPanel);
            // Steps past the 30-pixel info panel plus a 5-pixel gap, so the progress bar starts 35
            // pixels below the panel's top.
            chartWidth = chartWidth + elementHeight + 5.0;
            // The progress bar's width is 43% of contentWidth; a contentWidth of 500 gives about
            // 215 pixels.
            chartHeight = contentWidth * 0.43;
            elementHeight = 4.0;
            progressBar = new ProgressBar
            {
                Name = ChineseCC.IPScreenLoadingBarName,
                Height = elementHeight,
                Width = chartHeight,
                Margin = new Thickness(cardLeftOffset, chartWidth, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0.0),
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#BBBBBB"),
                Background = Brushes.WhiteSmoke,
                Value = 0.0
            };
            double cornerRadius = 2.0;
            // These settings replace the height, track brush and fill brush set in the initializer
            // above, so the values below are the ones shown.
            progressBar.Height = 5.0;
            progressBar.BorderThickness = new Thickness(0.0);
            progressBar.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE6E0E9"));
            // Runs from left to right across the bar, passing through three colour stops at the
            // start, middle and end.
            progressBar.Foreground = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0.0, 0.5),
                EndPoint = new System.Windows.Point(1.0, 0.5),
                GradientStops = 
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString(ColorManager.ColorBasic), 0.0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#22B7CC"), 0.5),
                    new GradientStop((Color)ColorConverter.ConvertFromString(ColorManager.ColorFolder), 1.0)
                }
            };
            // Replaces the default look with two stacked rounded borders. WPF's ProgressBar looks
            // for the parts named PART_Track and PART_Indicator and sets the indicator's width
            // from Value relative to the track's width, so those names must stay as they are.
            FrameworkElementFactory templateRoot = new FrameworkElementFactory(typeof(Grid));
            FrameworkElementFactory backgroundFactory = new FrameworkElementFactory(typeof(Border), "PART_Track");
            backgroundFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            // TemplateBinding makes the track take the bar's Background and the indicator take its
            // Foreground, so the brushes set above show through the template.
            backgroundFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            templateRoot.AppendChild(backgroundFactory);
            FrameworkElementFactory indicatorFactory = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
            // Left alignment makes the indicator grow from the left edge as Value rises, instead
            // of being centred in the track.
            indicatorFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            indicatorFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            indicatorFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            templateRoot.AppendChild(indicatorFactory);
            progressBar.Template = new ControlTemplate(typeof(ProgressBar))
            {
                VisualTree = templateRoot
            };
            progressBar.IsIndeterminate = false;
            homeGrid.Children.Add(progressBar);
            // Steps past the bar using elementHeight (4) plus a 2-pixel gap, so the status label
            // starts 6 pixels below the bar's top margin.
            chartWidth = chartWidth + elementHeight + 2.0;
            chartHeight = contentWidth;
            elementHeight = 30.0;
            // Kept in a field so its text can change later; it is as wide as contentWidth and
            // centres its text.
            statusLabel = new Label
            {
                Name = ChineseCC.IPScreenLoadingStatusName,
                Content = ChineseCC.IPScreenStatusLoading,
                Height = elementHeight,
                Width = chartHeight,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#616161"),
                Opacity = 0.5,
                FontSize = 10.0,
                Margin = new Thickness(cardLeftOffset, chartWidth, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            homeGrid.Children.Add(statusLabel);
            // Anchored to the bottom with a 20-pixel margin, so its place does not depend on the
            // running top offset. Its text joins a fixed prefix with addressCount as it is when
            // this method runs.
            Label countdownLabel = new Label
            {
                Width = chartHeight,
                Height = elementHeight,
                Margin = new Thickness(0.0, 0.0, 0.0, 20.0),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#616161"),
                FontSize = 10.0,
                Opacity = 0.6,
                Content = ChineseCC.ClassicIPScreenCountDownText + addressCount.ToString()
            };
            homeGrid.Children.Add(countdownLabel);
        }
        /// <summary>
        /// Static and free of window state; a network lookup error yields an empty array rather
        /// than failing the caller.
        /// </summary>
        private static string[] LoadLocalIPv6Addresses()
        {
            try
            {
                return NetworkHelper.GetIPv6Addresses().ToArray();
            }
            catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException || ex is InvalidOperationException || ex is System.Net.Sockets.SocketException)
            {
                LogUtils.LogError(ChineseCC.ErrorKeyChinese, ChineseCC.ExceptionMessageChinese, ex);
                return [];
            }
        }
        private string[] GetCombinedAddresses()
        {
            // Keeps previously found addresses and then the extra ones, treating a null extra list
            // as empty. Strings that differ only in letter case count once, so "FE80::1" and
            // "fe80::1" produce a single entry.
            return ((IEnumerable<string>)previousIpAddresses).Concat((IEnumerable<string>)(extraAddresses ?? new List<string>())).Distinct<string>(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        /// <summary>
        /// Returns a fixed-size card for one address. Text that is empty or does not parse as an IP
        /// address gives a card with only a gray message; a valid address gets a bordered card with
        /// a clickable URL and two copy icons.
        /// </summary>
        private Grid CreateAddressCard(string address, double width, double height, bool isPrimary)
        {
            Grid card = new Grid
            {
                Width = width,
                Height = height,
                Cursor = Cursors.Arrow
            };
            card.Background = Brushes.Transparent;
            // Returns early, so the fallback card has no border, hover effect, tooltip or icons.
            if (string.IsNullOrEmpty(address) || !IPAddress.TryParse(address, out var parsedAddress))
            {
                card.Children.Add(new TextBlock
                {
                    Text = ChineseCC.ClassicIPScreenNoIPFound,
                    FontSize = 12.0,
                    Foreground = Brushes.Gray,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
                });
                return card;
            }
            bool isIPv6 = parsedAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            // Any IPv6 address gets the same tooltip; for IPv4 the isPrimary flag picks between
            // two copy tooltips.
            card.ToolTip = (isIPv6 ? ChineseCC.ClassicIPScreenColonToolTip : (isPrimary ? ChineseCC.ClassicIPScreenCopyIPv4Address : ChineseCC.ClassicIPScreenCopyAddress));
            Border border = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFrom("#EBFAF5"),
                BorderBrush = (Brush)new BrushConverter().ConvertFrom("#DBF2EA"),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(12.0),
                Padding = new Thickness(10.0, 0.0, 10.0, 0.0)
            };
            card.Children.Add(border);
            // The enter and leave handlers swap the same two brush values; the colours set in
            // MouseLeave must match the initial Border values, or the card will look different
            // after the first hover.
            card.MouseEnter += delegate (object? sender, MouseEventArgs e)
            {
                border.Background = (Brush)new BrushConverter().ConvertFrom("#DBF3EB");
                border.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#C7E9DD");
            };
            card.MouseLeave += delegate (object? sender, MouseEventArgs e)
            {
                border.Background = (Brush)new BrushConverter().ConvertFrom("#EBFAF5");
                border.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#DBF2EA");
            };
            Grid innerGrid = new Grid();
            border.Child = innerGrid;
            // The first column takes all remaining width, so long URLs are cut off with an
            // ellipsis; the two Auto columns size to the copy icons.
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            string url = new UriBuilder(Uri.UriSchemeHttp, parsedAddress.ToString(), importSourceId).Uri.GetLeftPart(UriPartial.Authority);
            // The label depends only on IsGlobalIPv6Candidate; any address it rejects gets the
            // local label.
            string prefix = (NetworkHelper.IsGlobalIPv6Candidate(parsedAddress) ? "[Global IPv6] " : "[Local IPv6] ");
            string displayText = prefix + url;
            TextBlock addressText = new TextBlock
            {
                FontSize = 15.0,
                FontWeight = FontWeights.SemiBold,
                Text = displayText,
                Foreground = (Brush)new BrushConverter().ConvertFrom("#016243"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Padding = new Thickness(0.0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Arrow,
                ToolTip = prefix + url + " - " + ChineseCC.ClassicIPScreenClickToOpenInBrowser
            };
            addressText.MouseEnter += delegate (object? sender, MouseEventArgs e)
            {
                addressText.Foreground = Brushes.Blue;
                addressText.Cursor = Cursors.Hand;
            };
            addressText.MouseLeave += delegate (object? sender, MouseEventArgs e)
            {
                addressText.Foreground = (Brush)new BrushConverter().ConvertFrom("#016243");
                addressText.Cursor = Cursors.Arrow;
            };
            addressText.MouseLeftButtonUp += delegate (object sender, MouseButtonEventArgs e)
            {
                try
                {
                    // Shell execution hands the URL to the system's default handler. The returned
                    // Process may be null, hence the null-conditional Dispose.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
                {
                    LogUtils.LogError(ChineseCC.ErrorKeyChinese, ChineseCC.ExceptionMessageChinese, ex);
                }
            };
            Grid.SetColumn(addressText, 0);
            innerGrid.Children.Add(addressText);
            Border copyAddressIcon = CreateIconButton("Assets/ic_with_blank_border_copy_18.png", delegate (object sender, MouseButtonEventArgs e)
            {
                Clipboard.SetText(addressText.Text);
            }, new Thickness(0.0, 0.0, 8.0, 0.0));
            Grid.SetColumn(copyAddressIcon, 1);
            copyAddressIcon.ToolTip = ChineseCC.ClassicIPScreenCopyEntireAddressTip;
            AutomationProperties.SetName(copyAddressIcon, ChineseCC.ClassicIPScreenCopyEntireAddressTip);
            innerGrid.Children.Add(copyAddressIcon);
            Border copyIpIcon = CreateIconButton("Assets/wifi_18.png", delegate (object sender, MouseButtonEventArgs e)
            {
                // Copies just the address in its standard form, without the prefix, scheme or
                // port.
                Clipboard.SetText(parsedAddress.ToString());
            }, new Thickness(0.0));
            Grid.SetColumn(copyIpIcon, 2);
            copyIpIcon.ToolTip = (isIPv6 ? ChineseCC.ClassicIPScreenCopyIPv6Address : ChineseCC.ClassicIPScreenCopyIPv4Address);
            // Reuses the tooltip text as the accessible name, so screen readers announce the same
            // label that sighted users see.
            AutomationProperties.SetName(copyIpIcon, copyIpIcon.ToolTip?.ToString());
            innerGrid.Children.Add(copyIpIcon);
            return card;
        }

        /// <summary>
        /// Shows a warning box owned by this window, with the given code added after the fixed
        /// message so that different failure points can be told apart.
        /// </summary>
        private void ShowMessage(int code)
        {
            ObsaRix.Utils.DarkMessageBox.Show(this, $"页面加载失败，请重新启动：{code}", ChineseCC.ClassicIPScreenMessageTitle, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        /// <summary>
        /// Removes every handler first and then adds it again, so repeated calls leave exactly one
        /// subscription per control; removing a handler that is not attached does nothing. Controls
        /// that are still null are skipped both times.
        /// </summary>
        private void ReattachClickHandlers()
        {
            if (clickablePanel != null)
            {
                clickablePanel.MouseLeftButtonUp -= HandleShowMainRequest;
            }
            if (actionButton != null)
            {
                actionButton.Click -= OnContentRenderedAsync;
            }
            if (copyButton != null)
            {
                copyButton.Click -= OnActivatedAsync;
            }
            if (helpButton != null)
            {
                helpButton.Click -= OnUnloadedAsync;
            }
            if (scriptsButton != null)
            {
                scriptsButton.Click -= OnRegisterClick;
            }
            if (aboutButton != null)
            {
                aboutButton.Click -= OnImportBookmarksClick;
            }
            if (exportButton != null)
            {
                exportButton.Click -= OnStopRequestedAsync;
            }
            if (exitButton != null)
            {
                exitButton.Click -= OnShowHelpClick;
            }
            if (pauseButton != null)
            {
                pauseButton.Click -= OnStartWebsiteClick;
            }
            if (minimizeButton != null)
            {
                minimizeButton.Click -= OnShowDownloadsClick;
            }
            if (closeButton != null)
            {
                closeButton.Click -= OnOpenWebsiteClick;
            }
            // The add pass must mirror the remove pass pair for pair; a control added to only one
            // of the two lists would gain a duplicate handler on each call, or lose its handler.
            if (clickablePanel != null)
            {
                clickablePanel.MouseLeftButtonUp += HandleShowMainRequest;
            }
            if (actionButton != null)
            {
                actionButton.Click += OnContentRenderedAsync;
            }
            if (copyButton != null)
            {
                copyButton.Click += OnActivatedAsync;
            }
            if (helpButton != null)
            {
                helpButton.Click += OnUnloadedAsync;
            }
            if (scriptsButton != null)
            {
                scriptsButton.Click += OnRegisterClick;
            }
            if (aboutButton != null)
            {
                aboutButton.Click += OnImportBookmarksClick;
            }
            if (exportButton != null)
            {
                exportButton.Click += OnStopRequestedAsync;
            }
            if (exitButton != null)
            {
                exitButton.Click += OnShowHelpClick;
            }
            if (pauseButton != null)
            {
                pauseButton.Click += OnStartWebsiteClick;
            }
            if (minimizeButton != null)
            {
                minimizeButton.Click += OnShowDownloadsClick;
            }
            if (closeButton != null)
            {
                closeButton.Click += OnOpenWebsiteClick;
            }
        }
        /// <summary>
        /// Copies lastFirstValue and lastSecondValue into the two pie series, then refreshes the
        /// status display whether or not the series were updated.
        /// </summary>
        private void UpdateChartValues()
        {
            // Skips the update while either series is missing or either value is NaN or infinite,
            // so a bad reading leaves the previous slices in place.
            if (primaryPieSeries != null && secondaryPieSeries != null && double.IsFinite(lastFirstValue) && double.IsFinite(lastSecondValue))
            {
                // The first call creates the single ObservableValue; later calls change its Value
                // in place, which the chart picks up without the series being rebuilt.
                if (primaryPieSeries.Values.Count == 0)
                {
                    primaryPieSeries.Values.Add(new ObservableValue(lastFirstValue));
                }
                else
                {
                    ((ObservableValue)primaryPieSeries.Values[0]).Value = lastFirstValue;
                }
                if (secondaryPieSeries.Values.Count == 0)
                {
                    secondaryPieSeries.Values.Add(new ObservableValue(lastSecondValue));
                }
                else
                {
                    ((ObservableValue)secondaryPieSeries.Values[0]).Value = lastSecondValue;
                }
                // Formats with one decimal place in the current culture: 37.46 becomes "CPU
                // 37.5%".
                secondaryPieSeries.Title = "CPU " + lastSecondValue.ToString("F1") + "%";
            }
            // Runs outside the guard, so the status is applied even when the chart values are
            // skipped.
            ApplyStatus(isChartReady);
        }

    }
}
