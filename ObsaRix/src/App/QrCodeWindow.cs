/*
 * Builds a fixed-width popup, entirely in code, that shows a QR code for a URL, the URL in a
 * read-only box with a copy button, a copy-status line and a scan hint. The constructor builds the
 * visual tree top to bottom and renders the code last, once the image element exists. The copy
 * button and other callers go through RunCopyAction, which reports success or failure in the
 * status line. IsGlobalIPv6Url classifies the URL once, and the result both labels the image and
 * hides the scan hint.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObsaRix;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace App
{
    /// <summary>
    /// 二维码弹窗
    /// </summary>
    public sealed partial class QrCodeWindow : Window
    {
        private readonly Image qrImage;
        private readonly Label scanHintLabel;
        private readonly string url;
        private readonly TextBox linkTextBox;
        private readonly Button copyButton;
        private readonly TextBlock copyStatusText;

        /// <summary>
        /// Shared by the window width and the hint label width (330 - 40 = 290).
        /// </summary>
        private static double windowWidth = 330; // 窗口宽度
        private double qrImageWidth = 280; // 二维码图片宽度
        /// <summary>
        /// Only sizes the Image element; RenderQrCode asks the encoder for a square of qrImageWidth
        /// on both sides.
        /// </summary>
        private double qrImageHeight = 280; // 二维码图片高度

        public QrCodeWindow(string url)
        {
            InitializeComponent();
            this.url = url;
            Title = "二维码";
            Width = windowWidth;
            Background = MainWindowAppearance.Surface;
            Foreground = MainWindowAppearance.Text;
            FontFamily = new FontFamily("Microsoft YaHei, Segoe UI");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The height follows the stacked content, while the width stays fixed at windowWidth.
            SizeToContent = SizeToContent.Height;
            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20, 0, 10)
            };
            Content = panel;
            var qrBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            qrImage = new Image
            {
                Width = qrImageWidth,
                Height = qrImageHeight,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            // Nearest-neighbour scaling keeps module edges hard when the bitmap is scaled into the
            // element, so scanners see crisp black/white boundaries.
            RenderOptions.SetBitmapScalingMode(qrImage, BitmapScalingMode.NearestNeighbor);
            // A true result names the image for IPv6 and collapses the scan hint label below.
            bool isIpv6 = IsGlobalIPv6Url(url);
            AutomationProperties.SetName(
                qrImage,
                isIpv6 ? "IPv6 链接二维码" : "连接地址二维码");
            qrBorder.Child = qrImage;
            panel.Children.Add(qrBorder);
            // 280 + 20 matches the QR border's outer width: the 280 image plus 10 padding on each
            // side.
            var linkBorder = new Border
            {
                Width = qrImageWidth + 20,
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(8),
                Background = MainWindowAppearance.Card,
                BorderBrush = MainWindowAppearance.Outline,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8)
            };
            var linkGrid = new Grid();
            // The star column gives the text box all space left after the auto-sized button
            // column.
            linkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linkGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            linkTextBox = new TextBox
            {
                Text = this.url,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(2),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                ToolTip = "点击复制按钮即可复制完整链接"
            };
            MainWindowAppearance.StyleTextBox(linkTextBox);
            // Set after StyleTextBox so the outer linkBorder supplies the only visible outline.
            linkTextBox.BorderThickness = new Thickness(0);
            AutomationProperties.SetName(linkTextBox, "连接地址");
            linkGrid.Children.Add(linkTextBox);

            // 复制按钮
            var copyIcon = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M8 6H18V16H8Z M4 8H6V18H16V20H4Z"),
                        Stroke = MainWindowAppearance.Cyan,
                        StrokeThickness = 1.8,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round
                    }
                }
            };
            copyButton = new Button
            {
                Content = new Viewbox
                {
                    Width = 18,
                    Height = 18,
                    Child = copyIcon
                },
                Width = 34,
                Height = 34,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "复制链接"
            };
            MainWindowAppearance.StyleButton(copyButton, MainWindowAppearance.Card, MainWindowAppearance.Cyan, MainWindowAppearance.Outline);
            AutomationProperties.SetName(copyButton, "复制链接");
            copyButton.Click += OnCopyButtonClick;
            // Column 1 is the Auto column, so the button keeps its 34-pixel size at the right.
            Grid.SetColumn(copyButton, 1);
            linkGrid.Children.Add(copyButton);
            linkBorder.Child = linkGrid;
            panel.Children.Add(linkBorder);
            // Starts collapsed and only appears after the first copy attempt.
            copyStatusText = new TextBlock
            {
                Width = qrImageWidth + 20,
                Margin = new Thickness(0, 6, 0, 0),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = MainWindowAppearance.Muted,
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(copyStatusText);
            var label = new Label
            {
                Width = windowWidth - 40,
                Height = 28,
                Margin = new Thickness(0, 10, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Foreground = MainWindowAppearance.Warning,
                FontSize = 12,
                Content = "使用手机扫描二维码连接",
                Visibility = isIpv6 ? Visibility.Collapsed : Visibility.Visible
            };
            scanHintLabel = label;
            panel.Children.Add(scanHintLabel);
            // Must run after qrImage is assigned, since RenderQrCode writes to its Source.
            RenderQrCode(url);
        }
        private void OnCopyButtonClick(object sender, RoutedEventArgs e)
        {
            // The real clipboard is passed in as the copy action; RunCopyAction supplies the URL.
            RunCopyAction(link => Clipboard.SetText(link));
        }
        /// <summary>
        /// Taking the copy step as a delegate lets callers substitute it; a null delegate throws
        /// before any status change.
        /// </summary>
        internal void RunCopyAction(Action<string> copyAction)
        {
            ArgumentNullException.ThrowIfNull(copyAction, nameof(copyAction));
            try
            {
                copyAction(url);
                copyStatusText.Text = "✅ 链接已复制到剪贴板";
                copyStatusText.Foreground = MainWindowAppearance.Cyan;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException || ex is InvalidOperationException)
            {
                copyStatusText.Text = "⚠️ 复制失败，请手动复制";
                copyStatusText.Foreground = MainWindowAppearance.Warning;
                // Only the exception type name is logged, not the URL itself.
                System.Diagnostics.Trace.TraceError("Copy congest link failed: {0}", ex.GetType().Name);
            }
            copyStatusText.Visibility = Visibility.Visible;
        }
        internal static bool IsGlobalIPv6Url(string url)
        {
            // && binds tighter than ||, so the middle line means the scheme is neither http nor
            // https.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ||
                uri.HostNameType != UriHostNameType.IPv6)
            {
                return false;
            }
            // Brackets are trimmed so IPAddress.TryParse receives a bare address; a host with '%'
            // or a non-zero ScopeId, both marks of a zone-scoped address, is rejected.
            string host = uri.DnsSafeHost.Trim('[', ']');
            return !host.Contains('%') &&
                System.Net.IPAddress.TryParse(host, out var address) &&
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 &&
                address.ScopeId == 0 &&
                ObsaRix.Utils.NetworkHelper.IsGlobalIPv6Candidate(address);
        }
        /// <summary>
        /// UTF-8 with ECI disabled, and a quiet-zone margin of 4 modules, with the requested pixel
        /// size taken from width and height.
        /// </summary>
        private static BitMatrix EncodeQrMatrix(string content, int width, int height)
        {
            var writer = new BarcodeWriterGeneric
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    DisableECI = true,
                    CharacterSet = "UTF-8",
                    Width = width,
                    Height = height,
                    Margin = 4
                }
            };
            return writer.Encode(content);
        }
        /// <summary>
        /// Turns the matrix into an 8-bit grayscale image: a set module becomes 0 (black), and an
        /// unset one becomes 255 (white).
        /// </summary>
        private static BitmapSource ToBitmapSource(BitMatrix matrix)
        {
            int width = matrix.Width;
            int height = matrix.Height;
            byte[] pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Row-major layout: with width 280, cell (3, 2) lands at index 2 * 280 + 3 =
                    // 563.
                    pixels[y * width + x] = matrix[x, y] ? (byte)0 : (byte)255;
                }
            }
            // At one byte per pixel the stride equals width; 96 DPI maps one pixel to one
            // device-independent unit.
            BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            // Freezing makes the bitmap immutable, so WPF can share it without change tracking.
            bitmap.Freeze();
            return bitmap;
        }
        private void RenderQrCode(string content)
        {
            BitMatrix matrix = EncodeQrMatrix(content, (int)qrImageWidth, (int)qrImageWidth);
            qrImage.Source = ToBitmapSource(matrix);
        }
    }
}
