using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// 导入浏览器收藏夹：读出本机 Edge 或 Chrome 各资料的书签（ChromiumBookmarkReader），选一个资料
    /// 导入为网站首页的网址（BrowserBookmarkImportBLL）。导入后可直接打开本机网站查看。
    /// </summary>
    public class BrowserBookmarkImportWindow : Window
    {
        private readonly BrowserBookmarkImportBLL _bll;
        private readonly int _websitePort;
        private readonly ComboBox _browserBox;
        private readonly ComboBox _profileBox;
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _statusText;
        private readonly Button _scanButton;
        private readonly Button _importButton;
        private readonly Button _openWebsiteButton;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        /// <summary>MainWindow 在端口之后传入五个 null，本窗口不使用它们。</summary>
        public BrowserBookmarkImportWindow(BrowserBookmarkImportBLL bll, int websitePort, object unused1, object unused2, object unused3, object unused4, object unused5)
        {
            _bll = bll;
            _websitePort = websitePort;
            Title = "导入浏览器收藏夹";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(Caption("浏览器："));
            var browserRow = new DockPanel();
            _scanButton = CreateButton("读取收藏夹", true);
            _scanButton.Margin = new Thickness(10, 0, 0, 0);
            _scanButton.Click += async (s, e) => await ScanAsync();
            DockPanel.SetDock(_scanButton, Dock.Right);
            browserRow.Children.Add(_scanButton);
            _browserBox = new ComboBox { ItemsSource = new[] { "Edge", "Chrome" }, SelectedIndex = 0, Height = 30 };
            MainWindowAppearance.StyleComboBox(_browserBox);
            browserRow.Children.Add(_browserBox);
            root.Children.Add(browserRow);

            root.Children.Add(Caption("浏览器资料："));
            _profileBox = new ComboBox { Height = 30, DisplayMemberPath = nameof(ProfileItem.Text) };
            MainWindowAppearance.StyleComboBox(_profileBox);
            root.Children.Add(_profileBox);

            _progressBar = new ProgressBar { Height = 6, Margin = new Thickness(0, 14, 0, 0) };
            root.Children.Add(_progressBar);
            _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = MainWindowAppearance.Muted, Margin = new Thickness(0, 8, 0, 0) };
            root.Children.Add(_statusText);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            _openWebsiteButton = CreateButton("打开网站查看", false);
            _openWebsiteButton.Visibility = Visibility.Collapsed;
            _openWebsiteButton.Click += (s, e) => Process.Start(new ProcessStartInfo($"http://127.0.0.1:{_websitePort}/") { UseShellExecute = true })?.Dispose();
            _importButton = CreateButton("导入", true);
            _importButton.IsEnabled = false;
            _importButton.Margin = new Thickness(10, 0, 0, 0);
            _importButton.Click += async (s, e) => await ImportAsync();
            var closeButton = CreateButton("关闭", false);
            closeButton.IsCancel = true;
            closeButton.Margin = new Thickness(10, 0, 0, 0);
            closeButton.Click += (s, e) => Close();
            buttons.Children.Add(_openWebsiteButton);
            buttons.Children.Add(_importButton);
            buttons.Children.Add(closeButton);
            root.Children.Add(buttons);

            MainWindowAppearance.ApplyWindow(this, root);
            _profileBox.SelectionChanged += (s, e) => _importButton.IsEnabled = _profileBox.SelectedItem is ProfileItem item && item.Profile.Bookmarks.Count > 0;
            Closed += (s, e) => _cancellation.Cancel();
        }

        private sealed class ProfileItem
        {
            public BrowserBookmarkProfile Profile { get; init; }
            public string Text => Profile.DisplayName + "（" + (string.IsNullOrEmpty(Profile.Error) ? Profile.Bookmarks.Count + " 个书签" : Profile.Error) + "）";
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock { Text = text, Foreground = MainWindowAppearance.Text, Margin = new Thickness(0, 10, 0, 6) };
        }

        private static Button CreateButton(string text, bool primary)
        {
            var button = new Button { Content = text, Height = 30, Padding = new Thickness(12, 0, 12, 0) };
            MainWindowAppearance.StyleButton(button,
                primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Card,
                primary ? MainWindowAppearance.White : MainWindowAppearance.Text,
                primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Outline);
            return button;
        }

        private async Task ScanAsync()
        {
            string browser = (string)_browserBox.SelectedItem;
            _scanButton.IsEnabled = _importButton.IsEnabled = false;
            _statusText.Text = "正在读取" + browser + "收藏夹…";
            try
            {
                BrowserBookmarkScanResult result = await Task.Run(() => new ChromiumBookmarkReader().Scan(browser, _cancellation.Token));
                _profileBox.ItemsSource = result.Profiles.Select(profile => new ProfileItem { Profile = profile }).ToList();
                _profileBox.SelectedIndex = result.Profiles.Count > 0 ? 0 : -1;
                _statusText.Text = result.Profiles.Count > 0
                    ? string.Join("\n", result.Warnings.Prepend("找到 " + result.Profiles.Count + " 个浏览器资料，请选择后导入。"))
                    : string.Join("\n", result.Warnings.DefaultIfEmpty("没有找到浏览器资料。"));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _statusText.Text = "读取收藏夹失败：" + ex.Message;
            }
            finally
            {
                _scanButton.IsEnabled = true;
            }
        }

        private async Task ImportAsync()
        {
            if (!(_profileBox.SelectedItem is ProfileItem item))
            {
                return;
            }
            _scanButton.IsEnabled = _importButton.IsEnabled = false;
            _statusText.Text = "正在导入…";
            // 进度报告的是已处理的书签数
            _progressBar.Maximum = item.Profile.Bookmarks.Count;
            var progress = new Progress<int>(value => _progressBar.Value = value);
            try
            {
                BrowserBookmarkImportResult result = await _bll.ImportAsync(item.Profile.Bookmarks, progress, _cancellation.Token);
                _progressBar.Value = _progressBar.Maximum;
                _statusText.Text = $"导入完成：新增 {result.Imported} 个，更新 {result.Updated} 个，恢复 {result.Restored} 个，" +
                                   $"重复 {result.Duplicates} 个，跳过 {result.Skipped} 个，新建分类 {result.CreatedCategories} 个。";
                _openWebsiteButton.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _statusText.Text = "导入失败：" + ex.Message;
            }
            finally
            {
                _scanButton.IsEnabled = true;
                _importButton.IsEnabled = true;
            }
        }
    }
}
