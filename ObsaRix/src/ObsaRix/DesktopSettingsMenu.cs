/*
 * Builds, entirely in code, a WPF settings drop-down: a trigger button and a popup of action rows
 * grouped under section headers. Hovering opens the popup without moving focus, while clicking or
 * pressing Down opens it and focuses the first usable row. Leaving the trigger or the popup starts
 * a short timer that closes it only if the pointer is outside both. Mouse-downs outside it in the
 * owner window, owner deactivation or movement, Escape and unloading also close it. Each time the
 * popup goes from closed to open, optional async callbacks refresh the network and port rows, and
 * version counters drop results that a newer refresh has overtaken.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObsaRix;

internal sealed class DesktopSettingsMenu : UserControl
{
    /// <summary>
    /// Shared by every instance and built once through the static Color helper: the accent for
    /// normal rows, muted text for headers and descriptions, and the accent for the danger row.
    /// </summary>
    private static readonly Brush _mBrushPrimary = Color("#00a0e9");
    private static readonly Brush _mBrushMuted = Color("#8E94A0");
    private static readonly Brush _mBrushDanger = Color("#FF9292");
    private readonly Button _mButtonTrigger;
    private readonly Popup _mPopup;
    private readonly Border _mBorderSurface;
    /// <summary>
    /// Grace timer for closing. ScheduleClose starts it, and entering the popup surface, opening,
    /// closing and the popup's Closed event all stop it, so a pending close is cancelled once the
    /// pointer comes back.
    /// </summary>
    private readonly DispatcherTimer _mDispatcherTimerClose;
    /// <summary>
    /// Set on the first Loaded and cleared on Unloaded, so the handlers attached to the window can
    /// be detached from the same instance.
    /// </summary>
    private Window? _mWindowOwner;
    /// <summary>
    /// Always assigned by the constructor. Its title and description are rewritten at runtime by
    /// SetNetworkActionText.
    /// </summary>
    private readonly Button? _mButtonNetworkAction;
    private readonly Func<Task<bool?>>? _mFuncAddressIsFixed;
    /// <summary>
    /// Each network refresh increments this and keeps its own copy. Example: open (version 1),
    /// close, reopen (version 2) before the first query returns; the first call then sees 2 != 1
    /// and discards its result.
    /// </summary>
    private int _mInt32NetworkRefreshVersion;
    /// <summary>
    /// Stays null unless a bindPort callback was supplied, in which case the whole "提升体验" section
    /// is created.
    /// </summary>
    private readonly Button? _mButtonPortBinding;
    private readonly Func<Task<bool?>>? _mFuncPortIsBound;
    private int _mInt32PortRefreshVersion;

    /// <summary>
    /// Optional arguments change the layout. A null openRemoteAccess leaves a disabled row with a
    /// tooltip, a null bindPort omits the port section, and a null logout omits the exit row. A
    /// null getAddressIsFixed keeps the network row's static text, and a null getPortIsBound makes
    /// each port refresh show the "unconfirmed" text.
    /// </summary>
    public DesktopSettingsMenu(Action changePassword, Action clearCache, Action fixAddress, Func<Task<bool?>>? getAddressIsFixed = null, Action? logout = null, Action? openRemoteAccess = null, Action? bindPort = null, Func<Task<bool?>>? getPortIsBound = null)
    {
        _mFuncAddressIsFixed = getAddressIsFixed;
        _mFuncPortIsBound = getPortIsBound;
        // 260 ms gives the pointer time to cross the gap between the trigger and the popup before
        // OnCloseTimer checks where it is.
        _mDispatcherTimerClose = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(260)
        };
        _mDispatcherTimerClose.Tick += OnCloseTimer;
        _mButtonTrigger = new Button
        {
            Height = 26,
            Foreground = Color("#e2e8f0"),
            Background = Color("#20232C"),
            BorderBrush = Color("#323646"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 0, 10, 0),
            Cursor = Cursors.Hand,
            Template = ButtonTemplate()
        };
        // The button's content is a panel of icons and text, so assistive technology gets its name
        // set explicitly here.
        AutomationProperties.SetName(_mButtonTrigger, "设置");
        var triggerContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        triggerContent.Children.Add(new Viewbox
        {
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas
            {
                Width = 24,
                Height = 24,
                Children =
                {
                    new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M12 6V4m0 2a2 2 0 100 4m0-4a2 2 0 110 4m-6 8a2 2 0 100-4m0 4a2 2 0 110-4m0 4v2m0-6V4m6 6v10m6-2a2 2 0 100-4m0 4a2 2 0 110-4m0 4v2m0-6V4"),
                        Stroke = Color("#38bdf8"),
                        StrokeThickness = 1.5,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round
                    }
                }
            }
        });
        triggerContent.Children.Add(new TextBlock
        {
            Text = "设置",
            FontSize = 11,
            Foreground = Color("#e2e8f0"),
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        triggerContent.Children.Add(new Viewbox
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Canvas
            {
                Width = 20,
                Height = 20,
                Children =
                {
                    new System.Windows.Shapes.Path
                    {
                        Data = Geometry.Parse("M5.293 7.293a1 1 0 011.414 0L10 10.586l3.293-3.293a1 1 0 111.414 1.414l-4 4a1 1 0 01-1.414 0l-4-4a1 1 0 010-1.414z"),
                        Fill = Color("#94a3b8")
                    }
                }
            }
        });
        _mButtonTrigger.Content = triggerContent;
        Content = _mButtonTrigger;
        // Holds section headers (TextBlock), separators (Border) and action rows (Button).
        // OpenMenu casts the popup surface's child back to StackPanel and picks rows with
        // OfType<Button>, so headers and separators are never focused.
        var list = new StackPanel();
        AddSection(list, "连接设置", first: true);
        _mButtonNetworkAction = AddAction(list, "固定内网地址", "选择网卡，保留当前 IPv4 地址",
            "M8 3H16V9H8Z M3 16H9V22H3Z M15 16H21V22H15Z M12 9V12 M6 16V12H18V16",
            fixAddress);
        // The subtitle depends on whether an open callback exists. AddAction also disables the row
        // when that callback is null.
        var remoteAccessButton = AddAction(list, "IPV6远程访问", openRemoteAccess is null ? "IPv6直连 · 窗口入口待接入" : "IPv6直连 · 地址与连接检查",
            "M21 12A9 9 0 1 1 3 12A9 9 0 1 1 21 12 M3 12H21 M12 3C4 10 8 21 12 21C16 21 20 10 12 3Z",
            openRemoteAccess);
        // WPF does not show tooltips on disabled elements by default, so ShowOnDisabled is needed
        // for this explanation to appear on the disabled row.
        if (openRemoteAccess is null)
        {
            remoteAccessButton.ToolTip = "尚未接入主窗口的打开回调，此入口暂不可用。";
            ToolTipService.SetShowOnDisabled(remoteAccessButton, true);
        }
        if (bindPort is not null)
        {
            AddSection(list, "提升体验");
            _mButtonPortBinding = AddAction(list, "端口绑定", "读取当前端口状态后可操作",
                "M12 3L20 6V12C20 17 16 20 12 22C8 20 4 17 4 12V6Z M8 12H16 M12 8V16", bindPort);
            _mButtonPortBinding.ToolTip = "点击检查当前端口；需要修改时会先征求确认";
        }
        AddSection(list, "账户与系统");
        AddAction(list, "修改密码", "修改本机 NAS 的账号与密码", "M6 10H18V21H6Z M8 10V7A4 4 0 0 1 16 7V10 M12 14V17", changePassword);
        AddAction(list, "清除缓存", "清理应用日志缓存", "M4 7H20 M9 7V4H15V7 M6 7L7 21H17L18 7 M10 11V17 M14 11V17", clearCache);
        if (logout is not null)
        {
            AddAction(list, "退出", "退出当前账号，返回登录页面", "M9 21H5A2 2 0 0 1 3 19V5A2 2 0 0 1 5 3H9 M16 17L21 12L16 7 M21 12H9", logout, danger: true);
        }
        // The 9 px margin leaves room for the drop shadow inside the transparent popup. PlacePopup
        // adds the same 9 px back so the visible border lines up with the trigger.
        _mBorderSurface = new Border
        {
            Width = 300,
            Background = Color("#191B24"),
            BorderBrush = Color("#2C303D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8),
            Margin = new Thickness(9),
            Child = list,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.12,
                BlurRadius = 16,
                ShadowDepth = 3
            }
        };
        // Cycle keeps Tab moving among the popup's rows instead of leaving it.
        KeyboardNavigation.SetTabNavigation(_mBorderSurface, KeyboardNavigationMode.Cycle);
        // StaysOpen = true turns off the popup's own outside-click closing, so this class closes
        // it itself through the timer, owner mouse-down, owner deactivation or move, and Escape.
        // AllowsTransparency is required for the rounded corners, the shadow and the Fade
        // animation.
        _mPopup = new Popup
        {
            PlacementTarget = _mButtonTrigger,
            Placement = PlacementMode.Custom,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = _mBorderSurface,
            CustomPopupPlacementCallback = PlacePopup
        };
        // Hover opens without taking focus, so moving the mouse over the button does not pull
        // keyboard focus away.
        _mButtonTrigger.MouseEnter += (_, _) => OpenMenu(false);
        _mButtonTrigger.MouseLeave += (_, _) => ScheduleClose();
        _mButtonTrigger.Click += (_, _) => OpenMenu(true);
        _mButtonTrigger.PreviewKeyDown += OnTriggerKeyDown;
        _mBorderSurface.MouseEnter += (_, _) => _mDispatcherTimerClose.Stop();
        _mBorderSurface.MouseLeave += (_, _) => ScheduleClose();
        _mBorderSurface.PreviewKeyDown += OnMenuKeyDown;
        _mPopup.Closed += (_, _) => _mDispatcherTimerClose.Stop();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Places the popup's right edge relative to the trigger's right edge. Example: a trigger 80×26
    /// and a popup 318 wide (300 plus two 9 px margins) give x = 80 − 318 + 9 = −229, so the
    /// border's right edge lands at −229 + 9 + 300 = 80. y = 24 puts the border's top 7 px below
    /// the trigger.
    /// </summary>
    private static CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
    {
        return
        [
            new CustomPopupPlacement(
                new Point(targetSize.Width - popupSize.Width + 9, targetSize.Height - 2),
                PopupPrimaryAxis.Vertical)
        ];
    }

    /// <summary>
    /// Every section except the first is preceded by a 1 px separator line.
    /// </summary>
    private static void AddSection(Panel list, string title, bool first = false)
    {
        if (!first)
        {
            list.Children.Add(new Border { Height = 1, Background = Color("#2C303D"), Margin = new Thickness(10, 6, 10, 6) });
        }
        list.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _mBrushMuted, Margin = new Thickness(10, 7, 10, 6) });
    }

    /// <summary>
    /// Lays each row out in three grid columns: a 28 px icon, the text, and a 13 px chevron. The
    /// text StackPanel is the only StackPanel in that grid, holding the title at index 0 and the
    /// description at index 1. SetNetworkActionText and RefreshPortBindingAsync rely on this shape
    /// through Single() and those indexes.
    /// </summary>
    private Button AddAction(Panel list, string title, string description, string geometry, Action? action, bool danger = false)
    {
        var brush = danger ? _mBrushDanger : _mBrushPrimary;
        var button = new Button
        {
            Background = Brushes.Transparent,
            Foreground = brush,
            MinHeight = 58,
            Padding = new Thickness(10, 9, 10, 9),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            Template = ButtonTemplate(danger)
        };
        AutomationProperties.SetName(button, title);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(13) });
        var iconViewbox = Icon(geometry, 18, brush);
        iconViewbox.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(iconViewbox);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13, Foreground = danger ? _mBrushDanger : Color("#E2E8F0"), TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = description, FontSize = 10, Foreground = _mBrushMuted, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var chevronViewbox = Icon("M9 6L15 12L9 18", 12, brush);
        Grid.SetColumn(chevronViewbox, 2);
        grid.Children.Add(chevronViewbox);
        button.Content = grid;
        // A row without a callback is shown disabled, and the disabled trigger in ButtonTemplate
        // dims it to 0.5 opacity.
        button.IsEnabled = action is not null;
        if (action is not null)
        {
            button.Click += (_, _) =>
            {
                // The refreshes can change a row's state, for example disabling the network row
                // during a query, so the handler re-checks enabled and visible state before
                // acting.
                if (!button.IsEnabled || button.Visibility != Visibility.Visible)
                {
                    return;
                }
                // The menu is closed before the callback runs, so the popup is already gone by the
                // time the action starts.
                CloseMenu();
                action();
            };
        }
        list.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The wasOpen check means refreshes run only when the popup goes from closed to open. Hovering
    /// again or clicking while it is open does not query again.
    /// </summary>
    private void OpenMenu(bool focusFirst)
    {
        _mDispatcherTimerClose.Stop();
        var wasOpen = _mPopup.IsOpen;
        _mPopup.IsOpen = true;
        if (!wasOpen && _mFuncAddressIsFixed is not null)
        {
            // The task is discarded, which is acceptable because both refresh methods catch
            // exceptions from their callbacks and turn them into a null state.
            _ = RefreshNetworkActionAsync();
        }
        if (!wasOpen && _mButtonPortBinding is not null)
        {
            _ = RefreshPortBindingAsync();
        }
        if (focusFirst)
        {
            (((StackPanel)_mBorderSurface.Child).Children.OfType<Button>().FirstOrDefault(mButton => mButton.IsEnabled && mButton.Visibility == Visibility.Visible))?.Focus();
        }
    }

    /// <summary>
    /// Shows a loading state, awaits the callback, and maps true, false or failure to three title
    /// and description pairs. True offers switching to automatic addressing, false offers fixing
    /// the address, and null or a thrown exception gives a neutral prompt.
    /// </summary>
    private async Task RefreshNetworkActionAsync()
    {
        if (_mFuncAddressIsFixed is null)
        {
            return;
        }
        var version = ++_mInt32NetworkRefreshVersion;
        // The row stays disabled during the query so it cannot be clicked while showing outdated
        // state. A call dropped as stale leaves it disabled until the newer call re-enables it.
        _mButtonNetworkAction!.IsEnabled = false;
        SetNetworkActionText("正在读取网卡状态…", "不会修改任何网络设置");
        bool? fixedState;
        try
        {
            fixedState = await _mFuncAddressIsFixed();
        }
        catch
        {
            fixedState = null;
        }
        // A newer refresh has started since this one, so its result must not overwrite the newer
        // state.
        if (version != _mInt32NetworkRefreshVersion)
        {
            return;
        }
        SetNetworkActionText(fixedState switch { true => "自动获取内网地址", false => "固定内网地址", _ => "内网地址设置" }, fixedState switch { true => "当前地址已固定，改为 DHCP", false => "当前自动获取，固定此 IPv4", _ => "选择网卡后查看当前设置" });
        _mButtonNetworkAction.IsEnabled = true;
    }

    /// <summary>
    /// Finds the text panel using the layout AddAction built, and keeps the automation name in step
    /// with the visible title.
    /// </summary>
    private void SetNetworkActionText(string title, string description)
    {
        var text = ((Grid)_mButtonNetworkAction!.Content).Children.OfType<StackPanel>().Single();
        ((TextBlock)text.Children[0]).Text = title;
        ((TextBlock)text.Children[1]).Text = description;
        AutomationProperties.SetName(_mButtonNetworkAction, title);
    }

    /// <summary>
    /// Unlike the network refresh, this one never disables the row or shows a loading state while
    /// waiting. It only updates the description and tooltip once the status is known.
    /// </summary>
    private async Task RefreshPortBindingAsync()
    {
        if (_mButtonPortBinding is null)
        {
            return;
        }
        // Uses the same stale-result check as the network refresh, with its own counter.
        var version = ++_mInt32PortRefreshVersion;
        bool? bound;
        try
        {
            bound = _mFuncPortIsBound is null ? null : await _mFuncPortIsBound();
        }
        catch
        {
            bound = null;
        }
        if (version != _mInt32PortRefreshVersion)
        {
            return;
        }
        // 绑定状态仅用于提供帮助信息；始终保留可操作的端口检查按钮。
        _mButtonPortBinding.Visibility = Visibility.Visible;
        _mButtonPortBinding.IsEnabled = true;
        // Index 1 is the description TextBlock in the layout AddAction built. The title is left
        // unchanged.
        var text = (TextBlock)((StackPanel)((Grid)_mButtonPortBinding.Content!).Children.OfType<StackPanel>().Single()).Children[1];
        text.Text = bound switch { true => "已绑定 · 点击重新检查", false => "规则待处理 · 点击检查并重试", _ => "状态未确认 · 点击重新检查" };
        ToolTipService.SetShowOnDisabled(_mButtonPortBinding, true);
        _mButtonPortBinding.ToolTip = "点击后先检查；缺少规则时确认后才申请管理员权限";
    }

    /// <summary>
    /// Stopping the timer first keeps a pending tick from running after an explicit close.
    /// </summary>
    private void CloseMenu()
    {
        _mDispatcherTimerClose.Stop();
        _mPopup.IsOpen = false;
    }

    /// <summary>
    /// Stopping and then starting restarts the full 260 ms interval. Nothing is scheduled while the
    /// popup is closed.
    /// </summary>
    private void ScheduleClose()
    {
        _mDispatcherTimerClose.Stop();
        if (_mPopup.IsOpen)
        {
            _mDispatcherTimerClose.Start();
        }
    }

    /// <summary>
    /// Stopping at once makes each scheduled close fire only once. The pointer is checked again at
    /// tick time because it may have moved back inside.
    /// </summary>
    private void OnCloseTimer(object? sender, EventArgs e)
    {
        _mDispatcherTimerClose.Stop();
        if (_mPopup.IsOpen && ShouldCloseForPointer(Mouse.GetPosition(_mButtonTrigger), Mouse.GetPosition(_mBorderSurface)))
        {
            CloseMenu();
        }
    }

    /// <summary>
    /// Each Rect starts at (0,0) with the element's rendered size, and each point is measured in
    /// that element's own coordinates. Example: with an 80×26 trigger, a point at (40, 30) is
    /// outside it (30 &gt; 26). The border's rect excludes its 9 px margin, so the pointer over the
    /// shadow counts as outside.
    /// </summary>
    private bool ShouldCloseForPointer(Point triggerPosition, Point surfacePosition)
    {
        return !new Rect(_mButtonTrigger.RenderSize).Contains(triggerPosition)
               && !new Rect(_mBorderSurface.RenderSize).Contains(surfacePosition);
    }

    private void OnOwnerMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // Popups are detached from the window visual tree and therefore do not
        // reliably participate in ordinary mouse capture. Close it just before
        // the window receives the click, then allow normal hit testing to run.
        if (_mPopup.IsOpen && ShouldCloseForPointer(e.GetPosition(_mButtonTrigger), e.GetPosition(_mBorderSurface)))
        {
            CloseMenu();
        }
    }

    /// <summary>
    /// PreviewKeyDown runs before the Button's own key handling. Marking the event handled stops
    /// Down and Escape from being processed further.
    /// </summary>
    private void OnTriggerKeyDown(object sender, KeyEventArgs e)
    {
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

    /// <summary>
    /// Focus is returned to the trigger so keyboard focus is not left inside a closed popup.
    /// </summary>
    private void OnMenuKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        CloseMenu();
        _mButtonTrigger.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Loaded can fire more than once, and the early return keeps the window handlers from being
    /// attached twice. GetWindow is null when the control is not hosted in a Window, and then
    /// nothing is attached.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_mWindowOwner is not null)
        {
            return;
        }
        _mWindowOwner = Window.GetWindow(this);
        if (_mWindowOwner is null)
        {
            return;
        }
        _mWindowOwner.PreviewMouseDown += OnOwnerMouseDown;
        _mWindowOwner.Deactivated += OnOwnerChanged;
        _mWindowOwner.LocationChanged += OnOwnerChanged;
    }

    /// <summary>
    /// Detaching stops the owner window from keeping references to this control's handlers.
    /// Clearing the field lets a later Loaded attach them again.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        CloseMenu();
        if (_mWindowOwner is null)
        {
            return;
        }
        _mWindowOwner.PreviewMouseDown -= OnOwnerMouseDown;
        _mWindowOwner.Deactivated -= OnOwnerChanged;
        _mWindowOwner.LocationChanged -= OnOwnerChanged;
        _mWindowOwner = null;
    }

    /// <summary>
    /// A popup sits in its own top-level window and does not follow the owner when it moves, so the
    /// menu closes on a move or deactivation instead.
    /// </summary>
    private void OnOwnerChanged(object? sender, EventArgs e)
    {
        CloseMenu();
    }

    /// <summary>
    /// Path data is written in a 24×24 coordinate space, and the Viewbox scales it to the requested
    /// size, for example 18 px for row icons and 12 px for the chevron.
    /// </summary>
    private static Viewbox Icon(string data, double size, Brush stroke)
    {
        var canvas = new Canvas
        {
            Width = 24,
            Height = 24,
            Children =
            {
                new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(data),
                    Stroke = stroke,
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                }
            }
        };
        return new Viewbox { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Child = canvas };
    }

    /// <summary>
    /// The border is named "Chrome" so the triggers' setters can target it. Template bindings pass
    /// the button's own background, border and padding through. Pressed and disabled both set
    /// Opacity, and WPF lets the later trigger win, so a disabled button stays at 0.5.
    /// </summary>
    private static ControlTemplate ButtonTemplate(bool danger = false)
    {
        var border = new FrameworkElementFactory(typeof(Border), "Chrome");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // Hover and keyboard focus apply the same setters, so tabbing through rows shows the same
        // highlight as the mouse.
        foreach (var property in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusWithinProperty })
        {
            var trigger = new Trigger { Property = property, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, Color(danger ? "#14FF9292" : "#243547"), "Chrome"));
            trigger.Setters.Add(new Setter(Border.BorderBrushProperty, danger ? _mBrushDanger : Color("#0ea5e9"), "Chrome"));
            template.Triggers.Add(trigger);
        }
        var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.72));
        template.Triggers.Add(pressed);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        template.Triggers.Add(disabled);
        return template;
    }

    /// <summary>
    /// Parses a hex color string with BrushConverter. A malformed string throws instead of
    /// returning null.
    /// </summary>
    private static Brush Color(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
}
