/*
 * Builds a fixed-size window entirely in code that shows a QR code for a given URL, followed by a
 * tip line, a highlighted banner, and two step headings that are each followed by an image. The
 * constructor stacks every element in one Grid by aligning it to the top and advancing a running
 * top offset held in the shared left/top/w/h fields. Each block's position therefore depends on
 * the sum of the heights added before it, so reordering or resizing a block shifts everything
 * below. Once the layout exists, DrawQRCode encodes the URL into a ZXing BitMatrix and draws one
 * black Rectangle per dark cell onto the white canvas.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace ObsaRix
{
    /// <summary>
    /// 新增窗口：扫描微信二维码连接本机
    /// </summary>
    public partial class QrCodeWindow : Window
    {
        /// <summary>
        /// Outer spacing: the first block starts at top 20, and content width is FormWidth - 2 *
        /// Margin = 330 - 40 = 290.
        /// </summary>
        private static double Margin = 20;
        private static double FormWidth = 330;
        private static double FormHeight = 700;
        private static double MenuIconHeight = (FormWidth - 2 * Margin) / 3 * 0.4;
        private static double MenuTitleHeight = 32;
        /// <summary>
        /// Vertical gap placed after the canvas and after the first tip line.
        /// </summary>
        private static double MenuProgreedHeight = 5;

        /// <summary>
        /// qrCodeCanvas is kept because DrawQRCode fills it after the layout is built; lab_tip is
        /// reused for each label.
        /// </summary>
        private Canvas qrCodeCanvas;
        private Label lab_tip;
        /// <summary>
        /// Scratch layout values that are reassigned before each element is created.
        /// </summary>
        private double left;
        private double right;
        private double top;
        private double w;
        private double h;
        private double bottom;
        private Grid mainGrid;
        /// <summary>
        /// 330 * 0.65 = 214.5, used as the canvas size and, truncated, as the requested QR size.
        /// </summary>
        double CaveWidth = FormWidth * 0.65;
        double CaveHeight = FormWidth * 0.65;

        public QrCodeWindow(string url)
        {
            InitializeComponent();

            this.Title = "手机二维码";
            this.Width = FormWidth;
            this.Height = FormHeight;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            mainGrid = new Grid();
            this.Content = mainGrid;

            // The first block sits 20 below the top and is centred horizontally by its alignment.
            left = 0;
            top = Margin;
            right = 0;
            bottom = 0;
            w = CaveWidth;
            h = CaveHeight;
            //二维码视图
            qrCodeCanvas = new Canvas
            {
                Background = System.Windows.Media.Brushes.White,
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            mainGrid.Children.Add(qrCodeCanvas);

            left = 0;
            // Next top = 20 + 214.5 + 5 = 239.5.
            top += h + MenuProgreedHeight;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            h = 28;
            //提示字体
            lab_tip = new Label
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF999999"),
                FontSize = 12,
                Content = "微信扫码可直接访问（仅限内网）"
            };
            mainGrid.Children.Add(lab_tip);

            left = 0;
            // Next top = 239.5 + 28 + 5 = 272.5.
            top += h + MenuProgreedHeight;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            h = 38;
            //提示字体
            lab_tip = new Label
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Top,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FFFFFFFF"),
                Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FFFF6600"),
                FontSize = 14,
                Content = "扫码后请按以下步骤操作,否则无法批量上传！"
            };
            mainGrid.Children.Add(lab_tip);

            left = 0;
            // No gap is added here, so the banner and the "第一步" heading touch, at 272.5 + 38 =
            // 310.5.
            top += h;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            h = 38;
            //提示字体
            lab_tip = new Label
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Top,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.Black,
                FontSize = 15,
                Content = "第一步："
            };
            mainGrid.Children.Add(lab_tip);

            left = 0;
            // The image starts at 310.5 + 38 = 348.5.
            top += h;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            // The height keeps a 1000:460 ratio to the width; a width of 290 gives 460 * 0.29 =
            // 133.4.
            h = 460 * (w / 1000);
            string path = "pack://application:,,,/ObsaRix;component/Resource/scan_step1.png";
            Image image = new Image
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = new BitmapImage(new Uri(path))
            };
            mainGrid.Children.Add(image);

            left = 0;
            // The second heading starts at 348.5 + 133.4 = 481.9.
            top += h;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            h = 38;
            //提示字体
            lab_tip = new Label
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, right, bottom),
                VerticalAlignment = VerticalAlignment.Top,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.Black,
                FontSize = 15,
                Content = "第二步："
            };
            mainGrid.Children.Add(lab_tip);

            left = 0;
            // The second image starts at 481.9 + 38 = 519.9.
            top += h;
            right = 0;
            bottom = 0;
            w = FormWidth - 2 * Margin;
            // 478 * 0.29 = 138.62, so the last image ends near 658.5.
            h = 478 * (w / 1000);
            string path2 = "pack://application:,,,/ObsaRix;component/Resource/scan_step2.png";
            Image image2 = new Image
            {
                Width = w,
                Height = h,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = new BitmapImage(new Uri(path2))
            };
            mainGrid.Children.Add(image2);

            //绘制二维码
            DrawQRCode(url);
        }

        // 生成二维码位图
        static BitMatrix GenerateQrCode(string content, int width, int height)
        {
            // A Margin of 0 asks for no quiet-zone border inside the matrix, and DisableECI leaves
            // out the ECI marker even though the text is encoded as UTF-8.
            var writer = new BarcodeWriter<BitMatrix>
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 0,
                    DisableECI = true,
                    CharacterSet = "UTF-8"
                }
            };
            // ZXing scales the matrix up toward the requested size, so the result is about as wide
            // as the canvas rather than one cell per module.
            return writer.Encode(content);
        }

        /// <summary>
        /// 将 BitMatrix 绘制到指定的 Canvas 上
        /// </summary>
        /// <param name="bitMatrix">条码/二维码位矩阵</param>
        /// <param name="canvas">绘图容器</param>
        static void DrawQrCodeOnCanvas(BitMatrix bitMatrix, Canvas canvas)
        {
            int width = bitMatrix.Width;
            int height = bitMatrix.Height;

            // 计算画笔单个像素点在 Canvas 上的物理尺寸（例如 Canvas 是 256x256，矩阵是 21x21，则每个点占 12.19px）
            double cellWidth = canvas.Width / width;
            double cellHeight = canvas.Height / height;

            // 双重循环遍历矩阵
            for (int x = 0; x < width; x++)
            {
                // The traversal order does not matter, because each dark cell is placed
                // independently.
                for (int y = 0; y < height; y++)
                {
                    // 核心逻辑：bitMatrix[x, y] 为 true 时，代表该点是黑点，需要绘图
                    if (bitMatrix[x, y])
                    {
                        // 1. 创建一个矩形（模拟像素块）
                        Rectangle rect = new Rectangle
                        {
                            Width = cellWidth,
                            Height = cellHeight,
                            Fill = System.Windows.Media.Brushes.Black
                        };

                        // 2. 将矩形定位到精准的 XY 坐标
                        Canvas.SetLeft(rect, x * cellWidth);
                        // The position is the index times the cell size; for example, cell 100
                        // sits at about 100.23.
                        Canvas.SetTop(rect, y * cellHeight);

                        // 3. 挂载到界面上
                        canvas.Children.Add(rect);
                    }
                }
            }
        }

        /// <summary>
        /// 解析地址并生成二维码图表
        /// </summary>
        /// <param name="WebsiteUrl">Website链接地址</param>
        private void DrawQRCode(string WebsiteUrl)
        {

            // 覆盖前先Clear
            qrCodeCanvas.Children.Clear();
            // (int) truncates 214.5 to 214, and the width is passed for both dimensions, so the
            // code is square.
            BitMatrix bitMatrix = GenerateQrCode(WebsiteUrl, (int)CaveWidth, (int)CaveWidth);
            // The Clear above this call ensures a redraw replaces the old rectangles instead of
            // stacking new ones on top.
            DrawQrCodeOnCanvas(bitMatrix, qrCodeCanvas);
        }
    }
}
