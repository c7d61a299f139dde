/*
 * Collects an account number and a new password entered twice, checks them locally, then runs the
 * injected reset delegate on a worker thread and shows the outcome in a status line. The
 * constructor requires two delegates: func performs the reset, and a result above zero counts as
 * success; action receives the former owner window after this window closes. The isBusy and
 * isResetCompleted flags set which inputs and buttons are enabled and whether the window may
 * close, so only one submission runs at a time and none runs after a success.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;

namespace App
{
    /// <summary>
    /// ResetPasswordWindow.xaml 的交互逻辑
    /// </summary>
    public sealed partial class ResetPasswordWindow : Window
    {
        /// <summary>
        /// 带字符串int函数
        /// </summary>
        private readonly Func<string, string, string, int> func;
        private readonly Action<Window, string> action;
        private bool isBusy;
        /// <summary>
        /// Set only after a positive result; from then on the inputs and Submit stay disabled and
        /// edits no longer clear the status.
        /// </summary>
        private bool isResetCompleted;
        internal ResetPasswordWindow(Func<string, string, string, int> func, Action<Window, string> action)
        {
            this.func = func ?? throw new ArgumentNullException(nameof(func));
            this.action = action ?? throw new ArgumentNullException(nameof(action));
            InitializeComponent();
            // Keeps the window within the desktop work area.
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
            Closing += Window_Closing;
            AccountTextBox.TextChanged += InputValueChanged;
            NewPasswordBox.PasswordChanged += InputValueChanged;
            ConfirmPasswordBox.PasswordChanged += InputValueChanged;
            Loaded += (_, _) => AccountTextBox.Focus();

        }

        private static int ResetManagerCount(string username, string password, string key)
        {
            var userInfoBLL = new UserInfoBLL(new DataHelper20251029(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sys", "DB.db")));
            return userInfoBLL.ResetManagerCount(username, password, key);
        }
        /// <summary>
        /// Returns the message of the first rule that fails, or an empty string when all pass.
        /// Rules run in this order: account present; account exactly seven digits (1234567 passes,
        /// 123456 and 12345678 fail); new password accepted by ValidateNewPassword, whose own
        /// non-empty message is returned otherwise; both passwords equal.
        /// </summary>
        internal static string ValidateResetInput(string username, string newPassword, string confirmPassword)
        {
            return string.IsNullOrEmpty(username)
                ? "请输入账号"
                : !Regex.IsMatch(username, @"^\d{7}$")
                ? "账号输入有误"
                : UserInfoBLL.ValidateNewPassword(newPassword) is var adminStr && adminStr.Length != 0
                ? adminStr
                : newPassword != confirmPassword
                ? "两次密码输入不一致"
                : string.Empty;
        }

        public async void StartSubmit()
        {
            await SubmitResetAsync();
        }

        internal async Task SubmitResetAsync()
        {
            // Ignores double clicks during a reset and any submit after a success.
            if (isBusy || isResetCompleted)
            {
                return;
            }
            var username = AccountTextBox.Text;
            var password = NewPasswordBox.Password;
            var confirmPassword = ConfirmPasswordBox.Password;
            var validationMessage = ValidateResetInput(username, password, confirmPassword);
            if (validationMessage.Length > 0)
            {
                ShowStatus(validationMessage, true);
                return;
            }
            isBusy = true;
            SetBusy();
            ShowStatus("正在重置", false);
            try
            {
                // Control values were read above on the UI thread, and only the delegate runs on
                // the pool thread. A result of zero or below is a failure.
                var resultCode = await Task.Run(() => func(username, password, confirmPassword));
                if (resultCode <= 0)
                {
                    ShowStatus("账号重置失败～可查看软件设定文件夹内的日志文件查看具体原因", true);
                    return;
                }
                NewPasswordBox.Clear();
                ConfirmPasswordBox.Clear();
                isResetCompleted = true;
            }
            catch (Exception)
            {
                ShowStatus("发生错误，请稍后再试", true);
                return;
            }
            finally
            {
                // Runs on every path, including the early returns, so the form is enabled again
                // after a failure. After a success, SetBusy keeps the inputs disabled because
                // isResetCompleted is already true.
                isBusy = false;
                SetBusy();
            }
            if (isResetCompleted)
            {
                // Read before Close so that action still receives the parent window.
                var owner = Owner;
                Close();
                action(owner, "添加账户");
            }
        }

        private static void ShowSuccess(Window? owner, string message)
        {
            if (owner?.IsVisible == true)
            {
                DarkMessageBox.ShowSuccess(owner, message, "提示");
            }
            else
            {
                DarkMessageBox.ShowSuccess(message, "提示");
            }
        }

        private void InputValueChanged(object sender, RoutedEventArgs e)
        {
            if (!isBusy && !isResetCompleted)
            {
                ShowStatus(string.Empty, false);
            }
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (isBusy)
            {
                // Closing is refused while the reset runs, which matches the disabled Cancel
                // button.
                e.Cancel = true;
            }
        }
        private void ShowStatus(string message, bool isError)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = new SolidColorBrush(isError ? Color.FromRgb(248, 113, 113) : Color.FromRgb(142, 148, 160));
        }
        private void SetBusy()
        {
            AccountTextBox.IsEnabled = NewPasswordBox.IsEnabled = ConfirmPasswordBox.IsEnabled = !isBusy && !isResetCompleted;
            CancelButton.IsEnabled = !isBusy;
            SubmitButton.IsEnabled = !isBusy && !isResetCompleted;
            SubmitButton.Content = isBusy ? "重置中" : "确认";
        }
        private void ResetClick(object sender, RoutedEventArgs e)
        {
            StartSubmit();
        }
        private void CancelClick(object sender, RoutedEventArgs e)
        {
           if(!isBusy) Close();
        }
    }
}
