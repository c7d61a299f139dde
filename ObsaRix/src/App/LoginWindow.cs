/*
 * Runs the phone-number login and first-time local account setup for the app. The user enters a
 * phone number, requests a code, then logs in. A successful login registers this computer with the
 * server and stores the returned user and server time. If the local database has no admin user,
 * the window switches to a password form that creates one; otherwise it updates the stored token
 * and VIP dates and hands off to MainWindow3. The constructor must build the controls before it
 * wires their events. Layout helpers share margin fields as scratch values, and registration
 * depends on the user and server time left by the last successful login.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;

namespace App
{
    public sealed partial class LoginWindow : System.Windows.Window
    {
        /// <summary>
        /// Read by SetLoginInformation after a successful login; when true, a VipPurchaseWindow is
        /// opened over the main window once this window closes.
        /// </summary>
        private bool openNextWindow = false;
        /// <summary>
        /// Filled from the login response; RegisterBtn_ClickEvent reuses its token and VIP dates,
        /// which works because register mode is reached only after a successful login.
        /// </summary>
        private CalteTra.Model.ObsaRixUserInfoModel loginUser;
        /// <summary>
        /// Scratch layout values shared by init_Style, CreateMainGrid, CreateLoginGrid and
        /// CreateRegisterGrid; each builder overwrites marginLeft and marginTop before use, so
        /// their values between calls carry no meaning.
        /// </summary>
        private double marginLeft, marginRight, contentWidth, marginTop, marginBottom, contentHeight;
        private Grid Grid_main, loginGrid, registerGrid;
        private TextBox loginTextBox,
            phonecodeTextBox;
        private PasswordBox RegisterPwd,
            RegisterPwd2;
        private Button RegisterBtn, BtnGetPhoneCode, LoginBtn;
        private Border line2;
        private ObsaRix.Utils.ApiHelper apiHelper;
        private System.Windows.Threading.DispatcherTimer countdownTimer;
        private CalteTra.BLL.SystemInfoBLL systemInfoBll;
        private CalteTra.BLL.UserInfoBLL userInfoBll;
        /// <summary>
        /// Holds the server's SysDate after ParseExact and reformatting in Login_btn_click, and is
        /// passed to UpdateTokenAndVipInfo by both the login and register paths.
        /// </summary>
        private string serverTime = string.Empty;
        /// <summary>
        /// Seconds left on the code-request countdown; CountdownTimer_Tick counts it down and
        /// Timer_TimeOut puts it back to 60.
        /// </summary>
        private int countdownSeconds = 60;
        private string reservedText = string.Empty;
        readonly ObsaRix.View.FormMaker formMaker = new ObsaRix.View.FormMaker(ObsaRix.Utils.ColorManager.ColorBasic, ResourceStrings.aac(-1623157828));
        private readonly System.Windows.Media.SolidColorBrush buttonBackgroundNormal = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ObsaRix.Utils.ColorManager.ColorBasic));
        private readonly System.Windows.Media.SolidColorBrush mediumGray = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ObsaRix.Utils.ColorManager.ColorBorder));
        private static double LeftRightPanmal = 20;
        private static double MainWidth = 330;
        private static double MainHeight = 700;
        /// <summary>
        /// With the values above, (330 - 2 * 20) / 3 * 0.4 = 290 / 3 * 0.4 ≈ 38.67.
        /// </summary>
        private static double InputWidth = ((MainWidth - (2 * LeftRightPanmal)) / 3) * 0.4;
        private static double InputHigth = 32;
        private static double InputMargin = 5;
        /// <summary>
        /// Both BLL objects share one DataHelper20251029 instance, built on a path under the
        /// application's base directory.
        /// </summary>
        public LoginWindow()
        {
            CalteTra.DAL.DataHelper20251029 sqliteHelper = new(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623130445)) + ResourceStrings.aac(-1623130410));
            systemInfoBll = new CalteTra.BLL.SystemInfoBLL(sqliteHelper);
            userInfoBll = new CalteTra.BLL.UserInfoBLL(sqliteHelper);

            base.Title = ResourceStrings.aac(-1623159813);
            base.Width = 330;
            base.Height = 700;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            base.Background = ResourceFactory.dbk();
            base.Foreground = ResourceFactory.qd();
            base.FontFamily = new System.Windows.Media.FontFamily(ResourceStrings.aac(-1623132993));
            apiHelper = new ObsaRix.Utils.ApiHelper();
            // Order matters: init_Style creates the buttons and text boxes that init_Event
            // subscribes to, so running init_Event first would dereference null fields.
            init_PwdTimer();
            init_Style();
            init_Event();
        }
        /// <summary>
        /// Lets the caller set or read the flag before the window is shown; SetLoginInformation
        /// checks it after closing this window.
        /// </summary>
        public bool GetOpenNextWindow()
        {
            return openNextWindow;
        }

        public void SetOpenNextWindow(bool value)
        {
            openNextWindow = value;
        }
        /// <summary>
        /// Creates a one-second UI-thread timer and attaches its handler; the timer does not start
        /// here.
        /// </summary>
        private void init_PwdTimer()
        {
            countdownTimer = new System.Windows.Threading.DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
        }
        /// <summary>
        /// Counts down before updating the label, so with countdownSeconds at 60 the first tick
        /// shows 59, and the 60th tick shows 0 and then calls Timer_TimeOut.
        /// </summary>
        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            countdownSeconds--;
            BtnGetPhoneCode.Content = $"{countdownSeconds}{ResourceStrings.aac(-1623160377)}";
            if (countdownSeconds <= 0)
            {
                Timer_TimeOut();
            }
        }
        /// <summary>
        /// Stops the countdown, resets it to 60 and puts BtnGetPhoneCode back to enabled with its
        /// original label; the failure paths of the code request also use it to restore the button.
        /// </summary>
        private void Timer_TimeOut()
        {
            countdownTimer.Stop();
            countdownSeconds = 60;
            SetButtonState(BtnGetPhoneCode, false, ResourceStrings.aac(-1623160815));
        }
        /// <summary>
        /// Derives the content size from the static constants, builds the whole control tree, and
        /// hands it to ResourceFactory.py with this window.
        /// </summary>
        private void init_Style()
        {
            marginLeft = 0;
            marginTop = 50 + LeftRightPanmal;
            marginRight = 0;
            marginBottom = 0;
            // 330 - 20 * 4 = 250, the width shared by the main grid, the login grid and the
            // register grid.
            contentWidth = MainWidth - (LeftRightPanmal * 4);
            contentHeight = (InputWidth + InputHigth + InputMargin) * 2;
            Grid_main = CreateMainGrid(marginLeft,
                                       marginTop,
                                       marginRight,
                                       marginBottom,
                                       contentWidth,
                                       contentHeight);
            ResourceFactory.py(this, Grid_main, 0, true);
        }
        /// <summary>
        /// Builds a single-column grid with five auto-height rows: logo, caption, the overlaid
        /// login and register forms, the overlaid login and register buttons, and the link footer.
        /// It also creates and stores loginGrid, registerGrid, LoginBtn and RegisterBtn.
        /// </summary>
        private Grid CreateMainGrid(double mL,
            double mT,
            double mR,
            double mB,
            double W,
            double H)
        {
            // 主网格 (Main Grid)简称 Grid_main
            // 这是整个界面最基础的容器，它的作用是将界面划分为多个区域。
            // 通过精确设置每个子控件的父容器是 Grid_main 以及它们的行列位置 (Row, Column)，
            // 实现了垂直堆叠的布局效果 。Grid_main 本身在窗口中居中显示，
            // 但在其内部，控件是从上到下依次排列的。

            Grid _main = new()
            {
                Width = W,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(mL, mT, mR, mB)
            };
            // Auto rows size to their tallest child, so each row's height comes from the control
            // placed in it.
            for (int i = 0; i < 5; i++)
            {
                RowDefinition _rowDefinition = new()
                {
                    Height = GridLength.Auto
                };
                _main.RowDefinitions.Add(_rowDefinition);
            }
            ColumnDefinition _columnDefinition = new()
            {
                Width = new GridLength(1, GridUnitType.Star)
            };
            _main.ColumnDefinitions.Add(_columnDefinition);
            // Resets the shared scratch margin so the logo sits at the grid's top-left with no
            // offset.
            marginTop = 0;
            double iW1 = 60, iH1 = 60;
            marginLeft = 0;
            string path = ResourceStrings.aac(-1623159820);
            Image img = new()
            {
                Name = ResourceStrings.aac(-1623160255), //图片区域名
                Height = iH1,
                Width = iW1,
                Margin = new Thickness(marginLeft, marginTop, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Source = new BitmapImage(new Uri(path)),
            };
            Grid.SetRow(img, 0);
            Grid.SetColumn(img, 0);
            _main.Children.Add(img);
            Label tipText = new()
            {
                Content = ResourceStrings.aac(-1623131548),
                Margin = new Thickness(0, 5, 0, 0),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = ResourceFactory.qd(),
                FontSize = 14
            };
            Grid.SetRow(tipText, 1);
            Grid.SetColumn(tipText, 0);
            _main.Children.Add(tipText);
            // loginGrid and registerGrid occupy the same cell in row 2; ShowRegisterMode swaps
            // which one is visible.
            loginGrid = CreateLoginGrid();
            Grid.SetRow(loginGrid, 2);
            Grid.SetColumn(loginGrid, 0);
            _main.Children.Add(loginGrid);
            registerGrid = CreateRegisterGrid();
            Grid.SetRow(registerGrid, 2);
            Grid.SetColumn(registerGrid, 0);
            _main.Children.Add(registerGrid);
            // Hidden keeps registerGrid's space in the layout; because it shares the cell with
            // loginGrid, the row is as tall as the larger of the two.
            registerGrid.Visibility = Visibility.Hidden;
            double btn_w = W, btn_h = 40, btn_l = 0;
            marginTop = 20;
            // Both buttons take the full content width (250) and a height of 40, and sit 20 below
            // the form because marginTop was set just above.
            LoginBtn = formMaker.CreateBtn(14, ResourceStrings.aac(-1623159906),
                     btn_l, marginTop, 8,
                     btn_w, btn_h, ObsaRix.Utils.ColorManager.ColorWhite, ObsaRix.Utils.ColorManager.ColorBasic, string.Empty);
            ResourceFactory.py(LoginBtn, ResourceFactory.qf(), ResourceFactory.qg(), ResourceFactory.qf());
            Grid.SetRow(LoginBtn, 3);
            Grid.SetColumn(LoginBtn, 0);
            _main.Children.Add(LoginBtn);
            // RegisterBtn shares row 3 with LoginBtn and starts collapsed and disabled, so only
            // LoginBtn can be clicked until ShowRegisterMode runs.
            RegisterBtn = formMaker.CreateBtn(14, ResourceStrings.aac(-1623160237),
                     btn_l, marginTop, 8,
                     btn_w, btn_h, ObsaRix.Utils.ColorManager.ColorWhite, ObsaRix.Utils.ColorManager.ColorBasic, string.Empty);
            ResourceFactory.py(RegisterBtn, ResourceFactory.qf(), ResourceFactory.qg(), ResourceFactory.qf());
            Grid.SetRow(RegisterBtn, 3);
            Grid.SetColumn(RegisterBtn, 0);
            _main.Children.Add(RegisterBtn);
            RegisterBtn.Visibility = Visibility.Collapsed;
            RegisterBtn.IsEnabled = false;
            // The footer holds a FlowDocument with text and two hyperlinks. PageWidth is set to
            // the button width so the paragraph wraps inside 250 units, and vertical scrolling
            // appears only if the text overflows the 40-unit height.
            StackPanel footer = new()
            {
                Width = btn_w,
                Height = btn_h,
                Margin = new Thickness(0, LeftRightPanmal + 10, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            FlowDocument flowDocument = new()
            {
                TextAlignment = TextAlignment.Left
            };
            flowDocument.PagePadding = new Thickness(0);
            flowDocument.FontSize = 12;
            flowDocument.LineHeight = 17;
            flowDocument.PageWidth = btn_w;
            Paragraph paragraph = new()
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                FontWeight = FontWeights.Bold
            };
            paragraph.Inlines.Add(new Run(ResourceStrings.aac(-1623160216)));
            paragraph.Foreground = ResourceFactory.qe();
            // TextDecorations is set to null to remove the default underline; the link target
            // comes from ResourceStrings.
            Hyperlink hyperlink1 = new(new Run(ResourceStrings.aac(-1623160207)))
            {
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ObsaRix.Utils.ColorManager.ColorBasic)!,
                TextDecorations = null!,
                NavigateUri = new Uri(ResourceStrings.aac(-1623160166))
            };
            hyperlink1.RequestNavigate += Hyperlink_RequestNavigate_1;
            paragraph.Inlines.Add(hyperlink1);
            paragraph.Inlines.Add(new Run(ResourceStrings.aac(-1623160097)));
            Hyperlink hyperlink2 = new(new Run(ResourceStrings.aac(-1623160086)))
            {
                Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ObsaRix.Utils.ColorManager.ColorBasic)!,
                TextDecorations = null!,
                NavigateUri = new Uri(ResourceStrings.aac(-1623160079))
            };
            hyperlink2.RequestNavigate += Hyperlink_RequestNavigate_2;
            paragraph.Inlines.Add(hyperlink2);
            flowDocument.Blocks.Add(paragraph);
            FlowDocumentScrollViewer viewer = new()
            {
                Document = flowDocument,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0),
                Margin = new Thickness(0)
            };
            footer.Children.Add(viewer);
            Grid.SetRow(footer, 4);
            Grid.SetColumn(footer, 0);
            _main.Children.Add(footer);
            return _main;
        }
        /// <summary>
        /// A WPF Hyperlink outside a navigation host does not open its target by itself. This
        /// handler starts the URI through the operating system shell and marks the event handled so
        /// no further navigation is attempted.
        /// </summary>
        private static void Hyperlink_RequestNavigate_1(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private static void Hyperlink_RequestNavigate_2(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        /// <summary>
        /// Builds a two-row grid: the phone input on row 0, and on row 1 a horizontal StackPanel
        /// holding the code input and the get-code button. The controls are returned through out
        /// parameters into loginTextBox, phonecodeTextBox and BtnGetPhoneCode.
        /// </summary>
        private Grid CreateLoginGrid()
        {
            Grid _main = new()
            {
                Width = contentWidth,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, LeftRightPanmal + 30, 0, 0)
            };
            for (int i = 0; i < 2; i++)
            {
                RowDefinition _rowDefinition = new()
                {
                    Height = GridLength.Auto
                };
                _main.RowDefinitions.Add(_rowDefinition);
            }
            ColumnDefinition _columnDefinition = new()
            {
                Width = GridLength.Auto
            };
            _main.ColumnDefinitions.Add(_columnDefinition);
            double iW1, iH1;
            // 250 - 5 = 245 units wide and 40 high, used for both the phone input and the row-1
            // StackPanel.
            iW1 = contentWidth - 5;
            iH1 = 40;
            marginLeft = 0;
            marginTop = 0;
            var border1 = formMaker.CreateIconInput(ResourceStrings.aac(-1623161548), LeftRightPanmal, 8,
                     marginLeft, marginTop, iW1, iH1, out loginTextBox);
            SetupInputStyles(border1, loginTextBox);
            // The telephone InputScope only hints at which keyboard to show; TextChanged_UserName
            // does the actual filtering to digits.
            loginTextBox.InputScope = new InputScope()
            {
                Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) }
            };
            SetPlaceholder(loginTextBox, ResourceStrings.aac(-1623160820));
            loginTextBox.TextChanged += TextChanged_UserName;
            Grid.SetRow(border1, 0);
            Grid.SetColumn(border1, 0);
            _main.Children.Add(border1);
            double iW2, iH2;
            iW2 = 120;
            marginTop = 15;
            StackPanel main2 = new()
            {
                Width = iW1,
                Height = iH1,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(marginLeft, marginTop, 0, 0)
            };
            // The code input gets 250 - 120 - 20 / 2 = 120 units; with the 10-unit gap and the
            // 112-unit button below, the row uses 242 of the StackPanel's 245.
            iW2 = contentWidth - iW2 - (LeftRightPanmal / 2);
            marginTop = 0;
            iH2 = 40;
            var border2 = formMaker.CreateIconInput(ResourceStrings.aac(-1623161505), LeftRightPanmal, 8,
                     marginLeft, marginTop, iW2, iH2, out phonecodeTextBox);
            SetupInputStyles(border2, phonecodeTextBox);
            phonecodeTextBox.InputScope = new InputScope()
            {
                Names = { new InputScopeName(InputScopeNameValue.Number) }
            };
            SetPlaceholder(phonecodeTextBox, ResourceStrings.aac(-1623161503));
            phonecodeTextBox.TextChanged += TextChanged_UserName;
            // The code box starts disabled, so a code can be typed only after something enables
            // it.
            phonecodeTextBox.IsEnabled = false;
            main2.Children.Add(border2);
            iW2 = 120;
            // 120 - 8 = 112 units for the get-code button, offset 10 units (LeftRightPanmal / 2)
            // from the code input.
            iW2 = iW2 - 8;
            marginLeft = LeftRightPanmal / 2;
            marginTop = 0;
            BtnGetPhoneCode = formMaker.CreateBtn(14, ResourceStrings.aac(-1623160815),
                     marginLeft, marginTop, 8,
                     iW2, iH2, ObsaRix.Utils.ColorManager.Color999, string.Empty, ObsaRix.Utils.ColorManager.ColorBorder);
            ResourceFactory.py(BtnGetPhoneCode, ResourceFactory.pz(), ResourceFactory.qf(), ResourceFactory.qc());
            main2.Children.Add(BtnGetPhoneCode);
            Grid.SetRow(main2, 1);
            Grid.SetColumn(main2, 0);
            _main.Children.Add(main2);
            return _main;
        }

        /// <summary>
        /// 使用样式2：深色输入框背景+分离的图标和输入框
        /// </summary>
        /// <param name="iconBorder"></param>
        /// <param name="inputBox"></param>
        private static void SetupInputStyles(Border iconBorder, Control inputBox)
        {
            // 设置输入框及其容器的样式
            iconBorder.Background = ResourceFactory.pz();
            iconBorder.BorderBrush = ResourceFactory.qc();   // 基础边框颜色

            // 设置输入框文字颜色
            inputBox.Background = System.Windows.Media.Brushes.Transparent;
            inputBox.Foreground = ResourceFactory.qd();  // 提高文字对比度

            // 设置输入框内置光标颜色
            if (inputBox is TextBox tb)
            {
                tb.CaretBrush = ResourceFactory.qf();
            }
            if (inputBox is PasswordBox pb)
            {
                pb.CaretBrush = ResourceFactory.qf();
            }

            // 设置占位符文本样式
            if (iconBorder.Child is Panel panel)
            {
                // Looks only one level down: Grid children directly inside the border's panel, and
                // TextBlocks directly inside those grids. A placeholder nested deeper keeps its
                // default style.
                foreach (var child in panel.Children)
                {
                    if (child is Grid grid)
                    {
                        foreach (var gridChild in grid.Children)
                        {
                            if (gridChild is TextBlock placeholder)
                            {
                                placeholder.Foreground = ResourceFactory.qe();  // 占位符文本颜色
                                // 确保占位符在输入框上层且不影响输入
                                Panel.SetZIndex(placeholder, Panel.GetZIndex(inputBox) + 1);
                                placeholder.IsHitTestVisible = false;  // 确保占位符不拦截点击事件
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Builds a two-row grid with the password input and the confirm-password input. The
        /// PasswordBoxes are returned into RegisterPwd and RegisterPwd2, which
        /// RegisterBtn_ClickEvent reads.
        /// </summary>
        private Grid CreateRegisterGrid()
        {
            Grid _main = new()
            {
                Width = contentWidth,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, LeftRightPanmal + 30, 0, 0)
            };
            for (int i = 0; i < 2; i++)
            {
                RowDefinition _rowDefinition = new()
                {
                    Height = GridLength.Auto
                };
                _main.RowDefinitions.Add(_rowDefinition);
            }
            ColumnDefinition _columnDefinition = new()
            {
                Width = GridLength.Auto
            };
            _main.ColumnDefinitions.Add(_columnDefinition);
            double iW1, iH1;
            iW1 = contentWidth - 5;
            iH1 = 40;
            marginLeft = 0;
            marginTop = 0;
            // marginTop is still 0 here and is set to 15 only for the second input, which puts the
            // gap between the two rows.
            var border1 = formMaker.CreateIconPwdInput(ResourceStrings.aac(-1623161505), ResourceStrings.aac(-1623161488), LeftRightPanmal, 8,
                     marginLeft, marginTop, iW1, iH1, out RegisterPwd);
            SetupInputStyles(border1, RegisterPwd);
            Grid.SetRow(border1, 0);
            Grid.SetColumn(border1, 0);
            _main.Children.Add(border1);
            marginTop = 15;
            var border2 = formMaker.CreateIconPwdInput(ResourceStrings.aac(-1623161505), ResourceStrings.aac(-1623161465), LeftRightPanmal, 8,
                     marginLeft, marginTop, iW1, iH1, out RegisterPwd2);
            SetupInputStyles(border2, RegisterPwd2);
            Grid.SetRow(border2, 1);
            Grid.SetColumn(border2, 0);
            _main.Children.Add(border2);
            return _main;
        }
        /// <summary>
        /// Removes every non-digit character from the phone and code boxes as text arrives.
        /// Assigning the filtered text raises TextChanged again, but the second pass sees only
        /// digits and skips the block, so the handler does not loop.
        /// </summary>
        private void TextChanged_UserName(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // 如果文本不为空且不全是数字
                if (!string.IsNullOrEmpty(textBox.Text) && !textBox.Text.All(char.IsDigit))
                {
                    int caretIndex = textBox.CaretIndex;

                    // 如果检测到非数字字符，则过滤掉它们
                    string filteredText = new string(textBox.Text.Where(char.IsDigit).ToArray());

                    // 更新文本框内容为过滤后的文本
                    if (textBox.Text != filteredText)
                    {
                        textBox.Text = filteredText;
                        // The caret is clamped to the new length: with the caret at 5 in "138a5",
                        // it moves to 4, the end of "1385".
                        textBox.CaretIndex = Math.Min(caretIndex, filteredText.Length);
                    }
                }
            }
        }
        /// <summary>
        /// Every control here is created by init_Style, so this must run after it.
        /// </summary>
        private void init_Event()
        {
            LoginBtn.Click += LoginBtn_ClickEvent;
            RegisterBtn.Click += RegisterBtn_ClickEvent;
            BtnGetPhoneCode.Click += BtnGetPhoneCode_ClickEvent;
            loginTextBox.KeyDown += LoginTextBox_KeyDown;
            phonecodeTextBox.KeyDown += PhoneCodeTextBox_KeyDown;
            RegisterPwd.KeyDown += RegisterPwd_KeyDown;
            RegisterPwd2.KeyDown += RegisterPwd2_KeyDown;
        }
        /// <summary>
        /// Validates the two passwords in a fixed order: first empty, then empty confirm, then
        /// mismatch, then length, then pattern. Each failure shows a message, focuses the relevant
        /// box and stops. On success it stores a local admin user named after the phone number,
        /// then updates the token and VIP info from the last login.
        /// </summary>
        private void RegisterBtn_ClickEvent(object sender, RoutedEventArgs e)
        {
            string pwd = RegisterPwd.Password;
            string pwd2 = RegisterPwd2.Password;
            string username = InputValue(loginTextBox, ResourceStrings.aac(-1623160820));
            if (string.IsNullOrWhiteSpace(pwd))
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161488), ResourceStrings.aac(-1623160364));
                RegisterPwd.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd2))
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161430), ResourceStrings.aac(-1623160364));
                RegisterPwd2.Focus();
                return;
            }
            if (pwd != pwd2)
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161415), ResourceStrings.aac(-1623160364));
                RegisterPwd2.Focus();
                return;
            }
            // The length must be 6 to 20 inclusive; "abc12" (5) and a 21-character password are
            // both rejected.
            if (pwd.Length < 6 || pwd.Length > 20)
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161402), ResourceStrings.aac(-1623160364));
                RegisterPwd.Focus();
                return;
            }
            // The pattern comes from ResourceStrings; a non-matching password stops here, before
            // anything is hashed or stored.
            if (!Regex.IsMatch(pwd, ResourceStrings.aac(-1623161375)))
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161856), ResourceStrings.aac(-1623160364));
                RegisterPwd.Focus();
                return;
            }
            try
            {
                // Only the result of JiaMi.Pwd goes into the user record; the plain password is
                // not stored.
                CalteTra.Utils.JiaMi jiaMi = new();
                string pwdHash = jiaMi.Pwd(pwd);
                // The token is random, so it cannot be worked out from the phone number and password.
                string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                // Sixteen random bytes give a 32-character hex token. The new user is stored with
                // ui_permission_id 1 and the phone number as its name.
                CalteTra.Model.UserInfoModel adminUser = new()
                {
                    ui_name = username,
                    ui_token = token,
                    ui_pwd = pwdHash,
                    ui_permission_id = 1
                };
                // Add returning 0 or less is treated as a failed insert. UpdateTokenAndVipInfo
                // returning 0 is treated as a failed update, which is logged as a login error.
                if (userInfoBll.Add(adminUser) > 0)
                {
                    // 更新用户表，更新token+file
                    int rrr = systemInfoBll.UpdateTokenAndVipInfo(username,
                        loginUser.ui_Token,
                        loginUser.ui_vip_start_time,
                        loginUser.ui_vip_end_time,
                        serverTime);
                    if (rrr == 0)
                    {
                        CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623160032), CalteTra.Model.LogType.LoginErr);
                        ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623159985), ResourceStrings.aac(-1623160364));
                    }
                    else
                    {
                        ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161819), ResourceStrings.aac(-1623160386));
                        // Starts a new one-second timer whose Tick goes to RedirectTimer_Tick. The
                        // timer is a local variable, so only that handler can stop it.
                        System.Windows.Threading.DispatcherTimer redirectTimer = new System.Windows.Threading.DispatcherTimer()
                        {
                            Interval = TimeSpan.FromSeconds(1)
                        };
                        redirectTimer.Tick += RedirectTimer_Tick;
                        redirectTimer.Start();
                    }
                }
                else
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161802), ResourceStrings.aac(-1623160364));
                }
            }
            catch (Exception ex)
            {
                // Any exception from hashing or the database writes the message to an error file
                // through SaveStartError and shows a generic failure popup instead of propagating.
                SaveStartError(ResourceStrings.aac(-1623161773) + ex.Message, ResourceStrings.aac(-1623161730));
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623161716), ResourceStrings.aac(-1623160364));
            }
        }
        /// <summary>
        /// Runs the whole login as async void on the UI thread. It validates the phone and code,
        /// posts the code login, then collects machine info and posts device registration. After
        /// that it either switches to register mode, because there is no local admin, or updates
        /// the stored token and opens the main window. Every return inside try still passes through
        /// finally, which restores LoginBtn.
        /// </summary>
        private async void Login_btn_click()
        {
            // Disables LoginBtn and shows a spinner so repeated clicks or Enter presses can't
            // start a second request while one is running.
            SetButtonState(LoginBtn, true, ResourceStrings.aac(-1623160753));
            try
            {
                // InputValue treats the placeholder text as empty, so an untouched box fails the
                // first check.
                string username = InputValue(loginTextBox, ResourceStrings.aac(-1623160820));
                string uPhoneCode = phonecodeTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(username))
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160820), ResourceStrings.aac(-1623160364));
                    loginTextBox.Focus();
                    return;
                }
                if (!new CalteTra.Utils.StringManage().IsPhone(username))
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160800), ResourceStrings.aac(-1623160364));
                    loginTextBox.Focus();
                    return;
                }
                if (string.IsNullOrWhiteSpace(uPhoneCode))
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160740), ResourceStrings.aac(-1623160364));
                    phonecodeTextBox.Focus();
                    return;
                }
                if (!new CalteTra.Utils.StringManage().IsPhoneCode(uPhoneCode))
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160735), ResourceStrings.aac(-1623160364));
                    phonecodeTextBox.Focus();
                    return;
                }
                // A fresh SystemInfoModel is created only to read its Version, which is sent in
                // PhoneModel and wpf_version.
                CalteTra.Model.SystemInfoModel AppInfo = new();
                //发送登录验证码
                CalteTra.Model.PhoneCodeLoginReqeust pp = new()
                {
                    Act = ResourceStrings.aac(-1623160692),
                    Phone = username,
                    Code = uPhoneCode,
                    PhoneModel = ResourceStrings.aac(-1623160680) + AppInfo.Version
                };
                var loginParam2 = Newtonsoft.Json.JsonConvert.SerializeObject(pp);
                string getLoginRes2 = await apiHelper.PostStringAsync(ResourceStrings.aac(-1623160682), loginParam2);
                // The reply body is deserialized twice: first to a string, because the server
                // returns JSON text encoded as a JSON string, then that text into the response
                // model. A body that is not in this shape throws and ends in the outer catch.
                CalteTra.Model.JsonDetailResponse<CalteTra.Model.ObsaRixUserInfoModel>? loginResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CalteTra.Model.JsonDetailResponse<CalteTra.Model.ObsaRixUserInfoModel>>(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(getLoginRes2)!)!;
                if (loginResponse.Status == CalteTra.Model.ApiStatusCode.Status_Success)
                {
                    // 获取登录数据成功以后，再进行校验登录设备是否成功
                    loginUser = loginResponse.obj!;
                    string windowVersion = string.Empty;
                    string memory = string.Empty;
                    string cpu = string.Empty;
                    string macAddr = string.Empty;
                    // Machine info is best effort: a failure is logged, and the fields still empty
                    // are sent as empty strings rather than stopping the login.
                    try
                    {
                        windowVersion = ObsaRix.Utils.SystemInfoUtil.GetOsInfo();
                        memory = ObsaRix.Utils.SystemInfoUtil.GetMemoryInfo().ToString();
                        cpu = ObsaRix.Utils.SystemInfoUtil.GetCpuInfo();
                        macAddr = ObsaRix.Utils.SystemInfoUtil.GetMacAddress();
                    }
                    catch (Exception ex)
                    {
                        CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623160647) + ex.Message, CalteTra.Model.LogType.UpdateInfo);
                    }
                    //注册设备
                    CalteTra.Model.RegComputerRequest regISS = new()
                    {
                        Act = ResourceStrings.aac(-1623160612),
                        Token = loginUser.ui_Token,
                        windows_version = windowVersion,
                        wpf_version = AppInfo.Version,
                        cpu = cpu,
                        memory = memory,
                        mac_addr = macAddr
                    };
                    // If no MAC address was obtained, the phone number is sent in its place so
                    // mac_addr is never empty.
                    if (string.IsNullOrEmpty(regISS.mac_addr))
                    {
                        regISS.mac_addr = username;
                    }
                    var regIssParam = Newtonsoft.Json.JsonConvert.SerializeObject(regISS);
                    // The token is replaced with "***" in the logged copy only; regIssParam is
                    // sent unchanged.
                    string regIssLog = string.IsNullOrEmpty(regISS.Token) ? regIssParam : regIssParam.Replace(regISS.Token, "***");
                    CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623160601) + regIssLog, CalteTra.Model.LogType.JsonData);
                    string regIssRes = await apiHelper.PostStringAsync(ResourceStrings.aac(-1623160054), regIssParam);
                    CalteTra.Model.JsonDetailResponse<CalteTra.Model.RegComputerModel>? regisIssObj = Newtonsoft.Json.JsonConvert.DeserializeObject<CalteTra.Model.JsonDetailResponse<CalteTra.Model.RegComputerModel>>(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(regIssRes)!)!;
                    // SysDate is parsed with a fixed format and the invariant culture before
                    // Status is checked. A value that does not match that format throws
                    // FormatException, which leads to the generic login-failure popup.
                    serverTime = regisIssObj.SysDate;
                    // 解析字符串为DateTime

                    DateTime apiDateTime = DateTime.ParseExact(
                        serverTime,
                        ResourceStrings.aac(-1623160040),
                        System.Globalization.CultureInfo.InvariantCulture);

                    // Re-formatted with the same format string that SaveStartError uses for its
                    // timestamps, and kept in serverTime for the database update.
                    serverTime = apiDateTime.ToString(ResourceStrings.aac(-1623153561));
                    if (regisIssObj.Status == CalteTra.Model.ApiStatusCode.Status_Success)
                    {
                        // A missing local admin means first use on this machine. The form switches
                        // to password setup, and RegisterBtn_ClickEvent finishes the process later
                        // using loginUser and serverTime.
                        CalteTra.Model.UserInfoModel? adminUserModel = userInfoBll.GetAdminModel();
                        if (adminUserModel == null)
                        {
                            ShowRegisterMode();
                            return;
                        }
                        else
                        {
                            // 更新用户表，更新token+file
                            int rrr = systemInfoBll.UpdateTokenAndVipInfo(username,
                                loginUser.ui_Token,
                                loginUser.ui_vip_start_time,
                                loginUser.ui_vip_end_time,
                                serverTime);
                            if (rrr == 0)
                            {
                                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623160032), CalteTra.Model.LogType.LoginErr);
                                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623159985), ResourceStrings.aac(-1623160364));
                            }
                            else
                            {
                                // On success this window closes, and the finally block still runs
                                // on the closed window's button.
                                SetLoginInformation();
                            }
                            return;
                        }
                    }
                    else
                    {
                        ObsaRix.View.PopupHelper.ShowMessage(Grid_main, regisIssObj.Message!, ResourceStrings.aac(-1623160364));
                        return;
                    }
                }
                else
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, loginResponse.Message!, ResourceStrings.aac(-1623160364));
                    return;
                }
            }
            catch (Exception ex)
            {
                //登录失败
                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623159984) + ex.Message, CalteTra.Model.LogType.LoginErr);
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623159939), ResourceStrings.aac(-1623160364));
            }
            finally
            {
                // Runs on every exit from try, including validation returns and caught exceptions,
                // so LoginBtn is never left in the loading state.
                SetButtonState(LoginBtn, false, ResourceStrings.aac(-1623159906));
            }
        }
        /// <summary>
        /// Puts the get-code button into the loading state, validates the phone number, and awaits
        /// the request. Each validation failure restores the button before returning.
        /// </summary>
        private async void BtnGetPhoneCode_ClickEvent(object sender, RoutedEventArgs e)
        {
            SetButtonState(BtnGetPhoneCode, true, ResourceStrings.aac(-1623160321));
            var usernameText = InputValue(loginTextBox, ResourceStrings.aac(-1623160820));
            if (string.IsNullOrWhiteSpace(usernameText))
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160820), ResourceStrings.aac(-1623160364));
                loginTextBox.Focus();
                SetButtonState(BtnGetPhoneCode, false, ResourceStrings.aac(-1623160815));
                return;
            }
            // This uses the local length-and-number check, while Login_btn_click uses
            // StringManage.IsPhone, so a number can pass here and still be rejected at login.
            if (!IsMobiles(usernameText))
            {
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623160800), ResourceStrings.aac(-1623160364));
                loginTextBox.Focus();
                SetButtonState(BtnGetPhoneCode, false, ResourceStrings.aac(-1623160815));
                return;
            }
            await delayGetPhoneCode(usernameText);
        }
        /// <summary>
        /// Accepts exactly 11 characters that parse as a long: "13800138000" passes, while
        /// "1380013800" (10 characters) and "1380013800a" fail.
        /// </summary>
        private bool IsMobiles(string cellphone)
        {
            if (cellphone.Length != 11)
            {
                return false;
            }
            long r;
            return long.TryParse(cellphone, out r);
        }
        /// <summary>
        /// Posts the phone number to request a code, using the same double deserialization as
        /// login. On a failed status or an exception it shows the message and calls Timer_TimeOut
        /// to restore the button; on success the button stays in the loading state.
        /// </summary>
        private async System.Threading.Tasks.Task delayGetPhoneCode(string usernameText)
        {
            try
            {
                //发送验证码
                string phoneParam = Newtonsoft.Json.JsonConvert.SerializeObject(new CalteTra.Model.GetPhoneCodeRequest
                {
                    Phone = usernameText
                });
                string getPhoneRes = await apiHelper.PostStringAsync(ResourceStrings.aac(-1623159893), phoneParam);
                CalteTra.Model.JsonDetailResponse<object>? phoneResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CalteTra.Model.JsonDetailResponse<object>>(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(getPhoneRes)!)!;
                if (phoneResponse.Status != CalteTra.Model.ApiStatusCode.Status_Success)
                {
                    ObsaRix.View.PopupHelper.ShowMessage(Grid_main, phoneResponse.Message!, ResourceStrings.aac(-1623160364));
                    Timer_TimeOut();
                    return;
                }
                // Runs ShowPwdPanelDetailLogin synchronously on the UI thread once the post has
                // returned without throwing and the reply reports success.
                Dispatcher.Invoke(() =>
                {
                    ShowPwdPanelDetailLogin();
                });
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to the error file,
                // while the user sees only a generic message.
                SaveStartError(ex.ToString(), ResourceStrings.aac(-1623159880));
                ObsaRix.View.PopupHelper.ShowMessage(Grid_main, ResourceStrings.aac(-1623159868), ResourceStrings.aac(-1623160364));
                Timer_TimeOut();
            }
        }
        /// <summary>
        /// Login_btn_click is async void, so this returns at its first await and exceptions are
        /// handled inside it.
        /// </summary>
        private void LoginBtn_ClickEvent(object sender, System.Windows.RoutedEventArgs e)
        {
            Login_btn_click();
        }
        /// <summary>
        /// Writes the placeholder into Text itself in the hint colour. GotFocus clears it only when
        /// Text still equals the placeholder exactly, and LostFocus restores it when the box is
        /// left empty. Readers must use InputValue to avoid treating the hint as input.
        /// </summary>
        private void SetPlaceholder(System.Windows.Controls.TextBox textBox, string placeholder)
        {
            textBox.Text = placeholder;
            textBox.Foreground = ResourceFactory.qe();
            textBox.GotFocus += (s, args) =>
            {
                if (textBox.Text == placeholder)
                {
                    textBox.Text = string.Empty;
                    textBox.Foreground = ObsaRix.Utils.ThemeUtil.LabelForegroundBrush();
                }
            };
            textBox.LostFocus += (s, args) =>
            {
                if (string.IsNullOrEmpty(textBox.Text))
                {
                    textBox.Text = placeholder;
                    textBox.Foreground = ResourceFactory.qe();
                }
            };
        }
        /// <summary>
        /// If loginTextBox still shows its placeholder, this returns ""; otherwise it returns the
        /// typed text unchanged, without trimming.
        /// </summary>
        private string InputValue(System.Windows.Controls.TextBox textBox, string valu)
        {
            return textBox?.Text == valu ? string.Empty : textBox!.Text;
        }
        /// <summary>
        /// Appends a framed entry to a per-type, date-named file in a folder under the base
        /// directory. An empty message writes nothing, and any I/O failure is shown in a dialog
        /// instead of being thrown.
        /// </summary>
        private void SaveStartError(string exStr, string InfoType)
        {
            if (exStr == string.Empty)
            {
                return;
            }
            try
            {
                //2. 将错误日志写入到文件中
                string errFileDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623161687));
                // CreateDirectory is called only when the folder is missing; the writer below
                // opens in append mode, so entries from one day accumulate in one file.
                if (!System.IO.Directory.Exists(errFileDir))
                {
                    System.IO.Directory.CreateDirectory(errFileDir);//不存在则创建
                }
                //3.生成文件名，带日期  
                string fileName = InfoType + ResourceStrings.aac(-1623161690) + DateTime.Now.ToString(ResourceStrings.aac(-1623161666)) + ResourceStrings.aac(-1623159354);
                using System.IO.StreamWriter sw = new(
                                                System.IO.Path.Combine(
                                                            errFileDir,
                                                            fileName
                                                        )
                                                    , true
                                                );
                // The using declaration disposes the writer at the end of the try block, which
                // flushes these lines to disk.
                sw.WriteLine(ResourceStrings.aac(-1623161649));
                sw.WriteLine(ResourceStrings.aac(-1623161608) + DateTime.Now.ToString(ResourceStrings.aac(-1623153561)));
                sw.WriteLine(ResourceStrings.aac(-1623161079) + exStr);
                sw.WriteLine(ResourceStrings.aac(-1623161649));
                sw.WriteLine();
            }
            catch (Exception ex)
            {
                // Errors while writing the log are reported to the user, not rethrown, so a
                // logging failure doesn't mask the original error path.
                ObsaRix.Utils.DarkMessageBox.Show(ResourceStrings.aac(-1623161058) + ex.Message, ResourceStrings.aac(-1623161049), MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// Reuses the application's main window if it is already a MainWindow3; otherwise it
        /// creates one and makes it the main window before this window closes. The main window is
        /// shown before Close runs so the application still has an open main window.
        /// </summary>
        private void SetLoginInformation()
        {
            // 1. 尝试获取当前的主窗口
            MainWindow3? somemainwindow = System.Windows.Application.Current.MainWindow as MainWindow3;
            // 2. 检查获取到的窗口是否真的是 MainWindow3 类型的实例
            if (somemainwindow == null)
            {
                // 3. 如果不是或者为 null，则创建一个新的 MainWindow3 实例
                somemainwindow = new MainWindow3();
                // 将这个新创建的窗口设置为应用程序的新主窗口
                System.Windows.Application.Current.MainWindow = somemainwindow;
            }
            // 4. 显示主窗口
            somemainwindow.Show();
            // The VipPurchaseWindow is created only after this window has closed and only when
            // openNextWindow was set to true, and it is passed to WindowPlacement.mn together with
            // the main window.
            somemainwindow.Activate();
            // 5. 关闭当前登录窗口
            this.Close();
            // 6. 如果需要显示额外的窗口，则在主窗口上打开
            if (GetOpenNextWindow())
            {
                WindowPlacement.mn(new VipPurchaseWindow(), somemainwindow);
            }
        }
        /// <summary>
        /// In the loading state the button is disabled and its content is replaced by a spinning
        /// dashed ring plus text in the button's foreground brush. The normal state re-enables it
        /// and sets the content back to plain text, which drops the spinner.
        /// </summary>
        private void SetButtonState(System.Windows.Controls.Button button, bool isLoading, string text)
        {
            if (isLoading)
            {
                button!.IsEnabled = false;
                // 创建仅包含加载动画和文本的简化容器
                var content = new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                var fgColor = button.Foreground;
                // The white fallback applies only when Foreground is null, so the spinner and text
                // always have a brush.
                fgColor ??= System.Windows.Media.Brushes.White; // 设置为白色
                // 简洁的圆形旋转动画
                System.Windows.Media.Brush greenBrush = fgColor;
                var loading = new System.Windows.Shapes.Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Stroke = greenBrush,
                    StrokeThickness = 2,
                    StrokeDashArray =
                    [
                        3,
                        1
                    ],
                    Margin = new Thickness(0, 0, 8, 0)
                };

                // 添加旋转动画
                var rotateTransform = new System.Windows.Media.RotateTransform(0);
                loading.RenderTransform = rotateTransform;
                // A 0.5, 0.5 origin rotates the ring about its own centre instead of its top-left
                // corner.
                loading.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // One full turn per second, repeated until the content is replaced.
                var animation = new System.Windows.Media.Animation.DoubleAnimation(0,
                    360,
                    new Duration(TimeSpan.FromSeconds(1)))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                };
                rotateTransform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animation);
                content.Children.Add(loading);
                var textBlock = new System.Windows.Controls.TextBlock
                {
                    Text = text,
                    Foreground = greenBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                content.Children.Add(textBlock);
                // 设置按钮内容
                button.Content = content;
            }
            else
            {
                // The text passed here becomes the whole content, so callers restore the label by
                // passing the original string.
                button!.IsEnabled = true;
                button!.Content = text;
            }
        }
        /// <summary>
        /// Swaps the login form and button for the register form and button in the same grid cells.
        /// RegisterBtn becomes the only enabled action button, and the phone number in loginTextBox
        /// is kept for use as the new user name.
        /// </summary>
        public void ShowRegisterMode()
        {
            loginGrid.Visibility = Visibility.Collapsed;
            registerGrid.Visibility = Visibility.Visible;
            LoginBtn.Visibility = Visibility.Collapsed;
            LoginBtn.IsEnabled = false;
            RegisterBtn.Visibility = Visibility.Visible;
            RegisterBtn.IsEnabled = true;
        }
        /// <summary>
        /// Enter in either login box runs the same path as clicking LoginBtn, including its
        /// validation.
        /// </summary>
        private void LoginTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login_btn_click();
            }
        }
        private void PhoneCodeTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Login_btn_click();
            }
        }
        private void RegisterPwd_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // RegisterBtn_ClickEvent never reads sender or args, so passing null from the
                // Enter handlers is accepted.
                RegisterBtn_ClickEvent(null!, null!);
            }
        }
        private void RegisterPwd2_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                RegisterBtn_ClickEvent(null!, null!);
            }
        }
    }
}
