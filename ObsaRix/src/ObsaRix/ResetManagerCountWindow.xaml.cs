/*
 * Builds, entirely in code, a small centred window with an account box, a password box and one
 * button, and uses it to reset the manager account stored in a database file under the Website
 * folder next to the executable. The constructor opens the data helper on that path and wraps it
 * in UserInfoBLL before the layout exists, so the business object is ready by the time a click can
 * reach it. CreateUI lays out a three-row grid and wires the button to ApiResetCount.
 * ApiResetCount validates both inputs, hashes the password, creates a random token and passes all
 * three to ResetManagerCount, then reports the outcome in a message box.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// ResetManagerCountWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ResetManagerCountWindow : Window
    {
        /// <summary>
        /// Layout scratch values, used first as the grid's margin and then as the button's margin;
        /// CreateUI assigns them before each use, so their starting values have no effect.
        /// </summary>
        double left = 0;
        double right = 0;
        double top = 0;

        /// <summary>
        /// Window size; FormHeight is recomputed in CreateUI before the window is sized, and being
        /// static, the recomputed value is shared by every instance.
        /// </summary>
        static double FormWidth = 200;
        static double FormHeight = 600;

        /// <summary>
        /// w is the usable row width (FormWidth minus both margins) and h is the fixed height of
        /// every label and text box.
        /// </summary>
        double w = 0, h = 0;

        static double MenuIconHeight = (FormWidth - Margin * 2) / 3 * 0.4;

        static double MenuTitleHeight = 32;

        static double MenuProgreedHeight = 5;

        double bottom = 0;
        /// <summary>
        /// Per-control width and height worked out while each row is built; sw switches between the
        /// label width and the remaining width.
        /// </summary>
        double sw = 0,
        sh = 0;
        /// <summary>
        /// Input and button heights feed the window height, LeftWordWidth is the label column
        /// width, and Margin is the padding taken from both sides of FormWidth.
        /// </summary>
        static double InputHeight = 38;
        static double BtnHeight = 38;

        static double LeftWordWidth = 50;
        static double Margin = 20;
        static double MarginTop = 8;

        /// <summary>
        /// Created in the constructor; only ApiResetCount uses it, to write the reset.
        /// </summary>
        UserInfoBLL mUserInfoBLL;

        private string ColorBasic = "#00a0e9";

        private string ColorFolder = "#ffca28";
        private string ColorFolderBorder = "#ffa000";

        private string ColorWhite = "#ffffff";

        private string ColorBlack = "#000000";

        private string Color666 = "#666666";

        private string Color999 = "#999999";

        private string ColorF2 = "#f2f2f2";

        private string ColorCCC = "#cccccc";

        /// <summary>
        /// Kept as fields because ApiResetCount reads their Text after CreateUI has created them.
        /// </summary>
        TextBox mTextBlock_NameInput;

        TextBox mTextBlock_PwdInput;

        string WebSitePath = "";

        string DbPath = "";

        public ResetManagerCountWindow()
        {
            // The database path is the application base directory plus Website plus the file name,
            // for example <base>\Website\ObsaRix.db; the last part is appended with a literal
            // backslash.
            WebSitePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");

            DbPath = WebSitePath + "\\ObsaRix.db";

            var ydModel = new DataHelper20251029(DbPath);

            mUserInfoBLL = new UserInfoBLL(ydModel);

            // InitializeComponent loads the XAML part first; CreateUI then sets this.Content to
            // its own grid, replacing whatever content the XAML supplied.
            InitializeComponent();

            CreateUI();
        }

        void CreateUI()
        {
            // Height is the sum of the vertical parts, with Margin counted at top and bottom: 20 +
            // 38 + 8 + 38 + 8 + 38 + 20 = 170.
            FormHeight = Margin + InputHeight + MarginTop + InputHeight + MarginTop + BtnHeight + Margin;

            Title = "星桥";
            Width = FormWidth;
            Height = FormHeight;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            left = 0;
            top = Margin;
            right = 0;
            bottom = 0;

            // w = 200 - 20 * 2 = 160, the width shared by a label and its text box in each row.
            w = FormWidth - Margin * 2;
            h = 28;

            // The grid sizes to its content, is centred horizontally and is pushed down from the
            // top by top = Margin.
            Grid mGrd = new Grid();
            mGrd.Width = double.NaN; // 自动
            mGrd.Height = double.NaN; // 自动
            mGrd.VerticalAlignment = VerticalAlignment.Top;
            mGrd.Margin = new Thickness(left, top, right, bottom);
            mGrd.HorizontalAlignment = HorizontalAlignment.Center;
            Grid grd = mGrd;
            this.Content = grd;

            // Three auto-sized rows hold the account row, the password row and the button; of the
            // three auto-sized columns, only columns 0 and 1 hold controls, and the button spans
            // all three.
            for (int i = 0; i < 3; i++)
            {
                RowDefinition grdRow = new RowDefinition();
                grdRow.Height = GridLength.Auto;
                grd.RowDefinitions.Add(grdRow);
            }

            for (int i = 0; i < 3; i++)
            {
                ColumnDefinition grdCol = new ColumnDefinition();
                grdCol.Width = GridLength.Auto;
                grd.ColumnDefinitions.Add(grdCol);
            }

            {
                sw = LeftWordWidth; // 左边文字宽度
                sh = InputHeight; // 右边输入框高度
                // 左边
                TextBlock mTextBlock = new TextBlock()
                {
                    Text = "账号："
                };
                mTextBlock.Width = sw;
                mTextBlock.Height = h;
                mTextBlock.TextAlignment = TextAlignment.Center;
                mTextBlock.VerticalAlignment = VerticalAlignment.Top;
                mTextBlock.FontSize = 12;
                mTextBlock.Margin = new Thickness(0, 0, 0, 0);
                mTextBlock.LineHeight = h;
                mTextBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                TextBlock tb = mTextBlock;
                Grid.SetRow(tb, 0);
                Grid.SetColumn(tb, 0);
                grd.Children.Add(tb);

                // 右边
                sw = w - sw;
                // sw now holds the box width, w - LeftWordWidth = 160 - 50 = 110, so the label and
                // the box together fill the 160-pixel row.
                mTextBlock_NameInput = new TextBox()
                {
                    Text = ""
                };
                mTextBlock_NameInput.Width = sw;
                mTextBlock_NameInput.Height = h;
                mTextBlock_NameInput.VerticalAlignment = VerticalAlignment.Top;
                mTextBlock_NameInput.FontSize = 12;
                mTextBlock_NameInput.Margin = new Thickness(0, 0, 0, 0);
                Grid.SetRow(mTextBlock_NameInput, 0);
                Grid.SetColumn(mTextBlock_NameInput, 1);
                grd.Children.Add(mTextBlock_NameInput);
            }
            {
                sw = LeftWordWidth; // 左边文字宽度
                // 左边
                TextBlock mTextBlock = new TextBlock()
                {
                    Text = "密码："
                };
                mTextBlock.Width = sw;
                mTextBlock.Height = h;
                mTextBlock.TextAlignment = TextAlignment.Center;
                mTextBlock.VerticalAlignment = VerticalAlignment.Top;
                mTextBlock.FontSize = 12;
                // The password label and box both get a 5-pixel top margin, which keeps the two
                // rows evenly spaced.
                mTextBlock.Margin = new Thickness(0, 5, 0, 0);
                mTextBlock.LineHeight = h;
                mTextBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                TextBlock tb = mTextBlock;
                Grid.SetRow(tb, 1);
                Grid.SetColumn(tb, 0);
                grd.Children.Add(tb);

                // 右边
                sw = w - sw;

                mTextBlock_PwdInput = new TextBox()
                {
                    Text = ""
                };
                mTextBlock_PwdInput.Width = sw;
                mTextBlock_PwdInput.Height = h;
                mTextBlock_PwdInput.VerticalAlignment = VerticalAlignment.Top;
                mTextBlock_PwdInput.FontSize = 12;
                mTextBlock_PwdInput.Margin = new Thickness(0, 5, 0, 0);

                Grid.SetRow(mTextBlock_PwdInput, 1);
                Grid.SetColumn(mTextBlock_PwdInput, 1);
                grd.Children.Add(mTextBlock_PwdInput);
            }

            {
                // The button's left margin equals the label width and its width is w - left = 110,
                // so it lines up under the text boxes even though it spans every column; right and
                // bottom are still 0 from earlier.
                left = LeftWordWidth;
                sw = w - left;
                sh = BtnHeight;
                top = MarginTop;
                // 按钮
                Button button = new Button()
                {
                    Content = "重置管理员账号"
                };
                button.Width = sw;
                button.Height = sh;
                button.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorWhite);
                button.Background = (Brush)new BrushConverter().ConvertFrom(ColorBasic);
                button.Margin = new Thickness(left, top, right, bottom);
                button.VerticalAlignment = VerticalAlignment.Bottom;
                button.BorderThickness = new Thickness(0, 0, 0, 0);
                button.HorizontalContentAlignment = HorizontalAlignment.Center;
                button.Template = StyleHelper.GetButtonStyle(ColorBasic, 8, 1, 8);
                button.FontSize = 12;
                Button btn = button;

                Grid.SetRow(btn, 2);
                Grid.SetColumnSpan(btn, 3); // 跨三列
                grd.Children.Add(btn);

                // Every click runs the full validation and write again.
                btn.Click += delegate (object sender, RoutedEventArgs e)
                {
                    ApiResetCount();
                };
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure with an information box: the account
        /// must be 3 to 20 ASCII letters, digits or underscores; the password must be 6 to 20
        /// characters and contain at least one letter and one digit. For example, "admin" with
        /// "abc123" passes every check, while "admin" with "abcdef" fails only the last one.
        /// </summary>
        public void ApiResetCount()
        {
            string zh = mTextBlock_NameInput.Text;
            string pwd = mTextBlock_PwdInput.Text;
            if(String.IsNullOrEmpty(zh))
            {
                MessageBox.Show("用户名不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!Regex.IsMatch(zh, @"^[a-zA-Z0-9_]{3,20}$"))
            {
                MessageBox.Show("用户名需为3-20位字母、数字或下划线", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (String.IsNullOrEmpty(pwd))
            {
                MessageBox.Show("密码不能为空", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The length check comes before the pattern, so "abc12" is rejected here before the
            // letter-and-digit rule is tried.
            if (pwd.Length < 6 || pwd.Length > 20)
            {
                MessageBox.Show("密码长度需为6-20位", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!Regex.IsMatch(pwd, @"^(?=.*[a-zA-Z])(?=.*\d).+$"))
            {
                MessageBox.Show("密码必须包含字母和数字的组合", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            JiaMi jiaMi = new JiaMi();
            // pwd is replaced by its hash here. The login token is random, so it cannot be worked
            // out from the username and password.
            pwd = jiaMi.Pwd(pwd);
            // 16 random bytes from the cryptographic generator become a 32-character uppercase
            // hexadecimal string.
            string web_index_pwd = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

            // A result of 0 is treated as failure, and the message asks the user to register an
            // account first; every other value, including a negative one, is reported as success.
            int result = mUserInfoBLL.ResetManagerCount(zh, pwd, web_index_pwd);
            if(result == 0)
            {
                MessageBox.Show("重置失败，请注册账号后再设置", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            
            MessageBox.Show("重置成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

        }



    }
}
