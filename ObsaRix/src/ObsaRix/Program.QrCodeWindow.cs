/*
 * Shows a window that renders a URL as a QR code, with the full address below it, a copy button
 * and a hint that access is LAN only. The constructor builds the whole layout in code as one
 * vertical stack. It uses IsPublicIpv6AccessUrl to decide whether to hide the hint and which
 * accessible name to give the image, and it ends by calling DrawQRCode. Drawing passes from
 * GenerateQrCode, which encodes the text into a BitMatrix, to CreateQrCodeBitmap, which turns that
 * into a frozen grayscale bitmap. The copy button goes through CopyAddress, which reports the
 * result in a status line that stays hidden until the first copy.
 */
#nullable disable
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ObsaRix.Utils;

namespace ObsaRix;
/// <summary>
/// QrCodeWindow.xaml 的交互逻辑
/// </summary>
public partial class QrCodeWindow : Window {
    /// <summary>
    /// Window width; the hint label is sized from it (330 − 40 = 290).
    /// </summary>
    private static double FormWidth = 330;
    /// <summary>
    /// Side length of the QR image. The address card and the copy status are 20 wider (300), which
    /// matches the image plus the white border's 10 of padding on each side.
    /// </summary>
    private double CaveWidth = 280;
    private double CaveHeight = 280;
    private readonly Image _mImageQrCode;
    private readonly Label _mLabelLanTip;
    private readonly string _mStringUrl;
    private readonly TextBox _mTextBoxAddress;
    private readonly Button _mButtonCopyAddress;
    private readonly TextBlock _mTextBlockCopyStatus;

    /// <summary>
    /// Path markup that Geometry.Parse turns into the copy icon's shape.
    /// </summary>
    internal const string CopyAddressIconPath = "M9 9h11v11H9z M5 15H4V4h11v1";

    public QrCodeWindow(string url) {
        InitializeComponent();

        _mStringUrl = url;

        Title = "手机二维码";
        Width = FormWidth;

        // 窗口仅固定宽度，高度由 SizeToContent 根据内容自动决定；
        // 使用 StackPanel 顺序排列二维码、地址与提示。
        Background = MainWindowAppearance.Surface;
        Foreground = MainWindowAppearance.Text;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.Height; // 自动匹配内容高度，杜绝任何裁切

        // StackPanel 顺序排列
        var stackPanel = new StackPanel {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 10)
        };
        Content = stackPanel;

        // 1. 白衬底（用于二维码）
        var qrBackground = new Border {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _mImageQrCode = new Image {
            Width = CaveWidth,
            Height = CaveHeight,
            Stretch = System.Windows.Media.Stretch.Uniform,
            SnapsToDevicePixels = true
        };
        // Nearest-neighbor scaling keeps module edges hard when the Uniform stretch resizes the
        // bitmap; smoothing would blur them.
        RenderOptions.SetBitmapScalingMode(_mImageQrCode, BitmapScalingMode.NearestNeighbor);
        // Worked out once and used twice: for the image's accessible name and to hide the LAN
        // hint.
        bool usesPublicIpv6 = IsPublicIpv6AccessUrl(url);
        AutomationProperties.SetName(_mImageQrCode, usesPublicIpv6 ? "IPv6网站访问二维码" : "内网网站访问二维码");

        qrBackground.Child = _mImageQrCode;
        stackPanel.Children.Add(qrBackground);

        // 2. 完整访问地址卡片（只读文本框 + 复制按键）
        var addressCard = new Border {
            Width = CaveWidth + 20,
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(8),
            Background = MainWindowAppearance.Card,
            BorderBrush = MainWindowAppearance.Outline,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };

        // Column 0 takes the remaining width for the address and column 1 sizes to the button. The
        // text box stays in column 0 by default; only the button is moved.
        var addressStackPanel = new Grid();
        addressStackPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addressStackPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _mTextBoxAddress = new TextBox {
            Text = _mStringUrl,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(2),
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            ToolTip = "完整访问地址，可选择复制",
        };
        MainWindowAppearance.StyleTextBox(_mTextBoxAddress);
        // Set after StyleTextBox, so it overrides any border that call applies.
        _mTextBoxAddress.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(_mTextBoxAddress, "二维码完整访问地址");
        addressStackPanel.Children.Add(_mTextBoxAddress);

        var copyIconCanvas = new Canvas {
            Width = 24,
            Height = 24,
        };
        copyIconCanvas.Children.Add(new Path {
            Data = System.Windows.Media.Geometry.Parse(CopyAddressIconPath),
            Stroke = MainWindowAppearance.Cyan,
            StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        });

        // The 24×24 icon canvas is scaled into an 18×18 Viewbox inside a 34×34 button.
        _mButtonCopyAddress = new Button {
            Content = new Viewbox {
                Width = 18,
                Height = 18,
                Child = copyIconCanvas,
            },
            Width = 34,
            Height = 34,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "复制完整URL地址",
        };
        MainWindowAppearance.StyleButton(_mButtonCopyAddress, MainWindowAppearance.Card, MainWindowAppearance.Cyan, MainWindowAppearance.Outline);
        AutomationProperties.SetName(_mButtonCopyAddress, "复制完整URL地址");
        _mButtonCopyAddress.Click += CopyAddress_Click;
        Grid.SetColumn(_mButtonCopyAddress, 1);
        addressStackPanel.Children.Add(_mButtonCopyAddress);

        addressCard.Child = addressStackPanel;
        stackPanel.Children.Add(addressCard);

        // Collapsed until CopyAddress first runs, so it takes no height in the auto-sized window
        // until then.
        _mTextBlockCopyStatus = new TextBlock {
            Width = CaveWidth + 20,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = MainWindowAppearance.Muted,
            Visibility = Visibility.Collapsed
        };
        stackPanel.Children.Add(_mTextBlockCopyStatus);

        // 3. 内网提示（公网IPv6地址时隐藏）
        _mLabelLanTip = new Label {
            Width = FormWidth - 40,
            Height = 28,
            Margin = new Thickness(0, 10, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Foreground = MainWindowAppearance.Warning,
            FontSize = 12,
            Content = "微信扫码可直接访问（仅限内网）",
            Visibility = usesPublicIpv6 ? Visibility.Collapsed : Visibility.Visible
        };
        stackPanel.Children.Add(_mLabelLanTip);

        // Drawn last, once the image control exists and is part of the layout.
        DrawQRCode(url);
    }

    private void CopyAddress_Click(object sender, RoutedEventArgs e) {
        CopyAddress(new Action<string>(address => System.Windows.Clipboard.SetText(address)));
    }

    /// <summary>
    /// The copy action comes in as a delegate: the click handler passes the clipboard call, and
    /// other callers can pass their own. Each call overwrites the status text and color, then shows
    /// the line whether or not the copy worked.
    /// </summary>
    internal void CopyAddress(System.Action<string> copyAddress) {
        ArgumentNullException.ThrowIfNull(copyAddress);

        try {
            copyAddress(_mStringUrl);
            _mTextBlockCopyStatus.Text = "地址已复制";
            _mTextBlockCopyStatus.Foreground = MainWindowAppearance.Cyan;
        } catch (Exception ex) when (ex is ExternalException or InvalidOperationException) {
            _mTextBlockCopyStatus.Text = "复制失败，剪贴板可能被占用。可选中地址按 Ctrl+C 复制。";
            _mTextBlockCopyStatus.Foreground = MainWindowAppearance.Warning;
            // Only the exception's type name is traced, not its message or the address.
            Trace.TraceError("二维码地址复制失败：{0}", ex.GetType().Name);
        }

        _mTextBlockCopyStatus.Visibility = Visibility.Visible;
    }

    // 判断访问地址是否为可公网访问的IPv6网站地址（此时不显示内网提示）。
    internal static bool IsPublicIpv6AccessUrl(string url) {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? accessUri)
            || (accessUri.Scheme != Uri.UriSchemeHttp && accessUri.Scheme != Uri.UriSchemeHttps)
            || accessUri.HostNameType != UriHostNameType.IPv6) {
            return false;
        }

        // Brackets are trimmed from the host so IPAddress.TryParse accepts the literal. A % marker
        // or a non-zero ScopeId then rules it out before NetworkHelper.IsGlobalIPv6Candidate makes
        // the final call.
        string addressText = accessUri.DnsSafeHost.Trim('[', ']');

        // 带zone标识的地址仅在本机链路有效，不作为扫码访问地址。
        return !addressText.Contains('%') && IPAddress.TryParse(addressText, out IPAddress? address) && address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId == 0 && NetworkHelper.IsGlobalIPv6Candidate(address);
    }

    /// <summary>
    /// ZXing sizes the matrix from the requested width and height with a 4-module quiet zone.
    /// DisableECI leaves the ECI marker out of the symbol while the payload bytes stay UTF-8.
    /// </summary>
    private static BitMatrix GenerateQrCode(string content, int width, int height) {
        // 强制指定编码格式为UTF-8，确保中文内容被QR编码，而非ISO-8859-1
        var _barcodeWriter = new BarcodeWriterGeneric {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions {
                Width = width,
                Height = height,
                Margin = 4,
                DisableECI = true,
                CharacterSet = "UTF-8"  // 强制UTF-8编码
            }
        };
        BitMatrix _bitMatrix = _barcodeWriter.Encode(content);

        return _bitMatrix;
    }

    // 将BitMatrix转换为不依赖System.Drawing的BitmapSource
    private static BitmapSource CreateQrCodeBitmap(BitMatrix bitMatrix) {
        // Gray8 uses one byte per pixel, so the buffer is w × h and each row's stride is exactly
        // w. For a 280×280 matrix that is 78,400 bytes, and pixel (x=3, y=2) sits at index 2 × 280
        // + 3 = 563.
        int w = bitMatrix.Width;
        int h = bitMatrix.Height;
        byte[] pixels = new byte[w * h];

        for (int y = 0; y < h; y++) {
            for (int x = 0; x < w; x++) {
                // QR码深色=1，渲染为黑色(0)；浅色=0，渲染为白色(255)
                pixels[y * w + x] = bitMatrix[x, y] ? (byte)0 : (byte)255;
            }
        }

        // At 96 DPI one pixel is one device-independent unit; the palette is null because Gray8
        // needs none.
        var bitmap = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, pixels, w);
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// CaveWidth is passed for both sides so the code comes out square; the double is truncated to
    /// int (280).
    /// </summary>
    private void DrawQRCode(string WebsiteUrl) {
        // 生成QR码点阵
        BitMatrix bitMatrix = GenerateQrCode(WebsiteUrl, (int)CaveWidth, (int)CaveWidth);
        // 转换为可渲染位图
        _mImageQrCode.Source = CreateQrCodeBitmap(bitMatrix);
    }
}
