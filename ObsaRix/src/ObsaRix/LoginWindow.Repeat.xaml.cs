/*
 * Builds a phone-number login window in code. It has a logo, a phone and verification-code form, a
 * password form hidden behind it, a login button and an agreement notice. Requesting a code posts
 * the phone number to the server and locks the request button for a 60-second countdown. Logging
 * in posts the phone number and code, keeps the returned user record, reports machine details and
 * reformats the server's clock. If the local database has no administrator yet, the window swaps
 * to the password form, whose confirm button creates one; either way the token and membership
 * dates are then saved locally and the main window opens. The layout methods share the position
 * fields and the width w, so the constructor must build the UI before it wires the handlers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.IO.Path;
using ObsaRix.Config; 


namespace ObsaRix
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Server-side user record from a successful code login; PerformLogin fills it before it
        /// can swap to the password form, and SurePwdButton_Click reads its token and membership
        /// dates.
        /// </summary>
        private ObsaRixUserInfoModel mObsaRixUserInfoModel; 
        /// <summary>
        /// Scratch layout values that the builder methods overwrite as they go, so their values
        /// after layout carry no meaning.
        /// </summary>
        private double left = 0;
        private double right = 0;
        private double top = 0;
        /// <summary>
        /// Content width, set once in InitializeUI to 330 - 4 * 20 = 250; CreatePhoneAndCodeGrid
        /// and CreateSetPwdGrid read it, so it must be set before CreateLoginView runs.
        /// </summary>
        private double w = 0;
        private double h = 0;
        private double bottom = 0;
        /// <summary>
        /// Inside this class the bare name Margin means this number 20, not the window's Margin
        /// property, while object initializers such as new Grid { Margin = ... } still set the
        /// element's property.
        /// </summary>
        private static double Margin = 20;
        private static double FormWidth = 330;
        private static double FormHeight = 700;
        /// <summary>
        /// (330 - 40) / 3 * 0.4 ≈ 38.67; InitializeUI adds the title and progress heights and
        /// doubles the sum, giving h ≈ (38.67 + 32 + 5) * 2 ≈ 151.33.
        /// </summary>
        private static double MenuIconHeight = (FormWidth - 2 * Margin) / 3 * 0.4;
        private static double MenuTitleHeight = 32;
        private static double MenuProgreedHeight = 5;
        /// <summary>
        /// Root grid; it becomes the window content and is the host every popup message is shown
        /// on.
        /// </summary>
        private Grid mainGrid;
        /// <summary>
        /// Both forms are placed in row 2 of the root grid, and ShowEnterPwdUI decides which one is
        /// seen.
        /// </summary>
        private Grid PhoneCodeGrid;
        private Grid PwdGrid;

        // 登录控件
        private TextBox phoneNumberTextBox;
        private TextBox verificationCodeTextBox;
        private Button getCodeButton;
        private Button loginButton;
        /// <summary>
        /// Factory for the icon inputs and buttons, built with the basic and border colours.
        /// </summary>
        private FormMaker mFormMaker = new FormMaker(ColorManager.ColorBasic, ColorManager.ColorBorder);


        // 设置密码控件
        private PasswordBox pwdTextBox;
        private PasswordBox pwdCheckTextBox;
        private Button surePwdButton;
        private Border getCodeBorder;

        // API帮助类
        private ApiHelper mApiHelper;
        /// <summary>
        /// Ticks once a second while the get-code button is locked after a code is sent;
        /// remainingSeconds counts down from 60 and ResetGetCodeButton puts it back to 60.
        /// </summary>
        private DispatcherTimer countdownTimer;
        private int remainingSeconds = 60;
        /// <summary>
        /// Server time from the RegComputer reply, reformatted to yyyy-MM-dd HH:mm:ss; both
        /// PerformLogin and SurePwdButton_Click save it with the token.
        /// </summary>
        string server_time = "";

        //私有方法和变量
        private string si_system_date = "";
        /// <summary>
        /// Both business objects share the one data helper built in the constructor.
        /// </summary>
        private SystemInfoBLL mSystemInfoBLL;
        private UserInfoBLL mUserInfoBLL;
        private readonly SolidColorBrush blueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorManager.ColorBasic));
        private readonly SolidColorBrush borderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorManager.ColorBorder));
        
        /// <summary>
        /// 登录完成后是否需要跳转续费窗口
        /// </summary>
        public bool IsFromRenewal { get; set; }

        public LoginWindow()
        {
            // The database path is built from the application's base directory rather than the
            // working directory, so it does not depend on where the program is started from.
            string mDbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website\\ObsaRix.db");
            var mHelper = new DataHelper20251029(mDbPath);
            mSystemInfoBLL = new SystemInfoBLL(mHelper);
            mUserInfoBLL = new UserInfoBLL(mHelper);

            // Matches FormWidth and FormHeight, 330 by 700.
            this.Title = "账号登录";
            this.Width = 330;
            this.Height = 700;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            mApiHelper = new ApiHelper();
            // InitializeUI creates the controls that AddEventHandlers subscribes to, so these two
            // calls must stay in this order.
            InitializeTimer();
            InitializeUI();
            AddEventHandlers();
        }

        private void InitializeTimer()
        {
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
        }

        /// <summary>
        /// Each tick lowers the count and relabels the disabled button. Starting from 60, the first
        /// tick shows 59; the 60th tick reaches 0, and the reset immediately replaces the label and
        /// re-enables the button.
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            remainingSeconds--;
            getCodeButton.Content = $"{remainingSeconds}秒后重新获取";

            if (remainingSeconds <= 0)
            {
                ResetGetCodeButton();
            }
        }

        /// <summary>
        /// Serves both the end of the countdown and a failed request; passing false to
        /// SetButtonLoadingState re-enables the button and replaces any spinner with plain text.
        /// </summary>
        private void ResetGetCodeButton()
        {
            countdownTimer.Stop();
            remainingSeconds = 60;
            SetButtonLoadingState(getCodeButton, false, "获取验证码");
        }

        private void InitializeUI()
        {
            // The root grid sits 70 px from the top (50 + Margin) with a fixed width of 250.
            left = 0;
            top = 50 + Margin;
            right = 0;
            bottom = 0;
            w = FormWidth - 4 * Margin;
            h = (MenuIconHeight + MenuTitleHeight + MenuProgreedHeight) * 2;
            mainGrid = CreateLoginView(left, top, right, bottom, w, h);

            this.Content = mainGrid;
        }

        /// <summary>
        /// Lays out five auto-height rows in one star column: logo, caption, the two stacked forms,
        /// the two stacked buttons, then the agreement notice. The returned grid also receives the
        /// login and confirm buttons that AddEventHandlers wires up later.
        /// </summary>
        private Grid CreateLoginView(double l, double t, double r, double b, double w, double h)
        {
            Grid mainGrid = new Grid
            {
                Width = w,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(l, t, r, b)
            };

            // 创建行
            for (int i = 0; i < 5; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                mainGrid.RowDefinitions.Add(row);
            }

            // 创建列
            ColumnDefinition column = new ColumnDefinition();
            column.Width = new GridLength(1, GridUnitType.Star);
            mainGrid.ColumnDefinitions.Add(column);

            // 创建Logo区域
            top = 0;
            // These locals hide the window's Width and Height inside this method, so later
            // assignments to them only change the sizes handed to the controls below.
            double Height = 60;
            double Width = 60;
            left = 0;
            // Pack URI that loads the logo from the application's own resources.
            var iconPath = "pack://application:,,,/ObsaRix;component/Resource/icon_logo.png";

            Image iconImage = new()
            {
                Name = "iv_logo",
                Height = Height,
                Width = Width,
                Margin = new Thickness(left, top, 0, 0),
                Source = new BitmapImage(new Uri(iconPath)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            Grid.SetRow(iconImage, 0);
            Grid.SetColumn(iconImage, 0);
            mainGrid.Children.Add(iconImage);


            Label lblLogo = new Label
            {
                Content = "示例",
                Margin = new Thickness(0, 5, 0, 0),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Brushes.Black,
                FontSize = 14,
            };
            Grid.SetRow(lblLogo, 1);
            Grid.SetColumn(lblLogo, 0);
            mainGrid.Children.Add(lblLogo);

            // 创建手机号和验证码输入框
            PhoneCodeGrid = CreatePhoneAndCodeGrid();
            Grid.SetRow(PhoneCodeGrid, 2);
            Grid.SetColumn(PhoneCodeGrid, 0);
            mainGrid.Children.Add(PhoneCodeGrid);

            //设置密码框
            PwdGrid = CreateSetPwdGrid();
            // The password form shares cell (2, 0) with the phone form. Hidden keeps it out of
            // sight but still in layout, and ShowEnterPwdUI later collapses the phone form
            // instead.
            Grid.SetRow(PwdGrid, 2);
            Grid.SetColumn(PwdGrid, 0);
            mainGrid.Children.Add(PwdGrid);
            PwdGrid.Visibility = Visibility.Hidden;

            // 创建登录按钮
            Width = w;
            // From here the shadowing Width is the content width 250 and Height is 40; these size
            // both buttons and the notice panel.
            Height = 40;
            top = 20;
            loginButton = mFormMaker.CreateBtn(14, "登录", 0, top, 8, Width, Height, ColorManager.ColorWhite, ColorManager.ColorBasic);
            Grid.SetRow(loginButton, 3);
            Grid.SetColumn(loginButton, 0);
            mainGrid.Children.Add(loginButton);


            //设置密码按钮
            surePwdButton = mFormMaker.CreateBtn(14, "确定", 0, top, 8, Width, Height, ColorManager.ColorWhite, ColorManager.ColorBasic);
            // Shares row 3 with the login button and stays collapsed and disabled until
            // ShowEnterPwdUI runs.
            Grid.SetRow(surePwdButton, 3);
            Grid.SetColumn(surePwdButton, 0);
            mainGrid.Children.Add(surePwdButton);
            surePwdButton.Visibility = Visibility.Collapsed;
            surePwdButton.IsEnabled = false;

            // 创建版权信息
            StackPanel copyrightPanel = new StackPanel
            {
                Width = Width,
                Height = Height,
                Margin = new Thickness(0, 30, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };

            // 创建流文档
            FlowDocument flowDoc = new FlowDocument();
            // The document matches the 250 px panel width and has no page padding, so the notice
            // wraps inside the panel.
            flowDoc.TextAlignment = TextAlignment.Left;
            flowDoc.PagePadding = new Thickness(0);
            flowDoc.FontSize = 12;
            flowDoc.LineHeight = 17;
            flowDoc.PageWidth = Width;

            // 创建段落
            Paragraph paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0);
            paragraph.Padding = new Thickness(0);
            paragraph.FontWeight = FontWeights.Bold;

            var tx = new Run("登录即代表同意 ");
            paragraph.Inlines.Add(tx);
            paragraph.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.Color999);

            // 超链接样式
            System.Windows.Documents.Hyperlink hyp = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("《用户隐私政策》"));
            hyp.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic);
            // No underline; colour alone marks the link.
            hyp.TextDecorations = null;
            hyp.NavigateUri = new Uri("https://www.product.example/html/agreement/win_app_privacy.html");
            // UseShellExecute lets Process.Start open the address with the system's default
            // handler, and Handled stops any further navigation processing.
            hyp.RequestNavigate += (sender, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            };

            paragraph.Inlines.Add(hyp);
            paragraph.Inlines.Add(new Run(" 和 "));

            System.Windows.Documents.Hyperlink hyp1 = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("《软件许可协议》。"));
            hyp1.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic);
            hyp1.TextDecorations = null;
            hyp1.NavigateUri = new Uri("https://www.product.example/html/agreement/win_app_agreement.html");
            // Same handling as the privacy link.
            hyp1.RequestNavigate += (sender, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            };

            paragraph.Inlines.Add(hyp1);
            flowDoc.Blocks.Add(paragraph);

            // 创建可滚动的文档查看器
            FlowDocumentScrollViewer scrollViewer = new FlowDocumentScrollViewer();
            scrollViewer.Document = flowDoc;
            // No horizontal scrolling forces wrapping; the vertical bar appears only when the
            // wrapped text is taller than the 40 px panel.
            scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            scrollViewer.Padding = new Thickness(0);
            scrollViewer.Margin = new Thickness(0);

            // 将滚动查看器添加到版权面板
            copyrightPanel.Children.Add(scrollViewer);

            // 添加到主网格
            Grid.SetRow(copyrightPanel, 4);
            Grid.SetColumn(copyrightPanel, 0);
            mainGrid.Children.Add(copyrightPanel);

            return mainGrid;
        }

        /// <summary>
        /// Builds two rows: the phone input at full width, then a horizontal panel holding the code
        /// input and the get-code button. With w = 250, the phone box is 245 wide and the code box
        /// is 250 - 120 - 10 = 120. The button is 112 wide after a 10 px gap, so 242 px in all fits
        /// inside the 245 px panel.
        /// </summary>
        private Grid CreatePhoneAndCodeGrid()
        {
            Grid PhoneCodeGrid = new Grid
            {
                Width = w,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 50, 0, 0),
            };

            for (int i = 0; i < 2; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                PhoneCodeGrid.RowDefinitions.Add(row);
            }

            // 创建列
            ColumnDefinition column = new ColumnDefinition();
            // Auto width lets the single column take the fixed widths set on its children.
            column.Width = GridLength.Auto;
            PhoneCodeGrid.ColumnDefinitions.Add(column);

            double Width = this.w - 5;
            double Height = 40;
            left = 0;
            top = 0;

            var phoneBorder = mFormMaker.CreateIconInput("icon_phone.png", Margin, 8, left, top, Width, Height, out phoneNumberTextBox);

            // The input scope hints at a telephone keypad; the digit filter attached below is what
            // removes non-digits from typed text.
            phoneNumberTextBox.InputScope = new InputScope() { Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) } };
            // The hint is set before the digit filter is attached, so the initial hint text is not
            // filtered.
            SetPlaceholder(phoneNumberTextBox, "请输入手机号");
            phoneNumberTextBox.TextChanged += NumericTextBox_TextChanged;

            Grid.SetRow(phoneBorder, 0);
            Grid.SetColumn(phoneBorder, 0);
            PhoneCodeGrid.Children.Add(phoneBorder);

            //手机号和获取验证码区
            double r = 120;
            top = 15;
            StackPanel sp = new StackPanel()
            {
                Width = Width,
                Height = Height,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(left, top, 0, 0)
            };

            Width = this.w - r - Margin / 2;
            top = 0;
            Height = 40;
            var codeBorder = mFormMaker.CreateIconInput("icon_shield.png", Margin, 8, left, top, Width, Height, out verificationCodeTextBox);

            verificationCodeTextBox.InputScope = new InputScope() { Names = { new InputScopeName(InputScopeNameValue.Number) } };
            SetPlaceholder(verificationCodeTextBox, "输入验证码");
            verificationCodeTextBox.TextChanged += NumericTextBox_TextChanged;
            // Stays disabled until a code has been sent successfully.
            verificationCodeTextBox.IsEnabled = false;
            sp.Children.Add(codeBorder);

            Width = r - 8;
            Height = 40;
            left = Margin / 2;
            top = 0;
            getCodeButton = mFormMaker.CreateBtn(14, "获取验证码", left, top, 8, Width, Height, ColorManager.Color999, "", ColorManager.ColorBorder);
            sp.Children.Add(getCodeButton);
            Grid.SetRow(sp, 1);
            Grid.SetColumn(sp, 0);
            PhoneCodeGrid.Children.Add(sp);

            return PhoneCodeGrid;
        }

        /// <summary>
        /// Builds two stacked 245 x 40 password inputs, the second 15 px lower. It returns the grid
        /// and hands the boxes back through out parameters into pwdTextBox and pwdCheckTextBox.
        /// </summary>
        private Grid CreateSetPwdGrid()
        {
            Grid PwdGrid = new Grid
            {
                Width = w,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 50, 0, 0),
            };

            for (int i = 0; i < 2; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                PwdGrid.RowDefinitions.Add(row);
            }

            // 创建列
            ColumnDefinition column = new ColumnDefinition();
            column.Width = GridLength.Auto;
            PwdGrid.ColumnDefinitions.Add(column);

            double Width = this.w - 5;
            double Height = 40;
            left = 0;
            top = 0;

            var phoneBorder = mFormMaker.CreateIconPwdInput("icon_shield.png", "请输入密码", Margin, 8, left, top, Width, Height, out pwdTextBox);

            Grid.SetRow(phoneBorder, 0);
            Grid.SetColumn(phoneBorder, 0);
            PwdGrid.Children.Add(phoneBorder);

            //又一次输入密码
            top = 15;
            var phoneBorder2 = mFormMaker.CreateIconPwdInput("icon_shield.png", "请再次确认密码", Margin, 8, left, top, Width, Height, out pwdCheckTextBox);
            
            Grid.SetRow(phoneBorder2, 1);
            Grid.SetColumn(phoneBorder2, 0);
            PwdGrid.Children.Add(phoneBorder2);

            return PwdGrid;
        }

        /// <summary>
        /// Shared by the phone and code boxes: removes every non-digit and keeps the caret where it
        /// was, capped at the new length. For example, 13a8 with the caret at 3 becomes 138 with
        /// the caret at 3. Setting Text raises TextChanged again, but that pass finds only digits
        /// and does nothing.
        /// </summary>
        private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            // Empty text needs no filtering.
            if (string.IsNullOrEmpty(textBox.Text)) return;

            if (!textBox.Text.All(char.IsDigit))
            {
                int caretIndex = textBox.CaretIndex;
                string newText = new string(textBox.Text.Where(char.IsDigit).ToArray());

                if (textBox.Text != newText)
                {
                    textBox.Text = newText;
                    textBox.CaretIndex = Math.Min(caretIndex, newText.Length);
                }
            }
        }

        /// <summary>
        /// Enter in either login input acts like the login button, and Enter in either password box
        /// acts like the confirm button. The click handler is called with nulls because it reads
        /// neither argument.
        /// </summary>
        private void AddEventHandlers()
        {
            loginButton.Click += LoginButton_Click;
            surePwdButton.Click += SurePwdButton_Click;
            getCodeButton.Click += GetCodeButton_Click;

            phoneNumberTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    PerformLogin();
            };
            verificationCodeTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    PerformLogin();
            };

            pwdTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    SurePwdButton_Click(null, null);
            };
            pwdCheckTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                    SurePwdButton_Click(null, null);
            };
        }

        /// <summary>
        /// Sets up the first local administrator after a successful server login. It reads
        /// mObsaRixUserInfoModel, which PerformLogin fills, so it must only run after that.
        /// </summary>
        private void SurePwdButton_Click(object sender, RoutedEventArgs e)
        {
            string pwd = pwdTextBox.Password;
            string pwdCheck = pwdCheckTextBox.Password;
            // Read from the phone form even though it is collapsed by now; it becomes the
            // administrator's name and the key for saving the token.
            var phoneNumber = GetActualText(phoneNumberTextBox, "请输入手机号");

            // Checks run in order and stop at the first failure, focusing the box to fix: both
            // filled, both equal, 6 to 20 characters, then the letter-and-digit rule.
            if (string.IsNullOrWhiteSpace(pwd))
            {
                PopupHelper.ShowMessage(mainGrid, "请输入密码", "icon_error.png");
                pwdTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(pwdCheck))
            {
                PopupHelper.ShowMessage(mainGrid, "请确认密码", "icon_error.png");
                pwdCheckTextBox.Focus();
                return;
            }

            if (pwd != pwdCheck)
            {
                PopupHelper.ShowMessage(mainGrid, "两次输入的密码不一致", "icon_error.png");
                pwdCheckTextBox.Focus();
                return;
            }

            if (pwd.Length < 6 || pwd.Length > 20)
            {
                PopupHelper.ShowMessage(mainGrid, "密码长度需为6-20位", "icon_error.png");
                pwdTextBox.Focus();
                return;
            }

            // The lookaheads require at least one ASCII letter and one digit anywhere; abc123
            // passes, while 123456 and abcdef fail.
            string regexString = @"^(?=.*[a-zA-Z])(?=.*\d).+$";
            if (!System.Text.RegularExpressions.Regex.IsMatch(pwd, regexString))
            {
                PopupHelper.ShowMessage(mainGrid, "密码必须包含字母和数字的组合", "icon_error.png");
                pwdTextBox.Focus();
                return;
            }

            try
            {
                JiaMi jiaMi = new JiaMi();
                // Only the value returned by JiaMi.Pwd is stored in the new account, never the
                // typed password.
                string pwdEncoded = jiaMi.Pwd(pwd);
                // The token is random, so it cannot be worked out from the phone number and password.
                string tokenEncoded = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

                // The new local account is named by the phone number and gets permission id 1.
                var admin = new UserInfoModel
                {
                    ui_name = phoneNumber,
                    ui_token = tokenEncoded, 
                    ui_pwd = pwdEncoded,
                    ui_permission_id = 1
                };

                // Add returning a count above zero counts as success; anything else shows the
                // contact-support message.
                var res = mUserInfoBLL.Add(admin);
                if (res > 0)
                {
                    // Saves the server token and membership start and end from the earlier login,
                    // stamped with the server time from PerformLogin; a result of 0 is logged and
                    // reported as failure.
                    var vipRes = mSystemInfoBLL.UpdateTokenAndVipInfo(phoneNumber, 
                        mObsaRixUserInfoModel.ui_Token, mObsaRixUserInfoModel.ui_vip_start_time, 
                        mObsaRixUserInfoModel.ui_vip_end_time, server_time);
                    if (vipRes ==0)
                    {
                        LogUtils.LogInfo("设置token失败", LogType.LoginErr);
                        PopupHelper.ShowMessage(mainGrid, "设置会员信息失败", "icon_error.png");
                    }
                    else
                    {
                        PopupHelper.ShowMessage(mainGrid, "注册成功", "icon_success.png");
                        // One-shot timer: the tick stops it before redirecting, so RedirectToHome
                        // runs once, about a second after the success popup appears.
                        var timer = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromSeconds(1)
                        };
                        timer.Tick += (s, args) =>
                        {
                            timer.Stop();
                            RedirectToHome();
                        };
                        timer.Start();
                    }
                }
                else
                {
                    PopupHelper.ShowMessage(mainGrid, "注册失败，请联系客服", "icon_error.png");
                }

            }
            catch (Exception ex)
            {
                // Failures here go to a local SetPwdError log file through LogInfo, not through
                // LogUtils.
                LogInfo("设置管理员密码异常: " + ex.Message, "SetPwdError");
                PopupHelper.ShowMessage(mainGrid, "系统异常，请稍后再试", "icon_error.png");
            }
        }

        /// <summary>
        /// Puts the button into its loading state before validating, which also disables it against
        /// repeat clicks; each early return restores it.
        /// </summary>
        private async void GetCodeButton_Click(object sender, RoutedEventArgs e)
        {
            SetButtonLoadingState(getCodeButton, true, "请求中...");
            string phoneNumber = GetActualText(phoneNumberTextBox, "请输入手机号");

            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                PopupHelper.ShowMessage(mainGrid, "请输入手机号", "icon_error.png");
                phoneNumberTextBox.Focus();
                SetButtonLoadingState(getCodeButton, false, "获取验证码");
                return;
            }

            if (!IsValidPhoneNumber(phoneNumber))
            {
                PopupHelper.ShowMessage(mainGrid, "请输入有效的手机号", "icon_error.png");
                phoneNumberTextBox.Focus();
                SetButtonLoadingState(getCodeButton, false, "获取验证码");
                return;
            }
            // 发送验证码请求到服务器
            await SendVerificationCode(phoneNumber);
        }

        /// <summary>
        /// Accepts exactly 11 characters that long.TryParse reads as a number, such as any 11-digit
        /// string.
        /// </summary>
        private bool IsValidPhoneNumber(string phoneNumber)
        {
            if (phoneNumber.Length != 11)
                return false;

            return long.TryParse(phoneNumber, out _);
        }

        /// <summary>
        /// Posts the phone number as JSON to GetPhoneCode; on success it enables the code box and
        /// starts the countdown, and any other outcome restores the button.
        /// </summary>
        private async Task SendVerificationCode(string phoneNumber)
        {
            try
            {
                // 构造验证码请求数据
                var requestData = new GetPhoneCodeRequest()
                {
                    Phone = phoneNumber
                };

                var requestDataStr = JsonConvert.SerializeObject(requestData);
                
                // 发送POST请求到验证码接口
                string result = await mApiHelper.PostStringAsync("GetPhoneCode", requestDataStr);

                // 更新UI必须在UI线程上执行
                Dispatcher.Invoke(() =>
                {
                    // Runs inside Dispatcher.Invoke on the window's thread. The body is a JSON
                    // string whose content is itself JSON, hence the two decode steps; an
                    // exception here, such as a malformed reply, comes back out of Invoke into the
                    // catch below.
                    string resutlStr = JsonConvert.DeserializeObject<string>(result);
                    var jsonResponse = JsonConvert.DeserializeObject<JsonDetailResponse<string>>(resutlStr);
                    if (jsonResponse.Status == ApiStatusCode.Status_Success)
                    {
                        // Masks the middle digits, so 12345678901 shows as 123****8901; the
                        // earlier 11-character check guarantees both substrings exist.
                        PopupHelper.ShowMessage(mainGrid, "验证码已发送至 " + phoneNumber.Substring(0, 3) + "****" + phoneNumber.Substring(7), "icon_success.png");

                        // 启用验证码输入框并开始倒计时
                        verificationCodeTextBox.IsEnabled = true;
                        verificationCodeTextBox.Focus();

                        // remainingSeconds is 60 here because every reset puts it back, so the
                        // label starts at 60 and the button stays disabled until the countdown
                        // ends.
                        getCodeButton.Content = $"{remainingSeconds}秒后重新获取";
                        getCodeButton.IsEnabled = false; // 发送后禁用按钮直到倒计时结束
                        countdownTimer.Start();
                    }
                    else
                    {
                        PopupHelper.ShowMessage(mainGrid, jsonResponse.Message, "icon_error.png");
                        // Stopping the idle timer is harmless; the reset's real effect here is
                        // taking the button out of its loading state.
                        ResetGetCodeButton();
                    }
                });
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(mainGrid, "网络请求失败", "icon_error.png");
                    ResetGetCodeButton();
                });
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            PerformLogin();
        }

        /// <summary>
        /// Shows a grey hint as real text. Focus clears it only while it is still the hint, and
        /// leaving an empty box puts the hint back; GetActualText maps the hint back to an empty
        /// string.
        /// </summary>
        private void SetPlaceholder(TextBox textBox, string placeholderText)
        {
            textBox.Text = placeholderText;
            textBox.Foreground = Brushes.Gray;

            textBox.GotFocus += (s, e) =>
            {
                if (textBox.Text == placeholderText)
                {
                    textBox.Text = "";
                    textBox.Foreground = Brushes.Black;
                }
            };

            textBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = placeholderText;
                    textBox.Foreground = Brushes.Gray;
                }
            };
        }

        /// <summary>
        /// Returns empty while the box shows its hint, so typed text exactly equal to the hint also
        /// counts as empty.
        /// </summary>
        private string GetActualText(TextBox textBox, string placeholderText)
        {
            return textBox.Text == placeholderText ? "" : textBox.Text;
        }

        /// <summary>
        /// Appends a framed, time-stamped entry to Logs/{tt}_{yyyyMMdd}.txt under the base
        /// directory, one file per tag per day. Empty text writes nothing, and a failed write is
        /// reported in a message box.
        /// </summary>
        private void LogInfo(string info, string tt)
        {
            if (info == "") return;
            try
            {
                string desktopDir = AppDomain.CurrentDomain.BaseDirectory;
                var logDir = Path.Combine(desktopDir, "Logs");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                using (StreamWriter writer = new StreamWriter(
                    Path.Combine(logDir, $"{tt}_{DateTime.Now:yyyyMMdd}.txt"), true))
                {
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine($"日期: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine($"信息: \r\n{info}");
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"错误记录失败: {ex.Message}", "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reuses the application's main window if it is already a MainWindow; otherwise it creates
        /// one and registers it as the main window before this window closes.
        /// </summary>
        private void RedirectToHome()
        {
            if (Application.Current.MainWindow is not MainWindow target)
            {
                target = new MainWindow();
                Application.Current.MainWindow = target;
            }

            target.Show();
            target.Activate();

            // 如果是从续费跳转过来的，打开续费窗口
            if (IsFromRenewal)
            {
                // Opens alongside the main window only when the caller set IsFromRenewal.
                var renewalWindow = new MembershipRenewalWindow();
                renewalWindow.Show();
            }

            // Closing last lets the new windows appear before the login window goes away.
            this.Close();
        }

        /// <summary>
        /// With isLoading true, the button is disabled and its content becomes a spinner followed
        /// by the text. With false, it is re-enabled and its content becomes plain text, which
        /// removes the spinner.
        /// </summary>
        private void SetButtonLoadingState(Button btn, bool isLoading, string text)
        {
            if (isLoading)
            {
                btn.IsEnabled = false;
                var sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 加载动画（虚线圆环）
                var loadingCircle = new Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Stroke = btn.Foreground ?? Brushes.White,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 3, 1 }, // 虚线效果：实线3，空白1
                    Margin = new Thickness(0, 0, 8, 0)
                };

                // 旋转动画
                var rotateTransform = new RotateTransform(0);
                // Rotating about the centre (0.5, 0.5) spins the 16 px dashed ring in place, one
                // full turn per second, forever; dash lengths are multiples of the 2 px stroke.
                loadingCircle.RenderTransform = rotateTransform;
                loadingCircle.RenderTransformOrigin = new Point(0.5, 0.5);
                var rotateAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);

                sp.Children.Add(loadingCircle);

                // 按钮文字
                var textBlock = new TextBlock
                {
                    Text = text,
                    Foreground = btn.Foreground ?? Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                };
                sp.Children.Add(textBlock);

                btn.Content = sp;
            }
            else
            {
                btn.IsEnabled = true;
                btn.Content = text; // 恢复文本内容
            }
        }

        /// <summary>
        /// 显示输入密码界面
        /// </summary>
        public void ShowEnterPwdUI()
        {
            // Collapsed, unlike Hidden, frees the phone form's space, so the password form alone
            // sizes row 2.
            PhoneCodeGrid.Visibility = Visibility.Collapsed;
            PwdGrid.Visibility = Visibility.Visible;

            // The login button is hidden and disabled, and the confirm button takes its place in
            // row 3.
            loginButton.Visibility = Visibility.Collapsed;
            loginButton.IsEnabled = false;
            surePwdButton.Visibility = Visibility.Visible;
            surePwdButton.IsEnabled = true;
        }
       
        /// <summary>
        /// Async void, started by the button and the Enter key. The loading state is set first, and
        /// the finally block restores the login button on every path, including the early
        /// validation returns.
        /// </summary>
        private async void PerformLogin()
        {
            SetButtonLoadingState(loginButton, true, "登录中...");

            try
            {
                string phoneNumber = GetActualText(phoneNumberTextBox, "请输入手机号");
                // Read straight from the box and trimmed, then checked by
                // StringManage.IsPhoneCode.
                string verificationCode = verificationCodeTextBox.Text.Trim();
                var stringManage = new StringManage();

                if (string.IsNullOrWhiteSpace(phoneNumber))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入手机号", "icon_error.png");
                    phoneNumberTextBox.Focus();
                    return;
                }

                if (!stringManage.IsPhone(phoneNumber))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入有效的手机号", "icon_error.png");
                    phoneNumberTextBox.Focus();
                    return;
                }

                if (string.IsNullOrWhiteSpace(verificationCode))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入验证码", "icon_error.png");
                    verificationCodeTextBox.Focus();
                    return;
                }

                if (!stringManage.IsPhoneCode(verificationCode))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入有效的5位验证码", "icon_error.png");
                    verificationCodeTextBox.Focus();
                    return;
                }
                // A new SystemInfoModel supplies the Version string, sent in the device model and
                // again in the device report.
                SystemInfoModel mSystemInfoModel = new SystemInfoModel();

                // 构造登录请求数据
                var requestData = new PhoneCodeLoginReqeust()
                {
                    Act = "Login",
                    Phone = phoneNumber,
                    Code = verificationCode,
                    PhoneModel = "WPF" + mSystemInfoModel.Version,
                };

                var jsonData = JsonConvert.SerializeObject(requestData);

                // 发送POST请求到登录接口
                string result = await mApiHelper.PostStringAsync("PhoneCodeLogin", jsonData);

                // 处理响应
                string resutlStr = JsonConvert.DeserializeObject<string>(result);
                var jsonResponse = JsonConvert.DeserializeObject<JsonDetailResponse<ObsaRixUserInfoModel>>(resutlStr);
                // Only a success status continues; the user record from obj is kept in the field
                // because the password form's confirm handler needs it later.
                if (jsonResponse.Status == ApiStatusCode.Status_Success)
                {
                    //获取用户登录信息
                    mObsaRixUserInfoModel = jsonResponse.obj;

                    //汇报当前系统信息
                    string windows_version = "";
                    string memory = "";
                    string cpu = "";
                    string mac_addr = "";

                    // The probes run in order inside one try, so a failure keeps the values read
                    // before it, leaves the rest empty, and login still continues.
                    try
                    {
                        windows_version = SystemInfoUtil.GetOsInfo();
                        memory = SystemInfoUtil.GetMemoryInfo().ToString();
                        cpu = SystemInfoUtil.GetCpuInfo();
                        mac_addr = SystemInfoUtil.GetMacAddress();
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo("11 获取系统消息失败，原因：" + (ex.Message), LogType.UpdateInfo);
                    }

                    //完成登录逻辑,汇报系统信息
                    var requestRegComputer = new RegComputerRequest()
                    {
                        Act = "GetMacAddrInfo",//获取设备详细,
                        Token = mObsaRixUserInfoModel.ui_Token,
                        windows_version = windows_version,
                        wpf_version = mSystemInfoModel.Version,
                        cpu = cpu,
                        memory = memory,
                        mac_addr = mac_addr
                    };

                    // If no MAC address was read, mac_addr is filled with the phone number.
                    if (string.IsNullOrEmpty(requestRegComputer.mac_addr))
                    {
                        requestRegComputer.mac_addr = phoneNumber;
                    }

                    jsonData = JsonConvert.SerializeObject(requestRegComputer);
                    // Masks the token as *** before logging the request; an empty token leaves the
                    // JSON unchanged.
                    string logData = string.IsNullOrEmpty(requestRegComputer.Token) ? jsonData : jsonData.Replace(requestRegComputer.Token, "***");
                    LogUtils.LogInfo("请求JSON:" + logData, LogType.JsonData);

                    var responseRegComputer = await mApiHelper.PostStringAsync("RegComputer", jsonData);
                    var jsonRegComputerResponse = JsonConvert.DeserializeObject<JsonDetailResponse<RegComputerModel>>(JsonConvert.DeserializeObject<string>(responseRegComputer));
                    // SysDate must be a yyyyMMddHHmmssfff stamp; it is reparsed as yyyy-MM-dd
                    // HH:mm:ss, dropping milliseconds. This runs before the status check, so a
                    // missing or malformed stamp throws into the catch.
                    server_time = jsonRegComputerResponse.SysDate;
                    DateTime parsedDate = DateTime.ParseExact(server_time, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    server_time = parsedDate.ToString("yyyy-MM-dd HH:mm:ss");

                    // With no local administrator, the password form is shown and the method
                    // returns, leaving mObsaRixUserInfoModel and server_time for the confirm
                    // handler.
                    if (jsonRegComputerResponse.Status == ApiStatusCode.Status_Success)
                    {
                        // 先查询管理员
                        if (mUserInfoBLL.GetAdminModel() == null)
                        {
                            ShowEnterPwdUI();
                            return;
                        }

                        // Saves the token and membership dates with the server time; a result of 0
                        // counts as failure, and anything else opens the main window.
                        var res = mSystemInfoBLL.UpdateTokenAndVipInfo(phoneNumber,
                        mObsaRixUserInfoModel.ui_Token, mObsaRixUserInfoModel.ui_vip_start_time,
                        mObsaRixUserInfoModel.ui_vip_end_time, server_time);
                        if (res == 0)
                        {
                            LogUtils.LogInfo("设置token失败", LogType.LoginErr);
                            PopupHelper.ShowMessage(mainGrid, "设置会员信息失败", "icon_error.png");
                        }
                        else
                        {
                            RedirectToHome();
                        }

                    }
                    else
                    {
                        PopupHelper.ShowMessage(mainGrid, jsonRegComputerResponse.Message, "icon_error.png");
                    }
                }
                else
                {
                    PopupHelper.ShowMessage(mainGrid, jsonResponse.Message, "icon_error.png");
                }
            }
            catch (Exception ex)
            {
                // 统一记录异常日志
                LogUtils.LogInfo($"登录过程发生异常: {ex.Message}", LogType.LoginErr);
                // Any exception on the way, including network, JSON and date-parsing errors, is
                // logged with its message and shown as a generic network error.
                PopupHelper.ShowMessage(mainGrid, "网络连接异常，请稍后再试", "icon_error.png");
            }
            finally
            {
                // 统一恢复按钮状态
                SetButtonLoadingState(loginButton, false, "登录");
            }
        }
    }
}
