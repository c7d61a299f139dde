using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObsaRix.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 批量下载：每行一个磁力链接或下载地址。确认后把整份地址列表交给调用方的回调，
    /// 回调每确认一个任务报告一次已添加数。回调失败时窗口保持打开，显示错误，
    /// 再次确认会用同一份列表重新调用回调（由调用方从未确认的那一项继续）。
    /// </summary>
    public class DownloadTextImportWindow : Window
    {
        private readonly Func<string[], IProgress<int>, Task> _importAsync;
        private readonly TextBox _addressInput;
        private readonly TextBlock _statusText;
        private readonly Button _confirmButton;
        private readonly Button _cancelButton;
        private bool _isImporting;

        public DownloadTextImportWindow(Window owner, Func<string[], IProgress<int>, Task> importAsync)
        {
            _importAsync = importAsync;

            Owner = owner;
            Title = "批量下载";
            Width = 640;
            Height = 460;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x1F, 0x22));
            Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));

            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Content = grid;

            var tip = new TextBlock
            {
                Text = "每行一个磁力链接或 HTTP、HTTPS、FTP 下载地址：",
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(tip, 0);
            grid.Children.Add(tip);

            _addressInput = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(_addressInput, 1);
            grid.Children.Add(_addressInput);

            _statusText = new TextBlock
            {
                Margin = new Thickness(0, 8, 0, 8),
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x8F, 0x98)),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetRow(_statusText, 2);
            grid.Children.Add(_statusText);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _confirmButton = new Button { Content = "开始下载", Padding = new Thickness(14, 4, 14, 4) };
            _confirmButton.Click += Confirm_Click;
            _cancelButton = new Button { Content = "取消", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(8, 0, 0, 0) };
            _cancelButton.Click += (s, e) => Close();
            buttons.Children.Add(_confirmButton);
            buttons.Children.Add(_cancelButton);
            Grid.SetRow(buttons, 3);
            grid.Children.Add(buttons);

            // 添加进行中不允许关闭窗口，避免回调在窗口关闭后继续报告进度。
            Closing += (s, e) => e.Cancel = _isImporting;
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            var addresses = _addressInput.Text
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .ToArray();

            if (addresses.Length == 0)
            {
                DarkMessageBox.Show("请先输入磁力链接或下载地址。", "提示");
                _addressInput.Focus();
                return;
            }

            _isImporting = true;
            _confirmButton.IsEnabled = false;
            _cancelButton.IsEnabled = false;
            _addressInput.IsReadOnly = true;
            _statusText.Text = $"已添加 0 / {addresses.Length} 个任务";
            var progress = new Progress<int>(added => _statusText.Text = $"已添加 {added} / {addresses.Length} 个任务");

            try
            {
                await _importAsync(addresses, progress);
                _isImporting = false;
                DialogResult = true;
            }
            catch (Exception ex)
            {
                _statusText.Text = ex.Message;
                DarkMessageBox.Show("批量下载失败：" + ex.Message, "下载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isImporting = false;
                _confirmButton.IsEnabled = true;
                _cancelButton.IsEnabled = true;
                _addressInput.IsReadOnly = false;
            }
        }
    }
}
