/*
 * Runs phone-number and SMS-code sign-in and registers this computer with the server. On first
 * use, when no local admin row exists, it sets a local admin password before opening the main
 * window. GetCodeButton_Click checks the number, and SendVerificationCode posts it, enables the
 * code box and starts a 60-second countdown driven by countdownTimer. PerformLogin posts the code,
 * then posts machine details to RegComputer and keeps the returned token data in
 * mObsaRixUserInfoModel and the server time in server_time. Those two fields carry state into
 * SurePwdButton_Click after ShowEnterPwdUI swaps the form. The constructor must build the controls
 * before AddEventHandlers subscribes to them.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using System.Windows.Documents;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ObsaRix
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Inside this class a bare Margin names this static 20, not the window's Thickness
        /// property; in object initializers of other controls, Margin still names that control's
        /// own property.
        /// </summary>
        private static double Margin = 20;
        private static double FormWidth = 330;
        private static double FormHeight = 700;
        /// <summary>
        /// Worked value: ((330 - 2*20) / 3) * 0.4 = 96.67 * 0.4 ≈ 38.67.
        /// </summary>
        private static double MenuIconHeight = ((FormWidth - 2 * Margin) / 3) * 0.4;//图标区域4行的总高度
        private static double MenuTitleHeight = 32; //功能按钮行的高度
        private static double MenuProgreedHeight = 5; //风格条高度

        /// <summary>
        /// Filled by PerformLogin from the PhoneCodeLogin response; SurePwdButton_Click later reads
        /// its token and membership start and end times from here.
        /// </summary>
        private ObsaRixUserInfoModel mObsaRixUserInfoModel;
        /// <summary>
        /// Shared layout cursor fields: each builder method overwrites left and top before placing
        /// a control, so their values are only meaningful right after being set.
        /// </summary>
        private double left = 0;
        private double right = 0;
        private double top = 0;
        /// <summary>
        /// Set to 330 - 4*20 = 250 in InitializeUI; every builder grid and the wide buttons use it
        /// as their width.
        /// </summary>
        private double w = 0;
        private double h = 0;
        private double bottom = 0;
        Grid mainGrid;
        Grid PhoneCodeGrid;
        Grid PwdGrid;
        TextBox phoneNumberTextBox;
        TextBox verificationCodeTextBox;
        PasswordBox pwdTextBox;
        PasswordBox pwdCheckTextBox;
        Button getCodeButton;
        Button loginButton;
        Button surePwdButton;
        Border getCodeBorder;
        /// <summary>
        /// Creates the styled buttons and icon input boxes used below; the two arguments are the
        /// colours it is built with.
        /// </summary>
        FormMaker mFormMaker = new(ColorManager.ColorBasic, "#2C303D");
        ApiHelper mApiHelper;
        /// <summary>
        /// Ticks once per second after a code is sent; remainingSeconds counts down from 60 and is
        /// put back to 60 by ResetGetCodeButton.
        /// </summary>
        DispatcherTimer countdownTimer;
        int remainingSeconds = 60;
        SystemInfoBLL mSystemInfoBLL;
        UserInfoBLL mUserInfoBLL;
        string si_system_date = "";
        /// <summary>
        /// Holds the RegComputer SysDate after PerformLogin reformats it to "yyyy-MM-dd HH:mm:ss";
        /// it is passed on to UpdateTokenAndVipInfo.
        /// </summary>
        string server_time = "";
        /// <summary>
        /// When true, RedirectToHome opens the membership renewal window over the main window after
        /// this window closes.
        /// </summary>
        public bool IsFromRenewal { get; set; }
        private readonly SolidColorBrush blueBrush = new(
            (Color)ColorConverter.ConvertFromString(ColorManager.ColorBasic));
        private readonly SolidColorBrush borderBrush = new(
            (Color)ColorConverter.ConvertFromString(ColorManager.ColorBorder));


        /// <summary>
        /// Order matters: InitializeUI assigns the control fields, and AddEventHandlers
        /// dereferences them, so swapping those two calls would throw on null fields.
        /// </summary>
        public LoginWindow()
        {
            // Both BLL objects share one helper over ObsaRix.db in the Website folder beside the
            // executable.
            DataHelper20251029 dataHelper = new DataHelper20251029(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website") + @"\ObsaRix.db");
            mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
            Title = "账号登录";
            // These literals match the FormWidth and FormHeight statics that the layout maths
            // uses.
            Width = 330;
            Height = 700;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = MainWindowAppearance.Surface;
            Foreground = MainWindowAppearance.Text;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            mApiHelper = new ApiHelper();
            InitializeTimer();
            InitializeUI();
            AddEventHandlers();
        }
        /// <summary>
        /// The timer is only created here; SendVerificationCode starts it after a successful
        /// request and ResetGetCodeButton stops it.
        /// </summary>
        private void InitializeTimer()
        {
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
        }
        /// <summary>
        /// The count is lowered before it is shown, so starting from 60 the first tick shows 59; on
        /// the 60th tick it reaches 0 and ResetGetCodeButton replaces the label and re-enables the
        /// button.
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
        /// Also the failure path for code requests: it stops the timer, resets the count so the
        /// next send starts from 60, and restores the enabled button with its plain text.
        /// </summary>
        private void ResetGetCodeButton()
        {
            countdownTimer.Stop();
            remainingSeconds = 60;
            SetButtonLoadingState(getCodeButton, false, "获取验证码");
        }
        private void InitializeUI()
        {
            left = 0;
            // The main grid's top margin is 50 + 20 = 70; the later builders overwrite top, but
            // the value is passed by value here first.
            top = 50 + Margin;
            right = 0;
            bottom = 0;
            w = FormWidth - 4 * Margin;
            // Worked value: (38.67 + 32 + 5) * 2 ≈ 151.33.
            h = (MenuIconHeight + MenuTitleHeight + MenuProgreedHeight) * 2;
            mainGrid = CreateLoginView(left, top, right, bottom, w, h);
            // mainGrid is also the host passed to every PopupHelper message in this window.
            MainWindowAppearance.ApplyWindow(this, mainGrid);
        }
        /// <summary>
        /// Builds five auto-height rows: logo, title, input panel, action button and agreement
        /// text. Rows 2 and 3 each hold two overlapping elements, and only one of each pair is
        /// shown at a time; ShowEnterPwdUI switches them.
        /// </summary>
        private Grid CreateLoginView(double l, double t, double r, double b, double w, double h)
        {
            Grid loginGrid = new Grid { Width = w, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(l, t, r, b) };

            for (int i = 0; i < 5; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                loginGrid.RowDefinitions.Add(row);
            }
            ColumnDefinition columnDefinition = new ColumnDefinition();
            columnDefinition.Width = new GridLength(1, GridUnitType.Star);
            loginGrid.ColumnDefinitions.Add(columnDefinition);

            //图标 "pack://application:,,,/ObsaRix;component/Resource/icon_logo_round.png"
            {
                // Overwrites the shared left and top fields; the grid's own margin was already
                // fixed from the arguments.
                top = 0;
                double img_w = 60;
                double img_h = 60;
                left = 0;
                string imagePath = "pack://application:,,,/ObsaRix;component/Resource/icon_logo_round.png";
                Image? img_logo = new Image
                {
                    Name = "iv_logo",
                    Height = img_h,
                    Width = img_w,
                    Margin = new Thickness(left, top, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Source = new BitmapImage(new Uri(imagePath))
                };
                Grid.SetRow(img_logo, 0);
                Grid.SetColumn(img_logo, 0);
                loginGrid.Children.Add(img_logo);

            }
            //标题
            {
                Label? label = new Label
                {
                    Content = "候宝",
                    Margin = new Thickness(0, 5, 0, 0),
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = MainWindowAppearance.Text,
                    FontSize = 14
                };
                Grid.SetRow(label, 1);
                Grid.SetColumn(label, 0);
                loginGrid.Children.Add(label);

            }
            //手机号输入项
            {
                PhoneCodeGrid = CreatePhoneAndCodeGrid();
                Grid.SetRow(PhoneCodeGrid, 2);
                Grid.SetColumn(PhoneCodeGrid, 0);
                loginGrid.Children.Add(PhoneCodeGrid);

                // PwdGrid shares row 2 with PhoneCodeGrid; Hidden still takes part in layout, so
                // the row is sized to fit whichever of the two grids is taller.
                PwdGrid = CreateSetPwdGrid();
                Grid.SetRow(PwdGrid, 2);
                Grid.SetColumn(PwdGrid, 0);
                loginGrid.Children.Add(PwdGrid);
                PwdGrid.Visibility = Visibility.Hidden;

                // b_w is the w argument, 250 here; top = 20 is handed to CreateBtn as the button's
                // top offset.
                double b_w = w;
                double b_h = 40;
                top = 20;
                loginButton = mFormMaker.CreateBtn(14, "登录", 0, top, 8, b_w, b_h, ColorManager.ColorWhite, ColorManager.ColorBasic, "");
                MainWindowAppearance.StyleButton(loginButton, MainWindowAppearance.Cyan, MainWindowAppearance.White, MainWindowAppearance.Cyan);
                Grid.SetRow(loginButton, 3);
                Grid.SetColumn(loginButton, 0);
                loginGrid.Children.Add(loginButton);

                // Sits in the same row as loginButton; it is collapsed and disabled until
                // ShowEnterPwdUI shows and enables it.
                surePwdButton = mFormMaker.CreateBtn(14, "确定", 0, top, 8, b_w, b_h, ColorManager.ColorWhite, ColorManager.ColorBasic, "");
                MainWindowAppearance.StyleButton(surePwdButton, MainWindowAppearance.Cyan, MainWindowAppearance.White, MainWindowAppearance.Cyan);
                Grid.SetRow(surePwdButton, 3);
                Grid.SetColumn(surePwdButton, 0);
                loginGrid.Children.Add(surePwdButton);
                surePwdButton.Visibility = Visibility.Collapsed;
                surePwdButton.IsEnabled = false;

                StackPanel proStack = new StackPanel
                {
                    Width = b_w,
                    Height = b_h,
                    Margin = new Thickness(0, 30, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };

                // PageWidth equal to the button width makes the agreement sentence wrap at 250
                // instead of widening the viewer, which has horizontal scrolling disabled.
                FlowDocument yhxyFlow = new FlowDocument
                {
                    TextAlignment = TextAlignment.Left,
                    PagePadding = new Thickness(0),
                    FontSize = 12,
                    LineHeight = 17,
                    PageWidth = b_w
                };

                Paragraph yhxyParagraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),
                    FontWeight = FontWeights.Bold
                };

                yhxyParagraph.Inlines.Add(new Run("登录即代表同意 "));
                yhxyParagraph.Foreground = MainWindowAppearance.Muted;

                Hyperlink policyLink = new Hyperlink(new Run("《用户隐私政策》"))
                {
                    Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                    TextDecorations = null,
                    NavigateUri = new Uri("https://www.vendor.example/html/agreement/win_app_privacy.html")
                };
                // A Hyperlink outside a navigation host does not navigate by itself, so the
                // handler opens the URI through the shell's default handler and marks the event
                // handled.
                policyLink.RequestNavigate += (sender, e) =>
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    e.Handled = true;
                };
                yhxyParagraph.Inlines.Add(policyLink);
                yhxyParagraph.Inlines.Add(new Run(" 和 "));

                Hyperlink agreementLink = new Hyperlink(new Run("《软件许可协议》。"))
                {
                    Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                    TextDecorations = null,
                    NavigateUri = new Uri("https://www.vendor.example/html/agreement/win_app_agreement.html")
                };
                agreementLink.RequestNavigate += (sender, e) =>
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                    e.Handled = true;
                };
                yhxyParagraph.Inlines.Add(agreementLink);

                yhxyFlow.Blocks.Add(yhxyParagraph);

                FlowDocumentScrollViewer yhxyScroll = new FlowDocumentScrollViewer
                {
                    Document = yhxyFlow,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0)
                };

                proStack.Children.Add(yhxyScroll);
                Grid.SetRow(proStack, 4);
                Grid.SetColumn(proStack, 0);
                loginGrid.Children.Add(proStack);

            }
            return loginGrid;
        }
        /// <summary>
        /// Uses the field w (250) for width; row 0 holds the phone input and row 1 a horizontal
        /// stack with the code input and the get-code button.
        /// </summary>
        private Grid CreatePhoneAndCodeGrid()
        {
            Grid loginGrid = new Grid { Width = w, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 50, 0, 0) };
            for (int i = 0; i < 2; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                loginGrid.RowDefinitions.Add(row);
            }
            ColumnDefinition columnDefinition = new ColumnDefinition();
            columnDefinition.Width = GridLength.Auto;
            loginGrid.ColumnDefinitions.Add(columnDefinition);
            //手机号
            {
                double input_w = w - 5;
                double input_h = 40;
                left = 0;
                top = 0;
                // CreateIconInput hands back the inner TextBox through out; this is where
                // phoneNumberTextBox is assigned, which AddEventHandlers later depends on.
                Border phoneBorder = mFormMaker.CreateIconInput("icon_phone.png", Margin, 8, left, top, input_w, input_h, out phoneNumberTextBox);
                StyleLoginInput(phoneBorder, phoneNumberTextBox);
                phoneNumberTextBox.InputScope = new InputScope
                {
                    Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) },
                };
                // The placeholder is stored as real Text, so code that reads the number has to go
                // through GetActualText.
                SetPlaceholder(phoneNumberTextBox, "请输入手机号");
                // The digit filter is attached after SetPlaceholder, so the initial non-digit
                // placeholder is not stripped when it is set.
                phoneNumberTextBox.TextChanged += NumericTextBox_TextChanged;
                Grid.SetRow(phoneBorder, 0);
                Grid.SetColumn(phoneBorder, 0);
                loginGrid.Children.Add(phoneBorder);
            }

            //验证码
            {
                double btn_w = 120;
                double input_w = w - 5;
                double input_h = 40;
                top = 15;
                StackPanel horStack = new StackPanel
                {
                    Width = input_w,
                    Height = input_h,
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(left, top, 0, 0)
                };
                // Worked widths: the code input gets 250 - 120 - 20/2 = 120 and the button 120 - 8
                // = 112 with a left margin of 10, so 242 fits inside the 245-wide stack.
                input_w = w - btn_w - Margin / 2;
                top = 0;
                input_h = 40;
                Border codeBorder = mFormMaker.CreateIconInput("icon_shield.png", Margin, 8, left, top, input_w, input_h, out verificationCodeTextBox);
                StyleLoginInput(codeBorder, verificationCodeTextBox);
                verificationCodeTextBox.InputScope = new InputScope
                {
                    Names = { new InputScopeName(InputScopeNameValue.Number) },
                };
                SetPlaceholder(verificationCodeTextBox, "输入验证码");
                verificationCodeTextBox.TextChanged += NumericTextBox_TextChanged;
                // Stays disabled until SendVerificationCode gets a success status and enables it.
                verificationCodeTextBox.IsEnabled = false;
                horStack.Children.Add(codeBorder);
                {
                    double b_w = btn_w - 8;
                    double b_h = 40;
                    left = Margin / 2;
                    top = 0;
                    getCodeButton = mFormMaker.CreateBtn(14, "获取验证码", left, top, 8, b_w, b_h, ColorManager.Color999, "", ColorManager.ColorBorder);
                    MainWindowAppearance.StyleButton(getCodeButton, MainWindowAppearance.Card, MainWindowAppearance.Cyan, MainWindowAppearance.Outline);
                    horStack.Children.Add(getCodeButton);

                }
                Grid.SetRow(horStack, 1);
                Grid.SetColumn(horStack, 0);
                loginGrid.Children.Add(horStack);

            }
            return loginGrid;
        }
        /// <summary>
        /// Same two-row layout as the phone panel, but with two PasswordBoxes whose placeholder
        /// text is handed to CreateIconPwdInput.
        /// </summary>
        private Grid CreateSetPwdGrid()
        {
            Grid loginGrid = new Grid { Width = w, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 50, 0, 0) };
            for (int i = 0; i < 2; i++)
            {
                RowDefinition row = new RowDefinition();
                row.Height = GridLength.Auto;
                loginGrid.RowDefinitions.Add(row);
            }
            ColumnDefinition columnDefinition = new ColumnDefinition();
            columnDefinition.Width = GridLength.Auto;
            loginGrid.ColumnDefinitions.Add(columnDefinition);
            //密码
            {
                double input_w = w - 5;
                double input_h = 40;
                left = 0;
                top = 0;
                Border phoneBorder = mFormMaker.CreateIconPwdInput("icon_shield.png", "请输入密码",
                    Margin, 8, left, top, input_w, input_h, out pwdTextBox);
                StyleLoginInput(phoneBorder, pwdTextBox);
                Grid.SetRow(phoneBorder, 0);
                Grid.SetColumn(phoneBorder, 0);
                loginGrid.Children.Add(phoneBorder);
            }

            //确认密码
            {

                double input_w = w - 5;
                double input_h = 40;
                top = 15;
                Border verBorder = mFormMaker.CreateIconPwdInput("icon_shield.png", "请再次确认密码",
                    Margin, 8, left, top, input_w, input_h, out pwdCheckTextBox);

                StyleLoginInput(verBorder, pwdCheckTextBox);
                Grid.SetRow(verBorder, 1);
                Grid.SetColumn(verBorder, 0);
                loginGrid.Children.Add(verBorder);

            }
            return loginGrid;
        }

        /// <summary>
        /// Recolours a FormMaker input. It then walks the border's Panel, and inside each Grid
        /// child it finds TextBlocks, mutes them, lifts them above the input and makes them ignore
        /// hits so clicks still reach the input. Only TextBlocks in a Grid that is a direct child
        /// of that Panel are touched.
        /// </summary>
        private static void StyleLoginInput(Border inputBorder, Control input)
        {
            inputBorder.Background = MainWindowAppearance.Card;
            inputBorder.BorderBrush = MainWindowAppearance.Outline;
            input.Background = Brushes.Transparent;
            input.Foreground = MainWindowAppearance.Text;
            if (input is TextBox textBox)
            {
                textBox.CaretBrush = MainWindowAppearance.Cyan;
            }
            if (input is PasswordBox passwordBox)
            {
                passwordBox.CaretBrush = MainWindowAppearance.Cyan;
            }
            if (inputBorder.Child is Panel panel)
            {
                foreach (var item in panel.Children)
                {
                    if (item is Grid grid)
                    {
                        foreach (UIElement child in grid.Children)
                        {
                            if (child is TextBlock textBlock)
                            {
                                textBlock.Foreground = MainWindowAppearance.Muted;
                                Panel.SetZIndex(textBlock, Panel.GetZIndex(input) + 1);
                                textBlock.IsHitTestVisible = false;
                            }
                        }
                    }
                }
            }
        }
        //数字检查
        private void NumericTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 假设sender是TextBox类型
            TextBox textBox = sender as TextBox;
            // Empty text is left alone. Otherwise non-digits are removed and the caret is clamped:
            // "13a8" with the caret at 3 becomes "138" with the caret at min(3, 3) = 3.
            if (!String.IsNullOrEmpty(textBox.Text))
            {
                // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9, so such
                // characters survive the filter.
                bool isNumber = textBox.Text.All(c => char.IsDigit(c));
                if (!isNumber)
                {
                    // 保存当前光标位置
                    int cursorPos = textBox.CaretIndex;

                    // 移除非数字字符
                    string numericText = new string(textBox.Text.Where(c => char.IsDigit(c)).ToArray());

                    // 只有当文本确实发生变化时才更新
                    if (textBox.Text != numericText)
                    {
                        // Assigning Text raises TextChanged again, but the new text is all digits,
                        // so the nested call stops at the isNumber check.
                        textBox.Text = numericText;
                        // 恢复光标位置（尽量保持输入体验）
                        textBox.CaretIndex = Math.Min(cursorPos, numericText.Length);
                    }
                }
            }
        }
        //添加事件
        private void AddEventHandlers()
        {
            loginButton.Click += LoginButton_Click;

            surePwdButton.Click += SurePwdButton_Click;
            getCodeButton.Click += GetCodeButton_Click;
            // 添加按键事件处理器
            phoneNumberTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // 模拟点击登录按钮
                    PerformLogin();
                }
            };
            verificationCodeTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // 模拟点击登录按钮
                    PerformLogin();
                }
            };
            // SurePwdButton_Click never reads its sender or event arguments, so calling it with
            // nulls from the Enter key is fine.
            pwdTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // 模拟点击确定按钮
                    SurePwdButton_Click(null, null);
                }
            };
            pwdCheckTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // 模拟点击确定按钮
                    SurePwdButton_Click(null, null);
                }
            };
        }
        /// <summary>
        /// 设置管理员密码
        /// </summary>
        private void SurePwdButton_Click(object sender, RoutedEventArgs e)
        {
            // 获取密码和验证码

            var pwd = pwdTextBox.Password;
            var pwdCheck = pwdCheckTextBox.Password;
            // The phone panel is collapsed by now, but its TextBox still holds the number used for
            // login, which becomes the admin name.
            var phoneText = GetActualText(phoneNumberTextBox, "请输入手机号");

            // Checks run in this order: empty password, empty confirmation, mismatch, length,
            // letter-and-digit mix. The first failure shows a message, focuses a box and returns.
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
            //添加更多的密码强度验证
            if (pwd.Length < 6 || pwd.Length > 20)
            {
                PopupHelper.ShowMessage(mainGrid, "密码长度需为6-20位", "icon_error.png");
                pwdTextBox.Focus();
                return;
            }
            // Two lookaheads require at least one ASCII letter and one \d anywhere, with other
            // characters allowed: "abc123" passes and "abcdef" fails.
            bool hasLetter = Regex.IsMatch(pwd, "^(?=.*[a-zA-Z])(?=.*\\d).+$");
            if (!hasLetter)
            {
                PopupHelper.ShowMessage(mainGrid, "密码必须包含字母和数字的组合", "icon_error.png");
                pwdTextBox.Focus();
                return;
            }

            try
            {
                JiaMi ji = new();
                // ui_token is random, so it cannot be worked out from the phone number and password.
                var ui_pwd = ji.Pwd(pwd);
                // 16 random bytes give a 32-character uppercase hex token.
                var ui_token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                // Stored with the phone number as ui_name, the value from JiaMi.Pwd as ui_pwd and
                // permission id 1.
                UserInfoModel adminModel = new UserInfoModel()
                {
                    ui_name = phoneText,
                    ui_token = ui_token,
                    ui_pwd = ui_pwd,
                    ui_permission_id = 1
                };
                // Add is treated as successful only when it returns a value above 0; 0 or less
                // shows the registration failure message.
                if (mUserInfoBLL.Add(adminModel) > 0)
                {
                    // Reads mObsaRixUserInfoModel and server_time, which PerformLogin sets. This
                    // handler is reachable only after ShowEnterPwdUI, and PerformLogin calls that
                    // only after both are filled.
                    if (mSystemInfoBLL.UpdateTokenAndVipInfo(phoneText, mObsaRixUserInfoModel.ui_Token, mObsaRixUserInfoModel.ui_vip_start_time, mObsaRixUserInfoModel.ui_vip_end_time, server_time) == 0)
                    {
                        // This path only reports the failure; the user row added just above is not
                        // removed here.
                        LogUtils.LogInfo("设置token失败", LogType.LoginErr);
                        PopupHelper.ShowMessage(mainGrid, "设置会员信息失败", "icon_error.png");
                        return;
                    }
                    PopupHelper.ShowMessage(mainGrid, "注册成功", "icon_success.png");
                    // RedirectToHome runs one second later, leaving the success popup on screen
                    // for that time; the timer stops itself on its first tick, so the redirect
                    // happens once.
                    DispatcherTimer timer = new DispatcherTimer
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
                else
                {
                    PopupHelper.ShowMessage(mainGrid, "注册失败，请联系客服", "icon_error.png");
                }
            }
            catch (Exception ex)
            {
                // Goes to the local LogInfo below, which appends to Logs\SetPwdError_yyyyMMdd.txt.
                LogInfo("设置管理员密码异常: " + ex.Message, "SetPwdError");
                PopupHelper.ShowMessage(mainGrid, "系统异常，请稍后再试", "icon_error.png");
            }
        }
        //获取验证码
        private async void GetCodeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button enters its loading state first, so each validation failure below must
            // restore it or it would stay disabled.
            SetButtonLoadingState(getCodeButton, true, "请求中...");
            var phoneNumber = GetActualText(phoneNumberTextBox, "请输入手机号");

            //验证手机号
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                PopupHelper.ShowMessage(mainGrid, "请输入手机号", "icon_error.png");
                phoneNumberTextBox.Focus();
                SetButtonLoadingState(getCodeButton, false, "获取验证码");
                return;
            }
            // The digit filter on the phone box has already removed non-digits, so this mostly
            // comes down to the 11-character length check.
            if (!IsValidPhoneNumber(phoneNumber))
            {
                PopupHelper.ShowMessage(mainGrid, "请输入有效的手机号", "icon_error.png");
                phoneNumberTextBox.Focus();
                SetButtonLoadingState(getCodeButton, false, "获取验证码");
                return;
            }
            //开始获取验证码
            await SendVerificationCode(phoneNumber);
        }
        /// <summary>
        /// Accepts exactly 11 characters that long.TryParse can read, such as "13800138000".
        /// </summary>
        private bool IsValidPhoneNumber(string phoneNumber)
        {
            if (phoneNumber.Length != 11)
            {
                return false;
            }
            return long.TryParse(phoneNumber, out _);
        }
        private async Task SendVerificationCode(string phoneNumber)
        {
            try
            {
                GetPhoneCodeRequest mGetPhoneCodeRequest = new GetPhoneCodeRequest
                {
                    Phone = phoneNumber
                };
                var jsonData = JsonConvert.SerializeObject(mGetPhoneCodeRequest);
                // Posted to the "GetPhoneCode" endpoint through ApiHelper with the serialized
                // request as the body.
                var jsonResponse = await mApiHelper.PostStringAsync("GetPhoneCode", jsonData);
                var result = jsonResponse;
                // The await above resumes on the UI thread's context, so this Invoke runs
                // synchronously; an exception thrown inside it propagates to the catch block
                // below.
                Dispatcher.Invoke(() =>
                {
                    // The response body is a JSON string that itself contains JSON, so it is
                    // decoded twice: first to string, then to JsonDetailResponse.
                    var data = JsonConvert.DeserializeObject<JsonDetailResponse<string>>(JsonConvert.DeserializeObject<string>(result));
                    if (data.Status == ApiStatusCode.Status_Success)
                    {
                        // Masks the middle digits: "13800138000" shows as "138****8000"; the
                        // 11-character check guarantees Substring(7) is valid.
                        PopupHelper.ShowMessage(mainGrid, "验证码已发送至 " + phoneNumber.Substring(0, 3) + "****" + phoneNumber.Substring(7), "icon_success.png");
                        verificationCodeTextBox.IsEnabled = true;
                        verificationCodeTextBox.Focus();
                        // Replaces the loading spinner with the countdown text starting at 60 and
                        // keeps the button disabled until the timer runs out.
                        getCodeButton.Content = $"{remainingSeconds}秒后重新获取";
                        getCodeButton.IsEnabled = false;
                        countdownTimer.Start();
                    }
                    else
                    {
                        PopupHelper.ShowMessage(mainGrid, data.Message, "icon_error.png");
                        ResetGetCodeButton();

                    }
                });
            }
            catch (Exception ex)
            {
                // The full exception text goes to Logs\VerificationCodeError_yyyyMMdd.txt, and the
                // button is reset so the user can try again.
                LogInfo(ex.ToString(), "VerificationCodeError");
                PopupHelper.ShowMessage(mainGrid, "验证码请求失败，请稍后重试", "icon_error.png");
                ResetGetCodeButton();
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            PerformLogin();
        }
        /// <summary>
        /// The placeholder lives in Text with a muted brush; focus clears it only when it still
        /// equals the placeholder, and losing focus restores it only when the box is empty.
        /// </summary>
        private void SetPlaceholder(TextBox textBox, string placeholderText)
        {
            textBox.Text = placeholderText;
            textBox.Foreground = MainWindowAppearance.Muted;
            // 设置获得焦点事件处理程序，当TextBox获得焦点时，如果当前文本是占位符则清空TextBox
            textBox.GotFocus += (s, e) =>
            {
                if (textBox.Text == placeholderText)
                {
                    textBox.Text = "";
                    textBox.Foreground = MainWindowAppearance.Text;
                }
            };

            // 设置失去焦点事件，当TextBox失去焦点并且为空时，设置为占位符
            textBox.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = placeholderText;
                    textBox.Foreground = MainWindowAppearance.Muted;
                }
            };
        }
        // 修改返回实际值的方法
        private string GetActualText(TextBox textBox, string placeholderText)
        {
            // A user who typed exactly the placeholder string gets back an empty value, the same
            // as an untouched box.
            return (textBox.Text == placeholderText) ? "" : textBox.Text;
        }
        /// <summary>
        /// Writes one block per call to Logs\{tt}_yyyyMMdd.txt in append mode, creating the folder
        /// when needed; empty info writes nothing, and a write failure shows a dialog instead of
        /// throwing.
        /// </summary>
        private void LogInfo(string info, string tt)
        {
            if (info == "")
                return;
            try
            {
                string directoryPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

                // 确保目录存在
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                string filePath = System.IO.Path.Combine(directoryPath, $"{tt}_{DateTime.Now:yyyyMMdd}.txt");
                using (StreamWriter writer = new StreamWriter(filePath, true))
                {
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine($"日期: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine($"信息: \r\n{info}");
                    writer.WriteLine("----------------------------------------");
                    writer.WriteLine(); // 空行分隔
                }
            }
            catch (Exception logEx)
            {
                // 如果日志记录失败，尝试其他方式记录
                DarkMessageBox.Show("错误记录失败: " + logEx.Message, "严重错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Reuses the application's MainWindow when it already is one, otherwise creates it and
        /// registers it as MainWindow; it is shown and activated before this window closes.
        /// </summary>
        private void RedirectToHome()
        {
            if (Application.Current.MainWindow is not MainWindow mainWindow)
            {
                mainWindow = new MainWindow();
                Application.Current.MainWindow = mainWindow;
            }

            mainWindow.Show();
            mainWindow.Activate();
            this.Close();

            if (IsFromRenewal)
            {
                // The renewal window is opened after this window closes and is given the main
                // window as the second argument.
                WindowDisplay.Show(new MembershipRenewalWindow(), mainWindow);
            }
        }
        /// <summary>
        /// Loading puts the button into a disabled state showing a spinning dashed ring plus text;
        /// not loading re-enables it and sets plain text, which drops the spinner and its
        /// animation.
        /// </summary>
        private void SetButtonLoadingState(Button btn, bool isLoading, string text)
        {
            if (isLoading)
            {
                btn.IsEnabled = false;

                var stack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // When the button has no foreground brush, white is used for both ring and text.
                var foreground = (btn.Foreground ?? Brushes.White);
                var ellipse = new Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Stroke = foreground,
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection() { 3, 1 },
                    Margin = new Thickness(0, 0, 8, 0)
                };
                var rotateTransform = new RotateTransform(0);
                ellipse.RenderTransform = rotateTransform;
                // The origin at (0.5, 0.5) makes the ring spin around its centre, a full 360
                // degrees each second, forever.
                ellipse.RenderTransformOrigin = new Point(0.5, 0.5);

                var rotationAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    RepeatBehavior = RepeatBehavior.Forever,
                    Duration = new Duration(TimeSpan.FromSeconds(1))
                };
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation);

                stack.Children.Add(ellipse);

                var textBlock = new TextBlock
                {
                    Text = text,
                    Foreground = foreground,
                    VerticalAlignment = VerticalAlignment.Center
                };
                stack.Children.Add(textBlock);

                btn.Content = stack;
            }
            else
            {
                btn.IsEnabled = true;
                btn.Content = text;
            }
        }
        /// <summary>
        /// Swaps row 2 from the phone panel to the password panel and row 3 from login to confirm,
        /// changing both visibility and IsEnabled so hidden buttons can't be triggered.
        /// </summary>
        public void ShowEnterPwdUI()
        {
            PhoneCodeGrid.Visibility = Visibility.Collapsed;
            PwdGrid.Visibility = Visibility.Visible;

            loginButton.Visibility = Visibility.Collapsed;
            loginButton.IsEnabled = false;
            surePwdButton.Visibility = Visibility.Visible;
            surePwdButton.IsEnabled = true;
        }
        /// <summary>
        /// Async void: the loading state is set first, and the finally block restores the button on
        /// every exit, including early validation returns and the password-setup return.
        /// </summary>
        private async void PerformLogin()
        {
            SetButtonLoadingState(loginButton, true, "登录中...");
            try
            {
                var phoneNumber = GetActualText(phoneNumberTextBox, "请输入手机号");
                // Unlike the phone number, the code is read without GetActualText, trimmed, and
                // then checked by StringManage.IsPhoneCode.
                var code = verificationCodeTextBox.Text.Trim();
                // The StringManage checks here are separate from IsValidPhoneNumber used before
                // requesting the code.
                StringManage stringManage = new StringManage();
                // 基础验证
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
                if (string.IsNullOrWhiteSpace(code))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入验证码", "icon_error.png");
                    verificationCodeTextBox.Focus();
                    return;
                }
                if (!stringManage.IsPhoneCode(code))
                {
                    PopupHelper.ShowMessage(mainGrid, "请输入有效的5位验证码", "icon_error.png");
                    verificationCodeTextBox.Focus();
                    return;
                }
                // A fresh SystemInfoModel is used here only for its Version, which goes into both
                // requests.
                var mSystemInfoModel = new SystemInfoModel();
                PhoneCodeLoginReqeust mPhoneCodeLoginReqeust = new PhoneCodeLoginReqeust
                {
                    Act = "Login",
                    Phone = phoneNumber,
                    Code = code,
                    PhoneModel = "WPF" + mSystemInfoModel.Version
                };
                string jsonData = JsonConvert.SerializeObject(mPhoneCodeLoginReqeust);
                var jsonResponse = await mApiHelper.PostStringAsync("PhoneCodeLogin", jsonData);
                // Decoded twice for the same reason as in SendVerificationCode; on success
                // data.obj becomes the shared mObsaRixUserInfoModel.
                var data = JsonConvert.DeserializeObject<JsonDetailResponse<ObsaRixUserInfoModel>>(JsonConvert.DeserializeObject<string>(jsonResponse));
                if (data.Status == ApiStatusCode.Status_Success)
                {
                    mObsaRixUserInfoModel = data.obj;
                    string os = "";
                    string memory = "";
                    string cpu = "";
                    string macAddress = "";
                    // If reading machine details throws, the error is logged and the fields that
                    // were not yet read stay empty strings.
                    try
                    {
                        os = SystemInfoUtil.GetOsInfo();
                        memory = SystemInfoUtil.GetMemoryInfo().ToString();
                        cpu = SystemInfoUtil.GetCpuInfo();
                        macAddress = SystemInfoUtil.GetMacAddress();
                    }
                    catch (Exception ex)
                    {
                        LogUtils.LogInfo("11 获取系统消息失败，原因：" + ex.Message, LogType.UpdateInfo);
                    }
                    RegComputerRequest mRegComputerRequest = new RegComputerRequest
                    {
                        Act = "GetMacAddrInfo",
                        Token = mObsaRixUserInfoModel.ui_Token,
                        windows_version = os,
                        wpf_version = mSystemInfoModel.Version,
                        cpu = cpu,
                        memory = memory,
                        mac_addr = macAddress
                    };
                    // With no MAC address available, the phone number is sent in mac_addr instead.
                    if (string.IsNullOrEmpty(mRegComputerRequest.mac_addr))
                    {
                        mRegComputerRequest.mac_addr = phoneNumber;
                    }
                    jsonData = JsonConvert.SerializeObject(mRegComputerRequest);
                    // Every occurrence of the token in the logged JSON is replaced by "***"; the
                    // request actually sent still contains it.
                    string logData = string.IsNullOrEmpty(mRegComputerRequest.Token) ? jsonData : jsonData.Replace(mRegComputerRequest.Token, "***");
                    LogUtils.LogInfo("请求JSON:" + logData, LogType.JsonData);
                    var regResponse = JsonConvert.DeserializeObject<JsonDetailResponse<RegComputerModel>>(JsonConvert.DeserializeObject<string>(await mApiHelper.PostStringAsync("RegComputer", jsonData)));
                    // SysDate must be 17 digits in the form yyyyMMddHHmmssfff; it is rewritten to
                    // "yyyy-MM-dd HH:mm:ss" with the milliseconds dropped. This runs before the
                    // Status check, so a response without a parsable SysDate ends in the catch
                    // block's generic message.
                    server_time = regResponse.SysDate;
                    DateTime parsedDateTime = DateTime.ParseExact(server_time, "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
                    server_time = parsedDateTime.ToString("yyyy-MM-dd HH:mm:ss");

                    if (regResponse.Status == ApiStatusCode.Status_Success)
                    {
                        // With no admin row stored yet this is first use. The form switches to
                        // password setup and keeps mObsaRixUserInfoModel and server_time for
                        // SurePwdButton_Click. The finally block still runs on this return.
                        if (mUserInfoBLL.GetAdminModel() == null)
                        {
                            ShowEnterPwdUI();
                            return;
                        }
                        else
                        {
                            // With an admin row already present, the token and membership dates
                            // are stored straight away; a return value of 0 counts as failure and
                            // stops the redirect.
                            if (mSystemInfoBLL.UpdateTokenAndVipInfo(phoneNumber, mObsaRixUserInfoModel.ui_Token, mObsaRixUserInfoModel.ui_vip_start_time, mObsaRixUserInfoModel.ui_vip_end_time, server_time) == 0)
                            {
                                LogUtils.LogInfo("设置token失败", LogType.LoginErr);
                                PopupHelper.ShowMessage(mainGrid, "设置会员信息失败", "icon_error.png");
                                return;
                            }
                            // 登录成功，跳转到主页
                            RedirectToHome();
                        }
                    }
                    else
                    {
                        PopupHelper.ShowMessage(mainGrid, regResponse.Message, "icon_error.png");
                    }

                }
                else
                {
                    PopupHelper.ShowMessage(mainGrid, data.Message, "icon_error.png");
                }
            }
            catch (Exception ex)
            {
                // Any exception here, whether network, JSON decoding or date parsing, is logged
                // and shown with the same network message.
                LogUtils.LogInfo("登录过程发生异常: " + ex.Message, LogType.LoginErr);
                PopupHelper.ShowMessage(mainGrid, "网络连接异常，请稍后再试", "icon_error.png");
            }
            finally
            {
                // Also runs after RedirectToHome has closed the window, resetting the now-closed
                // window's button.
                SetButtonLoadingState(loginButton, false, "登录");
            }


        }
    }
}
