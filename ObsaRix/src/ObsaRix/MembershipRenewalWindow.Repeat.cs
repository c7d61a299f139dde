/*
 * Builds a membership-renewal window entirely in code and drives a WeChat Pay QR checkout against
 * a remote API. The constructor opens the local database, reads the stored account and expiry, and
 * lays out a one-third privilege column beside a two-thirds column with greeting, plan card and
 * payment area. When the window loads, one POST fetches the price, expiry and payment text; the
 * text is drawn as a QR code and its trade number is polled every three seconds. A paid order
 * extends the local expiry by a year; a five-minute timeout closes the window; a token error sends
 * the user back to login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text;
using ZXing;
using ZXing.QrCode.Internal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using ObsaRix.Utils;
using ObsaRix.Config;
using System.Diagnostics;

namespace ObsaRix
{
    public partial class MembershipRenewalWindow : Window
    {
        /// <summary>
        /// One client is shared by every instance of this window and is built the first time the
        /// class is used.
        /// </summary>
        private static readonly HttpClient _httpClient = CreateHttpClient();
        private static HttpClient CreateHttpClient()
        {
            // This is a process-wide setting, so it affects every connection the application makes
            // through this API, not only this window's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // A request that runs past 15 seconds is cancelled with an exception, which the
            // callers below catch and treat as a failure.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ObsaRix/2.86");
            return client;
        }

        /// <summary>
        /// Row in the payment area that holds the large price text; it is created in
        /// CreatePaymentPanel.
        /// </summary>
        private StackPanel pricePanel;  // 动态生成实际价格和折扣价格
        /// <summary>
        /// Payment-area price. It shows "-" until the load call succeeds.
        /// </summary>
        private TextBlock? mTextBlock;  // 动态生成实际价格
        /// <summary>
        /// Account row read while the greeting is built; it may be null, in which case greetings
        /// leave out the name.
        /// </summary>
        private UserInfoModel mUserInfoModel;
        private TextBlock _userInfoTextBlock;
        /// <summary>
        /// Text blocks of the plan card, updated after the price arrives. They point at the last
        /// card built, and only one is built.
        /// </summary>
        private TextBlock _planPriceTextBlock;  // 动态更新的价格文本
        private TextBlock _planDiscountTextBlock; // 动态更新的折扣文本
        /// <summary>
        /// Set by StartPolling and cleared on timeout or close, so code that touches it after
        /// creation uses a null check.
        /// </summary>
        private DispatcherTimer _pollingTimer;
        /// <summary>
        /// Trade number of the order behind the QR code currently shown; polling sends it to look
        /// up that order's status.
        /// </summary>
        private string _currentTradeNum;
        /// <summary>
        /// Polling stops once five minutes have passed since this time.
        /// </summary>
        private DateTime _pollingStartTime; // 轮询开始时间
        private Image _qrCodeImageControl;
        private TextBlock _qrCodeLoadingText;
        private readonly SystemInfoBLL mSystemInfoBLL;
        private readonly UserInfoBLL mUserInfoBLL;
        private readonly ApiHelper mApiHelper;
        public MembershipRenewalWindow()
        {
            // 窗体设置
            this.Title = "会员续费";
            // At 800 wide the 1:2 star columns give the left panel about 267 pixels and the right
            // about 533.
            this.Width = 800;
            this.Height = 600;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            this.Background = Brushes.White;

            // ---------- 初始化 ------------
            CalteTra.DAL.DataHelper20251029 dataHelper = new DataHelper20251029(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Website") + "\\ObsaRix.db");
            // Both business objects share one data helper for the database file under the Website
            // folder in the application directory. They must exist before the panels are built,
            // because CreateUserInfoPanel reads them.
            mApiHelper = new ApiHelper();
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);

            // 创建主布局
            var mainGrid = CreateMainGrid();
            // 左侧会员特权面板
            var leftPanel = CreateLeftPrivilegePanel();
            // Columns are chosen by the Grid.SetColumn call inside each panel builder, so adding
            // the panels in another order does not move them.
            mainGrid.Children.Add(leftPanel);

            // 右侧内容面板
            var rightPanel = CreateRightContentPanel();
            mainGrid.Children.Add(rightPanel);

            // The window's Content is assembled in the constructor and never loaded from XAML.
            this.Content = mainGrid;
            // The network call waits until Loaded, so the window can appear with its placeholders
            // while the request runs.
            Loaded += MembershipRenewalWindow_Loaded;
        }

        private Grid CreateMainGrid()
        {
            var grid = new Grid();
            // Star widths 1 and 2 split the available width one third to two thirds.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            return grid;
        }

        /// <summary>
        /// Dark left column with fixed privilege text: a title, a separator and one tick-marked row
        /// for each entry in the list.
        /// </summary>
        private Border CreateLeftPrivilegePanel()
        {
            var leftPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(40, 40, 40)),
                Padding = new Thickness(20)
            };
            // The border is placed in column 0 of the main grid.
            Grid.SetColumn(leftPanel, 0);

            var stackPanel = new StackPanel
            {
                Margin = new Thickness(0, 10, 0, 0)
            };

            stackPanel.Children.Add(CreateTitleTextBlock("年费会员", 18, Colors.Orange));
            stackPanel.Children.Add(CreateSubTitleTextBlock("享更高特权", 14, Colors.White));

            stackPanel.Children.Add(CreateSeparator(0, 2, Brushes.DimGray));

            stackPanel.Children.Add(CreateTitleTextBlock("会员特权", 16, Colors.White));

            // 添加特权列表
            var features = new List<string>
    {
        "持续更新",
        "永不涨价（限时）",
        "支持远程协助",
        "解锁NAS全部功能",
        "解锁素材追踪全部功能",
        "解锁主页全部功能",
        "解锁智库全部功能",
        "解锁分镜脚本功能",
        "解锁更多搜索资源",
        "支持视频格式转换",
        "解锁语音秘书全部功能",
        "配套软件教程"
    };

            // Entries are shown in list order, one row each.
            foreach (var feature in features)
            {
                stackPanel.Children.Add(CreatePrivilegeItem(feature, Colors.LightGray));
            }

            leftPanel.Child = stackPanel;
            return leftPanel;
        }

        /// <summary>
        /// Stacks the four right-hand sections from top to bottom: greeting, plan card, promotion
        /// note, payment area.
        /// </summary>
        private Border CreateRightContentPanel()
        {
            var rightPanel = new Border
            {
                Padding = new Thickness(30)
            };
            Grid.SetColumn(rightPanel, 1);

            var stackPanel = new StackPanel
            {
                Margin = new Thickness(0)
            };

            // Build order matters here: CreateUserInfoPanel fills mUserInfoModel, and
            // CreateMembershipPlansPanel and CreatePaymentPanel assign the text-block fields that
            // the load handler later overwrites.
            stackPanel.Children.Add(CreateUserInfoPanel());
            stackPanel.Children.Add(CreateMembershipPlansPanel());
            stackPanel.Children.Add(CreatePromotionNote());
            stackPanel.Children.Add(CreatePaymentPanel());

            rightPanel.Child = stackPanel;
            return rightPanel;
        }

        private StackPanel CreateUserInfoPanel()
        {
            // Reads the first stored system row synchronously on the UI thread; its si_etime gives
            // the expiry shown before the server answers.
            SystemInfoModel systemInfoModel = mSystemInfoBLL.GetTop1Model();
            mUserInfoModel = mUserInfoBLL.GetTop1Model("");
            var userInfoPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };

            // 用户头像
            var avatar = new Ellipse
            {
                Width = 24,
                Height = 24,
                Fill = Brushes.DodgerBlue,
                Margin = new Thickness(0, 0, 10, 0)
            };
            userInfoPanel.Children.Add(avatar);

            // 用户信息文本
            string name = "您好！";
            // With no account row the greeting is just the salutation, with no name and no
            // trailing full stop.
            if (mUserInfoModel != null)
            {
                name += mUserInfoModel.ui_name + "。";
            }
            // The expiry is parsed with Convert.ToDateTime and printed as a short date in the
            // current culture. LoadWechatPayQRCodeAsync later replaces this text with the expiry
            // returned by the server.
            _userInfoTextBlock = new TextBlock
            {
                Text =  name + $"您的会员至 {Convert.ToDateTime(systemInfoModel.si_etime).ToShortDateString()}",
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            userInfoPanel.Children.Add(_userInfoTextBlock);

            return userInfoPanel;
        }

        private StackPanel CreateMembershipPlansPanel()
        {
            // Holds a single plan card. Its price and discount start as "loading" text until the
            // API reply fills them; the crossed-out ¥99 matches the 99 used as the base price in
            // the discount maths.
            var plansPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 20, 20, 20)
            };

            // 先用占位符创建会员卡片
            plansPanel.Children.Add(CreateMembershipPlanCard("限时优惠", "年费会员", "获取中...", "¥99", "获取中..."));

            return plansPanel;
        }

        /// <summary>
        /// Builds one bordered card from the optional tag, duration, price, crossed-out original
        /// price and discount strip, and stores the price and discount blocks in fields.
        /// </summary>
        private Border CreateMembershipPlanCard(string tag, string duration, string price, string originalPrice, string discount)
        {
            var card = new Border
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 20, 0),
                Width = 180
            };

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };

            // 标签
            if (!string.IsNullOrEmpty(tag))
            {
                var tagBlock = new TextBlock
                {
                    Text = tag,
                    Foreground = Brushes.White,
                    Background = Brushes.OrangeRed,
                    FontSize = 12,
                    Padding = new Thickness(5, 2, 5, 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(15, 15, 0, 0)
                };
                stackPanel.Children.Add(tagBlock);
            }

            // 时长
            stackPanel.Children.Add(new TextBlock
            {
                Text = duration,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(15, 10, 0, 0)
            });

            // The field is reassigned on each call; if more cards were added, only the last one
            // would receive the live price.
            _planPriceTextBlock = new TextBlock
            {
                Text = price,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.OrangeRed,
                Margin = new Thickness(15, 10, 0, 0)
            };
            stackPanel.Children.Add(_planPriceTextBlock);

            var originalPriceText = new TextBlock
            {
                Text = originalPrice,
                FontSize = 12,
                Foreground = Brushes.Gray,
                Margin = new Thickness(15, 10, 0, 0),
                TextDecorations = TextDecorations.Strikethrough
            };

            stackPanel.Children.Add(originalPriceText);      

            // 折扣优惠
            _planDiscountTextBlock = new TextBlock
            {
                Text = discount,
                FontSize = 14,
                Foreground = Brushes.White,
                Background = Brushes.Orange,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(5),
                Margin = new Thickness(0, 20, 0, 0)
            };
            stackPanel.Children.Add(_planDiscountTextBlock);

            card.Child = stackPanel;
            return card;
        }

        private TextBlock CreatePromotionNote()
        {
            return new TextBlock
            {
                Text = "初代用户福利，可获取永不涨价特权。",
                FontSize = 12,
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        /// <summary>
        /// Payment area: a 120-pixel QR slot that shows loading text until an image arrives, the
        /// large price, a pay button and a link that opens the agreement.
        /// </summary>
        private Border CreatePaymentPanel()
        {
            var paymentPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 10, 0, 0)
            };

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };

            stackPanel.Children.Add(new TextBlock
            {
                Text = "支付方式：微信支付",
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0)
            });

            var paymentOptionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 20, 0, 0)
            };

            // 二维码
            var qrCodeImage = new Border
            {
                Width = 120,
                Height = 120,
                Background = Brushes.White
            };

            // 创建Grid来同时容纳文本和图片
            var qrCodeGrid = new Grid
            {
                Width = 120,
                Height = 120
            };

            // 加载中的文本
            _qrCodeLoadingText = new TextBlock
            {
                Text = "正在获取支付码...",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = Brushes.Gray,
                FontSize = 12
            };

            // 用于显示二维码的Image控件
            _qrCodeImageControl = new Image
            {
                Stretch = Stretch.Uniform,
                Visibility = Visibility.Collapsed // 初始隐藏
            };

            // The image is added after the text, so once it is visible it is drawn on top in the
            // shared cell.
            qrCodeGrid.Children.Add(_qrCodeLoadingText);
            qrCodeGrid.Children.Add(_qrCodeImageControl);
            qrCodeImage.Child = qrCodeGrid;
            paymentOptionsPanel.Children.Add(qrCodeImage);

            // 支付选项
            var priceStackPanel = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            pricePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(20, 0, 0, 0)
            };
            // This field receives the "￥0.00" formatted price when the load succeeds.
            mTextBlock = new TextBlock
            {
                Text = "-",
                FontSize = 28,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.OrangeRed
            };
            pricePanel.Children.Add(mTextBlock);
             
            priceStackPanel.Children.Add(pricePanel);

            // 微信支付按钮
            var wechatPayButton = new Button
            {
                Content = "微信支付",
                Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(20, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            priceStackPanel.Children.Add(wechatPayButton);
            paymentOptionsPanel.Children.Add(priceStackPanel);
            stackPanel.Children.Add(paymentOptionsPanel);
            // 添加协议链接
            var agreementLink = new TextBlock
            {
                Text = "开通前请阅读《会员协议》",
                FontSize = 12,
                Foreground = Brushes.Blue,
                Margin = new Thickness(0, 10, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Opens the agreement page through the shell so the default browser handles it;
            // UseShellExecute must be true for a URL to open this way on .NET Core and later.
            agreementLink.MouseLeftButtonDown += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo("https://www.vendor-site.example/html/membership_agreement.html") { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    // If launching the browser fails, a message box shows the error text instead
                    // of throwing from the input handler.
                    MessageBox.Show("打开浏览器失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            stackPanel.Children.Add(agreementLink);
            paymentPanel.Child = stackPanel;
            return paymentPanel;
        }

        private TextBlock CreateTitleTextBlock(string text, double fontSize, Color color)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(0, 15, 0, 5)
            };
        }

        private TextBlock CreateSubTitleTextBlock(string text, double fontSize, Color color)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        /// <summary>
        /// The margin parameter sets only the left and right gaps; top and bottom are fixed at 10,
        /// and thickness becomes the bar's height.
        /// </summary>
        private Border CreateSeparator(double margin, double thickness, Brush brush)
        {
            return new Border
            {
                Height = thickness,
                Background = brush,
                Margin = new Thickness(margin, 10, margin, 10)
            };
        }

        private StackPanel CreatePrivilegeItem(string text, Color color)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Two line segments draw a tick inside a 16×16 box, stroked in the same colour as the
            // row text.
            var checkMark = new Path
            {
                Data = Geometry.Parse("M2,12 L5,15 L13,7"),
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0)
            };
            panel.Children.Add(checkMark);

            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = new SolidColorBrush(color)
            });

            return panel;
        }

        /// <summary>
        /// An async void event handler; LoadWechatPayQRCodeAsync catches every exception itself, so
        /// nothing escapes here.
        /// </summary>
        private async void MembershipRenewalWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadWechatPayQRCodeAsync();
        }

        /// <summary>
        /// Requests a payment order and shows the result. On success it updates the greeting,
        /// prices and QR code and starts polling; on a token error it returns the user to login;
        /// any other status shows the server message in the QR slot.
        /// </summary>
        private async Task LoadWechatPayQRCodeAsync()
        {
            try
            {
                // The token is read from the local database again on each call, so a token saved
                // after the window opened is still used.
                string token = mSystemInfoBLL.GetTop1Model().si_ui_token;
                // The JSON body is built by string interpolation, so the token text goes into the
                // body exactly as stored.
                var jsonContent = new StringContent($"{{\"Token\": \"{token}\",\"PayMethod\":2}}", Encoding.UTF8, "application/json");
                string url = ApiConfig.Api_BuyWPFVip();
                var response = await _httpClient.PostAsync(url, jsonContent);
                // A non-success HTTP status throws here and ends in the catch below, as a timeout
                // or unreadable reply also does.
                response.EnsureSuccessStatusCode();
                var responseData = await response.Content.ReadAsStringAsync();

                var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDetailResponse<CalteTra.Model.BuyWPFVipResponse>>(responseData);

                if (jsonResponse.Status == ApiStatusCode.Status_Success)
                {
                    string name = "您好！";
                    if (mUserInfoModel != null)
                    {
                        name += mUserInfoModel.ui_name + "。";
                    }
                    // The returned payment string is encoded as-is as the QR content; it is not
                    // decoded as an image.
                    string base64QRCode = jsonResponse.obj.wx_pay_code_url;
                    _userInfoTextBlock.Text = name + $"会员有效期 {Convert.ToDateTime(jsonResponse.obj.vip_endtime).ToShortDateString()}";
                    decimal vipPrice = Convert.ToDecimal(jsonResponse.obj.wpf_vip_money);
                    decimal originalPrice = 99m;
                    // The discount is shown on a ten-point scale. For example, a price of 69.30
                    // gives 69.30 / 99 × 10 = 7.0; a price of 99 gives 10. Math.Round on decimal
                    // uses banker's rounding at the midpoint.
                    decimal discountRate = Math.Round(vipPrice / originalPrice * 10m, 1);
                    mTextBlock.Text = "￥" + vipPrice.ToString("0.00");
                    _planPriceTextBlock.Text = "¥" + vipPrice.ToString("0.00") + "/年";
                    _planDiscountTextBlock.Text = $"低至{discountRate}折";
                    var qrBitmap = GenerateQRCodeImage(base64QRCode);
                    _qrCodeLoadingText.Visibility = Visibility.Collapsed;
                    _qrCodeImageControl.Source = qrBitmap;
                    _qrCodeImageControl.Visibility = Visibility.Visible;
                    // The trade number must be stored before StartPolling, which does nothing when
                    // it is null or empty.
                    _currentTradeNum = jsonResponse.obj.td_num;
                    StartPolling();
                }
                else if(jsonResponse.Status == ApiStatusCode.Status_Token_Err)
                {
                    // Any earlier polling is stopped so it cannot keep querying with the expired
                    // token.
                    _pollingTimer?.Stop();
                    MessageBox.Show("登录身份已过期，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);

                    // 1. 创建新的登录窗口
                    var loginWindow = new LoginWindow();
                    // The login window is shown before the sweep below so that it can be excluded
                    // from it and the application still has an open window.
                    loginWindow.IsFromRenewal = true;  // 显式标记续期场景
                    loginWindow.Show();

                    // 2. 遍历所有窗口：主窗口隐藏，登录窗口以外的其他窗口关闭
                    foreach (var window in Application.Current.Windows.Cast<Window>().ToList())
                    {
                        // The loop walks a copied list, so closing windows does not change the
                        // collection being enumerated. The main window is only hidden; every other
                        // window, this one included, is closed.
                        if (window != loginWindow) // 关闭所有窗口，除了登录窗口
                        {
                            if (window is MainWindow)
                            {
                                window.Hide();
                            }
                            else
                            {
                                window.Close();
                            }
                        }
                    }
                }
                else
                {
                    // Any other status shows the server's message in place of the QR code, and
                    // polling does not start.
                    _qrCodeLoadingText.Text = jsonResponse.Message;
                }
            }
            catch (Exception)
            {
                // Every failure, including timeouts, HTTP errors and parsing errors, ends with
                // this one fixed message.
                _qrCodeLoadingText.Text = "网络连接失败";
            }
        }

        /// <summary>
        /// Creates a new three-second timer each time it runs and resets the five-minute window, so
        /// a new order gets its own full time limit.
        /// </summary>
        private void StartPolling()
        {
            if (string.IsNullOrEmpty(_currentTradeNum)) return;
            _pollingStartTime = DateTime.Now; // 记录开始时间
            _pollingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3) // 每3秒查询
            };
            _pollingTimer.Tick += PollingTimer_Tick;
            _pollingTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread because DispatcherTimer raises Tick there. Each tick checks the
        /// order once and restarts the timer only if the order is still open.
        /// </summary>
        private async void PollingTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first means a slow request cannot overlap the next tick. The age check then
            // compares against StartPolling's time, so at most about 100 ticks fit in five
            // minutes, fewer when requests are slow.
            _pollingTimer.Stop(); // 暂停计时器防止重叠
                                  // 5分钟超时检查
            if ((DateTime.Now - _pollingStartTime).TotalMinutes >= 5)
            {
                // The field is cleared before Close, so OnClosed finds nothing left to stop.
                _pollingTimer = null;
                MessageBox.Show("支付二维码已过期（超过5分钟），请重新打开窗口获取。", "支付超时", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
                return;
            }
            // Written to the console only; nothing is shown in the UI.
            Console.WriteLine("轮询查单中...");
            try
            {
                string token = mSystemInfoBLL.GetTop1Model().si_ui_token;
                // The status query sends the stored token with the trade number recorded when the
                // QR code was shown.
                var jsonContent = new StringContent($"{{\"Token\": \"{token}\",\"Act\":\"GetDetail\",\"TransactionNum\":\"{_currentTradeNum}\"}}", Encoding.UTF8, "application/json");
                string url = ApiConfig.Api_TransactionDetailManage();
                var response = await _httpClient.PostAsync(url, jsonContent);
                response.EnsureSuccessStatusCode();
                var responseData = await response.Content.ReadAsStringAsync();

                var jsonResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonDetailResponse<TransactionDetailModel>>(responseData);
                // A null reply, or any status other than success, counts as "not paid yet" and
                // falls through to another poll.
                if (jsonResponse != null && jsonResponse.Status == ApiStatusCode.Status_Success)
                {
                    var order = jsonResponse.obj;
                    // Only the success status ends polling; an order that is missing or in any
                    // other status keeps the loop running.
                    if (order != null && order.td_status == TransactionDetailStatus.Status_Success)
                    {
                        // 将本地到期时间延长一年
                        DateTime currentEndTime = Convert.ToDateTime(mSystemInfoBLL.GetTop1Model().si_etime);
                        // Time is added from whichever is later, the stored expiry or now. For
                        // example, if the stored expiry is still three months away the new date is
                        // fifteen months away; if it has already passed, the new date is one year
                        // from now.
                        DateTime baseTime = currentEndTime > DateTime.Now ? currentEndTime : DateTime.Now;
                        DateTime newEndTime = baseTime.AddYears(1);
                        mSystemInfoBLL.UpdateEndTime(newEndTime);
                        // Reloading requests a new order and QR code, and on success starts a
                        // fresh polling timer with a new trade number; the current timer stays
                        // stopped.
                        await LoadWechatPayQRCodeAsync();   // 刷新显示最新状态
                        MessageBox.Show($"支付成功，欢迎成为尊贵的 VIP！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
            }
            catch { }
            // Reached on any exception or unpaid status, so errors are retried every three seconds
            // until payment or timeout.
            _pollingTimer?.Start(); // 继续轮询
        }

        /// <summary>
        /// Stops any running timer after the window closes so that no more ticks query the server
        /// or show messages from this window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_pollingTimer != null)
            {
                _pollingTimer.Stop();
                _pollingTimer = null;
            }
        }

        /// <summary>
        /// 使用ZXing生成QR码并转换为WPF支持的BitmapSource
        /// </summary>
        private BitmapSource GenerateQRCodeImage(string url)
        {
            // Renders the text as a QR code using error-correction level Q (about 25% recovery)
            // with a one-module border at a requested 200×200 size. The raw BGRA pixels, 4 bytes
            // each, are wrapped in a 96-dpi bitmap whose stride is width × 4, so a 200-pixel row
            // takes 800 bytes.
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Height = 200,
                    Width = 200,
                    Margin = 1,
                    CharacterSet = "UTF-8",
                    ErrorCorrection = ErrorCorrectionLevel.Q
                }
            };
            // 生成原始像素数据（ZXing的PixelData：BGRA32）
            var pixelData = writer.Write(url);
            // 将Pixel数据转换为WPF兼容的方式（Bgra32）
            var bitmap = BitmapSource.Create(
                width: pixelData.Width,
                height: pixelData.Height,
                dpiX: 96,
                dpiY: 96,
                pixelFormat: PixelFormats.Bgra32,
                palette: null,
                pixels: pixelData.Pixels,
                stride: pixelData.Width * 4
            );

            // A frozen bitmap can no longer be modified and can be used from threads other than
            // the one that created it.
            bitmap.Freeze(); // 冻结以支持跨线程访问
            return bitmap;
        }
    }
}
