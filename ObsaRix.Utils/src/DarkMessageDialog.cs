/*
 * Builds a borderless dark modal message box in code and records which choice closed it in Result.
 * The constructor fills a four-row grid with the header, the status icon, the scrolling message
 * and the action buttons. Every button, the header close button and the Escape key all go through
 * Complete, which sets Result before closing. A Closing handler gives closes that skip Complete
 * the same fallback results. In Yes/No mode both paths refuse to close until Yes or No is chosen,
 * and Result stays None until a choice is made.
 */
#nullable enable

using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace ObsaRix.Utils;

internal sealed class DarkMessageDialog : Window
{
    /// <summary>
    /// Kept so the header, Complete and the Closing handler can tell Yes/No mode, which must not be
    /// dismissed, from the modes that turn a dismissal into OK or Cancel.
    /// </summary>
    private readonly MessageBoxButton _mMessageBoxButton;

    /// <summary>
    /// None until a choice is made; Complete sets it before calling Close, so the Closing handler
    /// sees a value and lets the close proceed.
    /// </summary>
    internal MessageBoxResult Result { get; private set; }

    internal DarkMessageDialog(
        string text,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage icon,
        MessageBoxResult defaultResult,
        MessageDialogKind? messageKind = null,
        bool negativeFirst = false)
    {
        // Must be assigned before CreateHeader runs, because the close button's IsEnabled is
        // computed from it.
        _mMessageBoxButton = buttons;
        // A null or empty caption falls back to a fixed default; CreateHeader copies Title once,
        // so it has to be set here, ahead of the header.
        Title = string.IsNullOrEmpty(caption) ? "提示" : caption;
        // Caps the width at 440 and never goes below 240: a 1920-wide work area gives 440, and a
        // 250-wide one gives 240 rather than 218.
        Width = Math.Min(440, Math.Max(240, SystemParameters.WorkArea.Width - 32));
        // With a 1040-high work area this is 1008; the message viewer's height limit below is
        // derived from it.
        MaxHeight = Math.Max(200, SystemParameters.WorkArea.Height - 32);
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Transparency lets the rounded surface and its shadow show without a square frame; WPF
        // accepts it only together with WindowStyle.None, which is set above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Foreground = Brush("#E2E8F0");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 14;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Merged before any button is built, because CreateButton looks up the DarkActionButton
        // style with FindResource, which throws if the key is missing.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/ObsaRix.Utils;component/DarkInteractionStyles.xaml", UriKind.Relative) });

        var layout = new Grid();
        // Four auto-sized rows for header, icon, message and actions; SizeToContent.Height then
        // makes the window as tall as they need.
        for (var i = 0; i < 4; i++)
        {
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // The outer margin leaves room inside the transparent window for the drop shadow drawn
        // around the surface.
        var surface = new Border
        {
            Name = "DialogSurface",
            Background = Brush("#191B24"),
            BorderBrush = Brush("#2C303D"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(12),
            Padding = new Thickness(28),
            Child = layout,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 0, Opacity = 0.3 }
        };
        Content = surface;
        layout.Children.Add(CreateHeader());

        // An explicit messageKind wins; otherwise the kind is inferred from the icon and the
        // button set.
        var statusIcon = CreateStatusIcon(messageKind ?? ResolveMessageKind(icon, buttons));
        Grid.SetRow(statusIcon, 1);
        layout.Children.Add(statusIcon);

        var message = new TextBlock
        {
            Name = "DialogMessage",
            Text = text ?? "",
            Foreground = Brush("#E2E8F0"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Screen readers get the whole message as the element's name; a null text becomes empty
        // both here and in Text.
        AutomationProperties.SetName(message, text ?? "");
        // Long text scrolls instead of growing the window, and disabling horizontal scrolling
        // keeps the width bounded so the text wraps. The height limit reserves 310 units for the
        // other rows and padding: 1008 − 310 = 698, with 64 as a floor on short screens.
        var messageViewer = new ScrollViewer
        {
            Content = message,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = Math.Max(64, MaxHeight - 310)
        };
        Grid.SetRow(messageViewer, 2);
        layout.Children.Add(messageViewer);

        var actions = CreateActions(buttons, defaultResult, negativeFirst);
        Grid.SetRow(actions, 3);
        layout.Children.Add(actions);

        Loaded += delegate
        {
            // First cannot fail, because CreateActions marks exactly one action button as default
            // and the close button is never default.
            actions.Children.OfType<Button>().First(button => button.IsDefault).Focus();
        };
        // Escape is consumed and treated as a dismissal, so Complete turns it into OK or Cancel,
        // or ignores it in Yes/No mode.
        PreviewKeyDown += delegate(object _, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Complete(MessageBoxResult.None);
        };
        // Handles closes that bypass Complete, such as a system close command or a Close call from
        // elsewhere. A recorded choice lets the close through. Yes/No mode cancels the close.
        // Otherwise Result gets the same fallback that Complete uses: OK for OK-only and Cancel
        // for everything else.
        Closing += delegate(object? _, CancelEventArgs e)
        {
            if (Result != MessageBoxResult.None)
            {
                return;
            }

            if (_mMessageBoxButton == MessageBoxButton.YesNo)
            {
                e.Cancel = true;
                return;
            }

            Result = _mMessageBoxButton == MessageBoxButton.OK
                ? MessageBoxResult.OK
                : MessageBoxResult.Cancel;
        };
    }

    /// <summary>
    /// Builds a header with a centred, wrapping title that also serves as the drag handle. An
    /// icon-only close button sits over it at the top right of the same grid cell.
    /// </summary>
    private Grid CreateHeader()
    {
        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 20),
            MinHeight = 32
        };
        // The 32-unit side margins keep the centred text clear of the 28-wide close button in this
        // cell, and keep it symmetric.
        var title = new TextBlock
        {
            Name = "DialogTitle",
            Text = Title,
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(32, 0, 32, 0)
        };
        // With no system title bar, dragging the title moves the window; DragMove is called only
        // while the left button is pressed, which it requires.
        title.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        };
        header.Children.Add(title);

        // Built through CreateButton so it gets the shared style and the Complete wiring; Complete
        // maps its None result to OK or Cancel.
        var close = CreateButton("关闭", MessageBoxResult.None, false);
        close.Name = "DialogClose";
        close.Content = new Path
        {
            Data = Geometry.Parse("M 2,2 L 10,10 M 10,2 L 2,10"),
            Width = 12,
            Height = 12,
            Stroke = Brush("#8E94A0"),
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        // The chained assignment also sets MinWidth, overriding the 104 minimum that CreateButton
        // gives action buttons.
        close.Width = close.MinWidth = 28;
        close.Height = 28;
        close.Padding = new Thickness(0);
        close.Margin = new Thickness(0);
        close.Background = Brushes.Transparent;
        close.BorderBrush = Brushes.Transparent;
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        // Disabled in Yes/No mode, matching Complete and the Closing handler, which both refuse a
        // dismissal without an answer.
        close.IsEnabled = _mMessageBoxButton != MessageBoxButton.YesNo;
        close.ToolTip = "关闭";
        header.Children.Add(close);
        return header;
    }

    /// <summary>
    /// Each kind picks one accent colour and one stroked path; Information and any unlisted kind
    /// take the last arm.
    /// </summary>
    private static Border CreateStatusIcon(MessageDialogKind kind)
    {
        var (color, data) = kind switch
        {
            MessageDialogKind.Success => ("#34D399", "M 5,12 L 10,17 L 19,7"),
            MessageDialogKind.Error => ("#F87171", "M 7,7 L 17,17 M 17,7 L 7,17"),
            MessageDialogKind.Warning => ("#FFF000", "M 12,5 L 12,14 M 12,18 L 12,18.2"),
            MessageDialogKind.Question => ("#00A0E9", "M 8,8 C 8,3 17,3 17,8 C 17,12 12,11 12,15 M 12,19 L 12,19.2"),
            _ => ("#00A0E9", "M 12,10 L 12,18 M 12,5.5 L 12,5.7")
        };

        // The fill and border reuse the accent's RGB digits with an alpha byte in front, so
        // "#34D399" becomes "#1A34D399" and "#4034D399"; this depends on a six-digit "#RRGGBB"
        // accent.
        var border = new Border
        {
            Name = "DialogIcon",
            Width = 68,
            Height = 68,
            CornerRadius = new CornerRadius(34),
            Background = Brush("#1A" + color.Substring(1)),
            BorderBrush = Brush("#40" + color.Substring(1)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 20)
        };
        // The 24-unit path element is scaled up to fill the 32-unit Viewbox.
        var viewbox = new Viewbox { Width = 32, Height = 32 };
        viewbox.Child = new Path
        {
            Width = 24,
            Height = 24,
            Data = Geometry.Parse(data),
            Stroke = Brush(color),
            StrokeThickness = 2.4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        border.Child = viewbox;
        // Gives the icon a spoken name per kind, with the same fallback arm as the colour choice.
        AutomationProperties.SetName(border, kind switch
        {
            MessageDialogKind.Success => "成功",
            MessageDialogKind.Error => "错误",
            MessageDialogKind.Warning => "警告",
            MessageDialogKind.Question => "询问",
            _ => "信息"
        });
        return border;
    }

    /// <summary>
    /// Hand and Stop share Error's value and Exclamation shares Warning's, so they map the same
    /// way. With no icon, an OK-only box shows Success and any other button set shows Warning.
    /// </summary>
    private static MessageDialogKind ResolveMessageKind(MessageBoxImage icon, MessageBoxButton buttons)
    {
        return icon switch
        {
            MessageBoxImage.Error => MessageDialogKind.Error,
            MessageBoxImage.Warning => MessageDialogKind.Warning,
            MessageBoxImage.Question => MessageDialogKind.Question,
            MessageBoxImage.Information => MessageDialogKind.Information,
            _ => buttons == MessageBoxButton.OK ? MessageDialogKind.Success : MessageDialogKind.Warning
        };
    }

    private WrapPanel CreateActions(MessageBoxButton buttons, MessageBoxResult defaultResult, bool negativeFirst)
    {
        var actions = new WrapPanel
        {
            Name = "DialogActions",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0)
        };
        // Yes/No/Cancel and any other unlisted button set get the three-button list.
        var options = buttons switch
        {
            MessageBoxButton.OK => new[] { MessageBoxResult.OK },
            MessageBoxButton.OKCancel => new[] { MessageBoxResult.OK, MessageBoxResult.Cancel },
            MessageBoxButton.YesNo => new[] { MessageBoxResult.Yes, MessageBoxResult.No },
            _ => new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel }
        };
        // The default is matched against the standard order before any reordering and otherwise
        // falls back to its first entry. For example, OKCancel with defaultResult None makes OK
        // the default even though OK is shown second.
        var defaultOption = options.Contains(defaultResult) ? defaultResult : options[0];
        // OK/Cancel always shows Cancel first; Yes/No does so only when negativeFirst is set; the
        // three-button list keeps its order.
        if (buttons == MessageBoxButton.OKCancel)
        {
            options = [MessageBoxResult.Cancel, MessageBoxResult.OK];
        }
        else if (negativeFirst && buttons == MessageBoxButton.YesNo)
        {
            options = [MessageBoxResult.No, MessageBoxResult.Yes];
        }

        foreach (var option in options)
        {
            // The last arm only ever receives Cancel here, since the lists hold nothing else.
            var text = option switch
            {
                MessageBoxResult.OK => "确认",
                MessageBoxResult.Yes => "是",
                MessageBoxResult.No => "否",
                _ => "取消"
            };
            actions.Children.Add(CreateButton(text, option, option == defaultOption));
        }

        return actions;
    }

    private Button CreateButton(string text, MessageBoxResult result, bool isDefault)
    {
        // OK and Yes get the accent background; No, Cancel and the close button get the neutral
        // one.
        var primary = result is MessageBoxResult.OK or MessageBoxResult.Yes;
        var button = new Button
        {
            Content = text,
            MinWidth = 104,
            Height = 42,
            Padding = new Thickness(18, 8, 18, 8),
            Margin = new Thickness(5, 4, 5, 4),
            FontWeight = FontWeights.SemiBold,
            Style = (Style)FindResource("DarkActionButton"),
            IsDefault = isDefault,
            Background = Brush(primary ? "#00A0E9" : "#252934"),
            Foreground = Brushes.White
        };
        AutomationProperties.SetName(button, text);
        // Every button, including the header close button, ends in Complete with its own result.
        button.Click += delegate { Complete(result); };
        return button;
    }

    /// <summary>
    /// This is the single exit for choices. A None result means a dismissal: Yes/No mode ignores
    /// it, an OK-only box turns it into OK, and every other box turns it into Cancel.
    /// </summary>
    private void Complete(MessageBoxResult result)
    {
        if (result == MessageBoxResult.None)
        {
            if (_mMessageBoxButton == MessageBoxButton.YesNo)
            {
                return;
            }

            result = _mMessageBoxButton == MessageBoxButton.OK
                ? MessageBoxResult.OK
                : MessageBoxResult.Cancel;
        }

        Result = result;
        Close();
    }

    private static SolidColorBrush Brush(string color)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        // A frozen brush can no longer be changed, which lets WPF skip change tracking and share
        // it freely.
        brush.Freeze();
        return brush;
    }
}
