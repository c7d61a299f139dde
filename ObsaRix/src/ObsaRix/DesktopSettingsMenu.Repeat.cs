/*
 * Builds a settings button whose drop-down popup lists action rows: password, cache and network
 * address, plus optional home-page and logout rows. Hovering the trigger opens the popup without
 * moving focus, while clicking it or pressing Down also focuses the first row. Leaving the trigger
 * or the popup starts a short timer, and the menu closes only if the pointer is then outside both.
 * Each time the popup goes from closed to open, the network row is disabled and relabelled from an
 * async query, and a version counter drops stale answers. Events on the owning window, hooked on
 * load and unhooked on unload, also close the menu.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ObsaRix;

internal sealed class DesktopSettingsMenu : UserControl
{
    private readonly Button _trigger;
    private readonly Popup _popup;
    private readonly Border _surface;
    private readonly Button _firstAction;
    /// <summary>
    /// Gives the pointer time to cross the gap between the trigger and the popup. When it fires,
    /// OnCloseTimer re-checks where the pointer is before closing anything.
    /// </summary>
    private readonly DispatcherTimer _closeTimer;
    /// <summary>
    /// Window whose events are hooked. It is set once in OnLoaded and cleared in OnUnloaded, and
    /// the null check there keeps handlers from being added twice.
    /// </summary>
    private Window? _owner;
    private readonly Button _networkAction;
    /// <summary>
    /// Optional query: true means the address is fixed, false means it is obtained automatically,
    /// and null means unknown. When no query is passed, the network row keeps its initial text and
    /// is never refreshed.
    /// </summary>
    private readonly Func<Task<bool?>>? _getAddressIsFixed;
    /// <summary>
    /// Bumped by each refresh; a result is applied only if no newer refresh has started since.
    /// Example: open starts refresh 1, then close and reopen start refresh 2. If refresh 1 finishes
    /// late, 1 != 2, so its result is discarded.
    /// </summary>
    private int _networkRefreshVersion;

    public DesktopSettingsMenu(Action changePassword, Action clearCache, Action fixAddress,
        Func<Task<bool?>>? getAddressIsFixed = null, Action? setBrowserHomePage = null, Action? logout = null)
    {
        _getAddressIsFixed = getAddressIsFixed;
        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        _closeTimer.Tick += OnCloseTimer;

        _trigger = new Button { Height = 26, Foreground = Color("#e2e8f0"), Background = Color("#20232C"), BorderBrush = Color("#323646"), BorderThickness = new Thickness(1), Padding = new Thickness(10, 0, 10, 0), Cursor = Cursors.Hand, Template = ButtonTemplate() };
        AutomationProperties.SetName(_trigger, "设置");
        var triggerContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        triggerContent.Children.Add(new Viewbox
        {
            Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas
            {
                Width = 24, Height = 24,
                Children = { new Path { Data = Geometry.Parse("M12 6V4m0 2a2 2 0 100 4m0-4a2 2 0 110 4m-6 8a2 2 0 100-4m0 4a2 2 0 110-4m0 4v2m0-6V4m6 6v10m6-2a2 2 0 100-4m0 4a2 2 0 110-4m0 4v2m0-6V4"), Stroke = Color("#38bdf8"), StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round } }
            }
        });
        triggerContent.Children.Add(new TextBlock { Text = "设置", FontSize = 11, Foreground = Color("#e2e8f0"), Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        triggerContent.Children.Add(new Viewbox
        {
            Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas { Width = 20, Height = 20, Children = { new Path { Data = Geometry.Parse("M5.293 7.293a1 1 0 011.414 0L10 10.586l3.293-3.293a1 1 0 111.414 1.414l-4 4a1 1 0 01-1.414 0l-4-4a1 1 0 010-1.414z"), Fill = Color("#94a3b8") } } }
        });
        _trigger.Content = triggerContent;
        Content = _trigger;

        var list = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(10, 7, 10, 10), LastChildFill = true };
        var badge = new Border { CornerRadius = new CornerRadius(8), Background = Color("#252834"), Padding = new Thickness(7, 2, 7, 2), Child = new TextBlock { Text = "本机", FontSize = 10, Foreground = Muted } };
        DockPanel.SetDock(badge, Dock.Right);
        header.Children.Add(badge);
        header.Children.Add(new TextBlock { Text = "账户与系统", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        list.Children.Add(header);
        _firstAction = AddAction(list, "修改密码", "修改本机 NAS 的账号与密码", "M6 10H18V21H6Z M8 10V7A4 4 0 0 1 16 7V10 M12 14V17", changePassword);
        AddAction(list, "清除缓存", "清理应用日志缓存", "M4 7H20 M9 7V4H15V7 M6 7L7 21H17L18 7 M10 11V17 M14 11V17", clearCache);
        list.Children.Add(new Border { Height = 1, Background = Color("#2C303D"), Margin = new Thickness(10, 6, 10, 6) });
        _networkAction = AddAction(list, "固定内网地址", "选择网卡，保留当前 IPv4 地址", "M8 3H16V9H8Z M3 16H9V22H3Z M15 16H21V22H15Z M12 9V12 M6 16V12H18V16", fixAddress);
        if (setBrowserHomePage != null)
            AddAction(list, "设置易等为浏览器主页", "普通主页 / 启动页，不锁定", "M3 11L12 3L21 11 M5 10V21H19V10 M9 21V14H15V21", setBrowserHomePage);
        if (logout != null)
        {
            list.Children.Add(new Border { Height = 1, Background = Color("#2C303D"), Margin = new Thickness(10, 6, 10, 6) });
            AddAction(list, "退出", "退出当前账号，返回登录页面", "M9 21H5A2 2 0 0 1 3 19V5A2 2 0 0 1 5 3H9 M16 17L21 12L16 7 M21 12H9", logout);
        }
        // The 9 px margin leaves room for the drop shadow inside the transparent popup. PlacePopup
        // adds 9 to cancel this margin horizontally.
        _surface = new Border { Width = 270, Background = Color("#191B24"), BorderBrush = Color("#2C303D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Margin = new Thickness(9), Child = list, Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, Opacity = .12, BlurRadius = 16, ShadowDepth = 3 } };
        KeyboardNavigation.SetTabNavigation(_surface, KeyboardNavigationMode.Cycle);
        // StaysOpen is true, so WPF does not close the popup on outside clicks. Closing is handled
        // here by the timer, the keys and the owner-window events.
        _popup = new Popup { PlacementTarget = _trigger, Placement = PlacementMode.Custom, AllowsTransparency = true, StaysOpen = true, PopupAnimation = PopupAnimation.Fade, Child = _surface, CustomPopupPlacementCallback = PlacePopup } ;
        _trigger.MouseEnter += (_, _) => OpenMenu(false);
        _trigger.MouseLeave += (_, _) => ScheduleClose();
        _trigger.Click += (_, _) => OpenMenu(true);
        _trigger.PreviewKeyDown += OnTriggerKeyDown;
        // Entering the popup cancels a close started when the pointer left the trigger.
        _surface.MouseEnter += (_, _) => _closeTimer.Stop();
        _surface.MouseLeave += (_, _) => ScheduleClose();
        _surface.PreviewKeyDown += OnMenuKeyDown;
        // However the popup closes, a pending timer is stopped so it cannot fire later.
        _popup.Closed += (_, _) => _closeTimer.Stop();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }
    /// <summary>
    /// Right-aligns the visible border with the trigger. With a trigger 80 wide and a popup 288
    /// wide (270 plus 2×9 margin), x = 80 - 288 + 9 = -199, so the border's right edge lands at
    /// -199 + 9 + 270 = 80. The y of height - 2 plus the 9 px top margin puts the border 7 px below
    /// the trigger.
    /// </summary>
    private static CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset) => new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width + 9, targetSize.Height - 2), PopupPrimaryAxis.Vertical) };
    private static readonly Brush Primary = Color("#00a0e9");
    private static readonly Brush Muted = Color("#8E94A0");

    /// <summary>
    /// Builds one row as a three-column grid: icon, a title-and-description stack, then a chevron.
    /// The button is returned so the constructor can keep the first row for focus and the network
    /// row for relabelling. SetNetworkActionText relies on this exact layout.
    /// </summary>
    private Button AddAction(Panel list, string title, string description, string geometry, Action action)
    {
        var button = new Button { Background = Brushes.Transparent, Foreground = Primary, MinHeight = 58, Padding = new Thickness(10, 9, 10, 9), HorizontalContentAlignment = HorizontalAlignment.Stretch, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Template = ButtonTemplate() };
        AutomationProperties.SetName(button, title);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(13) });
        var icon = Icon(geometry, 18); icon.HorizontalAlignment = HorizontalAlignment.Left; grid.Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = Color("#E2E8F0") });
        text.Children.Add(new TextBlock { Text = description, FontSize = 10, Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) });
        Grid.SetColumn(text, 1); grid.Children.Add(text);
        var icon2 = Icon("M9 6L15 12L9 18", 12); Grid.SetColumn(icon2, 2); grid.Children.Add(icon2);
        button.Content = grid;
        // The menu is closed before the callback runs, so the popup is already gone when the
        // action starts.
        button.Click += (_, _) => { CloseMenu(); action(); };

        list.Children.Add(button);
        return button;
    }
    private void OpenMenu(bool focusFirst)
    {
        _closeTimer.Stop();
        // Checked before IsOpen is set, so the query runs only when the popup goes from closed to
        // open, not on every hover or click while it is already open.
        var refreshingState = !_popup.IsOpen && _getAddressIsFixed != null;
        _popup.IsOpen = true;
        // Not awaited. Exceptions from the query are caught inside, so none escape this unobserved
        // task.
        if (refreshingState)
            _ = RefreshNetworkActionAsync();
        if (focusFirst) _firstAction.Focus();
    }

    private async Task RefreshNetworkActionAsync()
    {
        if (_getAddressIsFixed == null) return;
        var version = ++_networkRefreshVersion;
        // Disabled while loading so the row cannot be clicked under an outdated label.
        _networkAction.IsEnabled = false;
        SetNetworkActionText("正在读取网卡状态…", "不会修改任何网络设置");
        bool? fixedAddress;
        // A failing query is treated the same as an unknown state (null).
        try { fixedAddress = await _getAddressIsFixed(); } catch { fixedAddress = null; }
        if (version != _networkRefreshVersion) return;
        // true maps to the switch-to-automatic wording, false to the fix-this-address wording, and
        // null to a neutral choose-an-adapter wording.
        SetNetworkActionText(fixedAddress == true ? "自动获取内网地址" : fixedAddress == false ? "固定内网地址" : "内网地址设置",
            fixedAddress == true ? "当前地址已固定，改为 DHCP" : fixedAddress == false ? "当前自动获取，固定此 IPv4" : "选择网卡后查看当前设置");
        _networkAction.IsEnabled = true;
    }

    private void SetNetworkActionText(string title, string description)
    {
        // Single throws unless the row's grid holds exactly one StackPanel, as AddAction builds
        // it; child 0 is the title and child 1 is the description.
        var content = ((Grid)_networkAction.Content).Children.OfType<StackPanel>().Single();
        ((TextBlock)content.Children[0]).Text = title;
        ((TextBlock)content.Children[1]).Text = description;
        // Keeps the accessible name in step with the visible title.
        AutomationProperties.SetName(_networkAction, title);
    }
    private void CloseMenu()
    {
        _closeTimer.Stop();
        _popup.IsOpen = false;
    }
    private void ScheduleClose()
    {
        _closeTimer.Stop();
        // The close timer is only armed while the popup is open.
        if (_popup.IsOpen) _closeTimer.Start();
    }
    private void OnCloseTimer(object? sender, EventArgs e)
    {
        _closeTimer.Stop();
        // The pointer may have come back during the delay, so its position is read again now.
        if (_popup.IsOpen && ShouldCloseForPointer(Mouse.GetPosition(_trigger), Mouse.GetPosition(_surface))) CloseMenu();
    }

    /// <summary>
    /// Each position is relative to its own element, so a Rect at the origin with the element's
    /// RenderSize is that element's bounds. The menu closes only when the pointer is outside both.
    /// </summary>
    private bool ShouldCloseForPointer(Point triggerPosition, Point surfacePosition) =>
        !new Rect(_trigger.RenderSize).Contains(triggerPosition) && !new Rect(_surface.RenderSize).Contains(surfacePosition);

    private void OnOwnerMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // A press anywhere in the owner window outside the trigger and popup closes the menu. The
        // preview event sees the press before child controls handle it.
        if (_popup.IsOpen && ShouldCloseForPointer(e.GetPosition(_trigger), e.GetPosition(_surface))) CloseMenu();
    }
    private void OnTriggerKeyDown(object? sender, KeyEventArgs e)
    {
        // Down opens the menu and focuses the first row; Escape closes it. Both are marked handled
        // so the button does not also react.
        if (e.Key == Key.Down)
        {
            OpenMenu(true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseMenu();
            e.Handled = true;
        }
    }

    private void OnMenuKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        CloseMenu();
        // Focus goes back to the trigger so the keyboard is not left on a hidden row.
        _trigger.Focus();
        e.Handled = true;
    }
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire again after re-parenting; skipping here avoids adding the handlers
        // twice.
        if (_owner != null)
            return;
        _owner = Window.GetWindow(this);
        if (_owner == null) return;
        _owner.PreviewMouseDown += OnOwnerMouseDown;
        // Deactivating or moving the window closes the menu rather than leaving the popup at its
        // old screen spot.
        _owner.Deactivated += OnOwnerChanged;
        _owner.LocationChanged += OnOwnerChanged;
    }
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // Closing happens before the owner is released, so a popup never stays open for a control
        // that has left the tree.
        CloseMenu();
        if (_owner == null) return;
        _owner.PreviewMouseDown -= OnOwnerMouseDown;
        _owner.Deactivated -= OnOwnerChanged;
        _owner.LocationChanged -= OnOwnerChanged;
        _owner = null;
    }
    private void OnOwnerChanged(object? sender, EventArgs e) => CloseMenu();

    /// <summary>
    /// Scales a 24×24 path, stroked in the primary colour, down to the requested square size.
    /// </summary>
    private static Viewbox Icon(string data, double size) => new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Child = new Canvas { Width = 24, Height = 24, Children = { new Path { Data = Geometry.Parse(data), Stroke = Primary, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round } } } };
    private static ControlTemplate ButtonTemplate()
    {
        // The root Border is named Chrome so the triggers below can target it. It takes its
        // background, border and padding from the button through template bindings, with a fixed
        // corner radius of 13.
        var root = new FrameworkElementFactory(typeof(Border), "Chrome"); root.SetValue(Border.CornerRadiusProperty, new CornerRadius(13)); root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty)); root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty)); root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty)); root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter)); content.SetValue(ContentPresenter.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty)); content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center); root.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
        // Hover and keyboard focus within the button give the same highlight, so mouse and
        // keyboard users see one style.
        foreach (var property in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusWithinProperty })
        {
            var trigger = new Trigger { Property = property, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, Color("#243547"), "Chrome"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, Color("#0ea5e9"), "Chrome"));
            template.Triggers.Add(trigger);
        }
        return template;
    }
    /// <summary>
    /// Parses a colour string into a brush; a string the converter cannot parse throws.
    /// </summary>
    private static Brush Color(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
