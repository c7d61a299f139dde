/*
 * Walks the user through pointing a browser's home page and startup page at a local loopback
 * address, without changing any browser settings itself. The static helper reads the registry to
 * guess the default browser as an index: 0 Edge, 1 Chrome, 2 Firefox, 3 any other. For that index
 * it supplies settings-page addresses, written instructions and a start description for the
 * browser executable. The window builds its controls in code, preselects the detected browser, and
 * on a button click passes the index, the startup flag and a close-linked cancellation token to a
 * replaceable open delegate. The `_opening` and `_closed` flags decide who disposes that token
 * source.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using CalteTra.Utils;

namespace ObsaRix;

internal static class BrowserHomePageSetup
{
    internal static string HomeUrl(int port) =>
        port is >= 1 and <= 65_535
            ? $"http://127.0.0.1:{port}/"
            : throw new ArgumentOutOfRangeException(nameof(port));

    internal static int DetectDefaultBrowser()
    {
        try
        {
            // Reads the per-user ProgId chosen for http links; a missing key leaves `key` null, so
            // the ProgId is null and maps to 3.
            using var key = Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice");
            return BrowserIndex(key?.GetValue("ProgId")?.ToString());
        }
        catch { return 3; }
    }

    /// <summary>
    /// Matches case-insensitive prefixes, so "ChromeHTML" and similar variants give 1. A null
    /// ProgId makes each `?.StartsWith` null, which is not `true`, so it falls through to 3.
    /// </summary>
    internal static int BrowserIndex(string? progId)
    {
        if (progId?.StartsWith("MSEdgeHTM", StringComparison.OrdinalIgnoreCase) == true)
            return 0;
        if (progId?.StartsWith("ChromeHTML", StringComparison.OrdinalIgnoreCase) == true)
            return 1;
        if (progId?.StartsWith("FirefoxURL", StringComparison.OrdinalIgnoreCase) == true)
            return 2;
        return 3;
    }

    /// <summary>
    /// Edge gets the same page for both flags. Index 3 or any other value throws, so callers must
    /// first limit the index to 0–2.
    /// </summary>
    internal static string SettingsUrl(int browser, bool startup) => browser switch
    {
        0 => "edge://settings/startHomeNTP",
        1 => startup ? "chrome://settings/onStartup" : "chrome://settings/appearance",
        2 => startup ? "about:preferences#general" : "about:preferences#home",
        _ => throw new ArgumentOutOfRangeException(nameof(browser))
    };

    /// <summary>
    /// The first switch rejects anything outside 0–2. That is why the later relative-path switch
    /// can treat every remaining case as Firefox.
    /// </summary>
    internal static ProcessStartInfo SettingsStartInfo(int browser)
    {
        var executable = browser switch
        {
            0 => "msedge.exe",
            1 => "chrome.exe",
            2 => "firefox.exe",
            _ => throw new ArgumentOutOfRangeException(nameof(browser))
        };
        string? path = null;
        // Checks App Paths under the current user, then the machine, each in the 64-bit and then
        // the 32-bit view. The `path is null` test keeps the first hit, and later iterations still
        // run without overwriting it.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var appPath = root.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + executable);
                // The key's default value is the executable path; surrounding whitespace and then
                // quotes are stripped. A candidate is kept only if the file exists and its file
                // name equals the expected executable.
                var candidate = appPath?.GetValue(null)?.ToString()?.Trim().Trim('"');
                if (File.Exists(candidate)
                    && string.Equals(Path.GetFileName(candidate), executable,
                        StringComparison.OrdinalIgnoreCase)
                    && path is null)
                    path = candidate;
            }
            catch (Exception error) when (
                error is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        }

        // Fallback install locations, tried only when no App Paths entry qualified. Local
        // application data comes first so per-user installs win over Program Files.
        var relative = browser switch
        {
            0 => "Microsoft\\Edge\\Application\\msedge.exe",
            1 => "Google\\Chrome\\Application\\chrome.exe",
            _ => "Mozilla Firefox\\firefox.exe"
        };
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86
        })
        {
            var candidate = Path.Combine(Environment.GetFolderPath(folder), relative);
            if (File.Exists(candidate) && path is null) path = candidate;
        }
        // Ends with FileNotFoundException when neither the registry nor the known folders produced
        // an existing file.
        if (path is null) throw new FileNotFoundException("未找到所选浏览器，请确认已安装。");
        // With UseShellExecute off, ArgumentList is passed straight to the process. Firefox gets
        // the single-dash "-new-window" and the Chromium browsers "--new-window", each followed by
        // about:blank.
        return new ProcessStartInfo(Path.GetFullPath(path))
        {
            UseShellExecute = false,
            ArgumentList = { browser == 2 ? "-new-window" : "--new-window", "about:blank" }
        };
    }

    /// <summary>
    /// Index 3 and any unexpected index get the generic manual text, so this never throws, unlike
    /// SettingsUrl.
    /// </summary>
    internal static string Instructions(int browser) => browser switch
    {
        0 => "主页：进入“开始、主页和新建标签页”，开启主页按钮，选择自定义网址，粘贴上方地址并保存。\n\n启动页：在“Microsoft Edge 启动时”选择“打开这些页面”，添加上方地址。",
        1 => "主页：在“外观”中开启“显示主页按钮”，选择自定义网址，粘贴上方地址。\n\n启动页：在“启动时”选择“打开特定网页或一组网页”，添加上方地址。",
        2 => "主页：在“主页”中，将“主页和新窗口”改为“自定义网址”，粘贴上方地址。\n\n启动页：在“常规 → 启动”中，按需取消“打开先前的窗口和标签页”，让启动时显示上述主页。",
        _ => "请复制上方网址，在浏览器的“设置”中查找“主页”和“启动时”，分别粘贴并保存。此浏览器暂不支持直接打开设置页。"
    };
}

internal sealed class BrowserHomePageSetupWindow : Window
{
    private readonly string _url;
    /// <summary>
    /// Receives the browser index, the startup flag and `_lifetime`'s token.
    /// </summary>
    private readonly Func<int, bool, System.Threading.CancellationToken, Task> _open;
    private readonly Action<string> _copy;
    private readonly ComboBox _browser;
    private readonly TextBlock _steps;
    private readonly TextBlock _status;
    private readonly Button _home;
    private readonly Button _startup;
    private readonly TextBox _settingsAddress;
    private readonly Button _copySettings;
    /// <summary>
    /// Cancelled when the window closes. It is disposed in the Closed handler only if no open is in
    /// flight, and otherwise in OpenSettingsAsync's finally, so the token is never disposed while
    /// awaited.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _lifetime = new();
    private bool _opening, _closed;

    /// <summary>
    /// Each delegate is optional; null means registry detection, BrowserSettingsNavigator.OpenAsync
    /// and the clipboard. HomeUrl runs first, so a bad port throws before any control exists.
    /// </summary>
    internal BrowserHomePageSetupWindow(int port, Func<int>? detect = null,
        Func<int, bool, System.Threading.CancellationToken, Task>? open = null,
        Action<string>? copy = null)
    {
        _url = BrowserHomePageSetup.HomeUrl(port);
        _open = open ?? BrowserSettingsNavigator.OpenAsync;
        // Passing true asks the clipboard to keep the text after the application exits.
        _copy = copy ?? (text => Clipboard.SetDataObject(text, true));
        Title = "设置易等为浏览器主页"; Width = 540; Height = 750;
        var workArea = SystemParameters.WorkArea;
        // Caps the fixed 540×750 size to the work area; on a shorter screen the scroll viewer in
        // the middle row absorbs the overflow.
        MaxHeight = workArea.Height; MaxWidth = workArea.Width;
        Background = MainWindowAppearance.Surface; Foreground = MainWindowAppearance.Text;
        FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        var root = new Grid { Margin = new Thickness(24) };
        Content = root;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // A star row takes all remaining height for the scroll viewer, between the auto-sized
        // title and close button.
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = MainWindowAppearance.Text, Margin = new Thickness(0, 0, 0, 16) });
        var body = new StackPanel();
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        scroll.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)] = MainWindowAppearance.ScrollBarStyle();
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        body.Children.Add(Text("普通设置 · 不锁定主页", true));
        body.Children.Add(Text("易等为你打开浏览器设置页，最后一步需要你在浏览器中粘贴网址并保存。不会修改默认浏览器或覆盖现有策略。"));
        var address = new TextBox { Text = _url, IsReadOnly = true, FontSize = 17, Padding = new Thickness(10), Margin = new Thickness(0, 12, 0, 8) };
        MainWindowAppearance.StyleTextBox(address); address.Foreground = MainWindowAppearance.Cyan;
        System.Windows.Automation.AutomationProperties.SetName(address, "易等本机主页网址");
        body.Children.Add(address);
        var copyAddress = Button("复制易等网址", false); copyAddress.Click += (_, _) => CopyAddress(); body.Children.Add(copyAddress);
        body.Children.Add(Text("选择浏览器", true));
        _browser = new ComboBox { ItemsSource = new[] { "Microsoft Edge", "Google Chrome", "Mozilla Firefox", "其他浏览器 / 手动设置" }, Margin = new Thickness(0, 6, 0, 10), Padding = new Thickness(8) };
        MainWindowAppearance.StyleComboBox(_browser);
        System.Windows.Automation.AutomationProperties.SetName(_browser, "要设置主页的浏览器");
        body.Children.Add(_browser);
        _steps = Text(""); body.Children.Add(_steps);
        var grid = new Grid { Margin = new Thickness(0, 14, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        _home = Button("打开主页设置", true); _startup = Button("打开启动页设置", true);
        _home.Click += async (_, _) => await OpenSettingsAsync(false);
        _startup.Click += async (_, _) => await OpenSettingsAsync(true);
        grid.Children.Add(_home); Grid.SetColumn(_startup, 2); grid.Children.Add(_startup);
        body.Children.Add(grid);
        body.Children.Add(Text("设置页地址（自动跳转失败时使用）", true));
        _settingsAddress = new TextBox { IsReadOnly = true, Padding = new Thickness(10), Margin = new Thickness(0, 6, 0, 8) };
        MainWindowAppearance.StyleTextBox(_settingsAddress);
        System.Windows.Automation.AutomationProperties.SetName(_settingsAddress, "浏览器设置页地址");
        body.Children.Add(_settingsAddress);
        _copySettings = Button("复制设置页地址", false);
        _copySettings.Click += (_, _) => CopySettingsAddress();
        body.Children.Add(_copySettings);
        _status = Text("需在浏览器中确认保存；本窗口不检测或宣称设置完成。"); body.Children.Add(_status);
        body.Children.Add(Text("仅适用于这台电脑，网站需保持运行。端口变化后需重新设置；不会替换新标签页。原有启动页请按需要保留。"));
        var close = Button("关闭", false); close.Margin = new Thickness(0, 16, 0, 0); close.Click += (_, _) => Close();
        Grid.SetRow(close, 2); root.Children.Add(close);
        // Attached before SelectedIndex is set, so the initial selection already runs
        // UpdateBrowser and fills the steps and settings address.
        _browser.SelectionChanged += (_, _) => UpdateBrowser();
        int detected;
        // A throwing detector, or a result outside 0–3 such as -1 or 7, falls back to 3, the
        // manual option.
        try { detected = (detect ?? BrowserHomePageSetup.DetectDefaultBrowser)(); }
        catch { detected = 3; }
        _browser.SelectedIndex = detected is >= 0 and <= 3 ? detected : 3;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        // Sets `_closed` first so a pending OpenSettingsAsync stops writing to the UI, then
        // cancels its token.
        Closed += (_, _) => { _closed = true; _lifetime.Cancel(); if (!_opening) _lifetime.Dispose(); };
        MainWindowAppearance.ApplyWindow(this, root, cornerRadius: 0, adaptive: false);
    }

    /// <summary>
    /// For index 3, both open buttons and the copy button are disabled and the settings address is
    /// cleared. For 0–2 the non-startup address is shown.
    /// </summary>
    private void UpdateBrowser()
    {
        _steps.Text = BrowserHomePageSetup.Instructions(_browser.SelectedIndex);
        var supported = _browser.SelectedIndex is >= 0 and <= 2;
        _startup.IsEnabled = supported; _home.IsEnabled = supported;
        // Reads `_home.IsEnabled`, which was just set from `supported`.
        _settingsAddress.Text = _home.IsEnabled
            ? BrowserHomePageSetup.SettingsUrl(_browser.SelectedIndex, false) : "";
        _copySettings.IsEnabled = _home.IsEnabled;
        _status.Text = "请先复制网址，再打开设置页；需要在浏览器中确认保存。";
    }
    private void CopyAddress()
    {
        try { _copy(_url); _status.Text = "网址已复制，请在浏览器设置中粘贴并保存。"; }
        catch { _status.Text = "复制失败，请选中上方网址，按 Ctrl+C 手动复制。"; }
    }
    /// <summary>
    /// The click lambdas await this. The guard stops a second click during an open, a call after
    /// closing, and an unsupported index, which SettingsUrl would reject.
    /// </summary>
    private async Task OpenSettingsAsync(bool startup)
    {
        if (_opening || _closed || _browser.SelectedIndex is < 0 or > 2) return;
        // The index is captured before the combo box is disabled, so the delegate, the log line
        // and the address box all refer to one browser.
        var browser = _browser.SelectedIndex;
        _settingsAddress.Text = BrowserHomePageSetup.SettingsUrl(browser, startup);
        // Disables selection and both buttons for the await. The copy button stays enabled, so the
        // fallback address can still be copied meanwhile.
        _opening = true; _browser.IsEnabled = _home.IsEnabled = _startup.IsEnabled = false;
        _status.Text = "正在打开新浏览器窗口并进入设置页，请先不要切换窗口或按键…";
        try
        {
            await _open(browser, startup, _lifetime.Token);
            if (!_closed)
                _status.Text = "已通过地址栏提交设置页跳转，请在浏览器中粘贴易等网址并保存。"
                    + "若被浏览器策略拦截，可复制上方设置地址手动打开。";
        }
        catch (OperationCanceledException) { if (!_closed) _status.Text = "已取消自动打开，可复制设置页地址手动操作。"; }
        catch (Exception ex)
        {
            // Any failure other than cancellation is logged with the index and mode. The status
            // changes only if the window is still open.
            LogUtils.LogError(nameof(BrowserHomePageSetup),
                $"自动导航失败 Browser:{browser} Startup:{startup}", ex);
            if (!_closed)
                _status.Text = "自动跳转未完成。请确认浏览器已安装；点击“复制设置页地址”，"
                    + "在所选浏览器按 Ctrl+L、Ctrl+V、回车，再按上方说明设置。";
        }
        finally
        {
            // If the window closed during the await, the Closed handler skipped disposal because
            // `_opening` was still true, so the token source is disposed here instead.
            _opening = false;
            if (!_closed)
            {
                _browser.IsEnabled = true;
                // Re-enabling both buttons is correct because the guard allowed only indexes 0–2
                // to get this far.
                _home.IsEnabled = _startup.IsEnabled = true;
                _status.BringIntoView();
            }
            else _lifetime.Dispose();
        }
    }
    private void CopySettingsAddress()
    {
        // Empty when "other browser" is selected, so nothing is copied.
        if (string.IsNullOrEmpty(_settingsAddress.Text)) return;
        try { _copy(_settingsAddress.Text); _status.Text = "设置地址已复制，请到所选浏览器按 Ctrl+L、Ctrl+V、回车打开。"; }
        catch { _status.Text = "剪贴板暂不可用，请选中设置页地址按 Ctrl+C 手动复制。"; }
    }
    /// <summary>
    /// Headings use the main text colour, semibold weight and a 10-unit top gap; body text is muted
    /// with a 6-unit gap.
    /// </summary>
    private static TextBlock Text(string text, bool heading = false) => new() { Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 21,
        Foreground = heading ? MainWindowAppearance.Text : MainWindowAppearance.Muted,
        FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, heading ? 10 : 6, 0, 0) };
    /// <summary>
    /// Primary buttons are cyan with white text and a cyan outline; secondary ones use the card
    /// colour with the outline colour.
    /// </summary>
    private static Button Button(string text, bool primary)
    {
        var button = new Button { Content = text, Height = 36, Cursor = Cursors.Hand };
        MainWindowAppearance.StyleButton(button,
            primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Card,
            primary ? MainWindowAppearance.White : MainWindowAppearance.Text,
            primary ? MainWindowAppearance.Cyan : MainWindowAppearance.Outline);
        return button;
    }
}
