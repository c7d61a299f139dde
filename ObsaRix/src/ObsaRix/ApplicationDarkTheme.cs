/*
 * Applies a dark palette to the whole WPF application at run time. Enable installs a scroll-bar
 * style and a class handler for Loaded on every FrameworkElement; each loaded element, plus the
 * whole visual tree under windows, pages and user controls, passes through ApplyElement, which
 * recolors it by type and mostly replaces only brushes that look like light or neutral defaults.
 * Windows with a native frame also get a dark DWM title bar, reapplied on activation changes and
 * on system theme messages through a per-window hook. Per-window flags are kept in private
 * attached properties, not in fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace ObsaRix
{
    internal static class ApplicationDarkTheme
    {
        private const int DwmUseImmersiveDarkMode = 20;
        private const int DwmUseImmersiveDarkModeBefore20H1 = 19;
        private const int DwmCaptionColor = 35;
        private const int DwmTextColor = 36;
        private const int WindowSettingChanged = 0x001A;
        private const int WindowThemeChanged = 0x031A;
        private const int WindowDwmColorizationChanged = 0x0320;
        /// <summary>
        /// Makes Enable idempotent: a second call returns before registering the Loaded class
        /// handler again, which would otherwise run every element through ApplyElement twice per
        /// load.
        /// </summary>
        private static bool _mApplicationDarkThemeEnabled;
        /// <summary>
        /// Set once the theme-message hook is added, so repeated title-bar applications add at most
        /// one hook per window.
        /// </summary>
        private static readonly DependencyProperty _mDependencyPropertyNativeTitleHooked =
            DependencyProperty.RegisterAttached(
                "NativeTitleHooked", typeof(bool), typeof(ApplicationDarkTheme), new PropertyMetadata(false));
        /// <summary>
        /// True while a title-bar refresh is waiting on the dispatcher, so a burst of theme
        /// messages queues only one refresh.
        /// </summary>
        private static readonly DependencyProperty _mDependencyPropertyNativeTitleRefreshQueued =
            DependencyProperty.RegisterAttached(
                "NativeTitleRefreshQueued", typeof(bool), typeof(ApplicationDarkTheme), new PropertyMetadata(false));
        /// <summary>
        /// Records whether DWM accepted both the caption and the text color on the most recent
        /// attempt.
        /// </summary>
        private static readonly DependencyProperty _mDependencyPropertyNativeTitleColorsApplied =
            DependencyProperty.RegisterAttached(
                "NativeTitleColorsApplied", typeof(bool), typeof(ApplicationDarkTheme), new PropertyMetadata(false));
        /// <summary>
        /// Inherits down the element tree, so marking a container exempts all its descendants from
        /// recoloring; exempt windows still receive the dark title bar.
        /// </summary>
        private static readonly DependencyProperty _mDependencyPropertyPreserveLocalPalette =
            DependencyProperty.RegisterAttached(
                "PreserveLocalPalette",
                typeof(bool),
                typeof(ApplicationDarkTheme),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr windowHandle,
            int attribute,
            ref int attributeValue,
            int attributeSize);

        internal static void PreserveLocalPalette(FrameworkElement element)
        {
            element.SetValue(_mDependencyPropertyPreserveLocalPalette, true);
        }

        internal static void Enable()
        {
            if (_mApplicationDarkThemeEnabled)
            {
                return;
            }

            _mApplicationDarkThemeEnabled = true;
            // Keyed by type, this becomes the implicit style for every ScrollBar that does not set
            // its own Style.
            Application.Current.Resources[typeof(ScrollBar)] = MainWindowAppearance.ScrollBarStyle();
            // A class handler fires for the Loaded event of every FrameworkElement, including
            // elements created after this call, and runs before instance handlers.
            EventManager.RegisterClassHandler(
                typeof(FrameworkElement),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnElementLoaded));
        }

        private static void OnElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }
            ApplyElement(element);
            if (element is Window || element is Page || element is UserControl)
            {
                // Only these roots trigger a full walk, so children realized before their own
                // Loaded event are still covered; an element can therefore pass through
                // ApplyElement more than once, and each rule must tolerate running again on its
                // own output.
                ApplyVisualTree(element);
            }
        }

        private static void ApplyVisualTree(DependencyObject root)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var index = 0; index < count; index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is FrameworkElement frameworkElement)
                {
                    ApplyElement(frameworkElement);
                }
                // Recursion descends into every visual child, not only FrameworkElements, so
                // elements beneath plain Visuals are still reached.
                ApplyVisualTree(child);
            }
        }

        private static void ApplyElement(FrameworkElement element)
        {
            // The inherited opt-out is checked first: exempt elements keep every brush, and only a
            // Window still gets its native title bar.
            if ((bool)element.GetValue(_mDependencyPropertyPreserveLocalPalette))
            {
                if (element is Window localPaletteWindow)
                {
                    ApplyNativeDarkTitleBar(localPaletteWindow);
                }
                return;
            }
            // Type tests run in order and the first match returns, so specific controls such as
            // TextBoxBase, DataGrid and Button must stay above the generic Control case, which
            // would otherwise catch them.
            if (element is Window window)
            {
                // Transparent windows keep their Background so the transparent fill is not
                // covered.
                if (!window.AllowsTransparency)
                {
                    window.Background = MainWindowAppearance.Surface;
                }
                window.Foreground = MainWindowAppearance.Text;
                window.FontFamily = new FontFamily("Microsoft YaHei UI");
                window.UseLayoutRounding = true;
                ApplyNativeDarkTitleBar(window);
                return;
            }

            if (element is TextBlock textBlock)
            {
                // ReadLocalValue returns UnsetValue when nothing is set locally, so inherited or
                // styled foregrounds are left alone and only explicit brushes are remapped.
                var localForeground = textBlock.ReadLocalValue(TextBlock.ForegroundProperty);
                if (localForeground != DependencyProperty.UnsetValue && localForeground is Brush)
                {
                    textBlock.Foreground = ResolveNeutralText(textBlock.Foreground);
                }
                return;
            }

            if (element is Border border)
            {
                if (IsLightNeutral(border.Background))
                {
                    border.Background = MainWindowAppearance.Card;
                }
                if (IsNeutralBorder(border.BorderBrush))
                {
                    border.BorderBrush = MainWindowAppearance.Outline;
                }
                return;
            }

            if (element is Panel panel)
            {
                if (IsLightNeutral(panel.Background))
                {
                    panel.Background = MainWindowAppearance.Surface;
                }
                return;
            }

            // Text inputs are recolored unconditionally, whatever brushes they had before.
            if (element is TextBoxBase textBox)
            {
                textBox.Background = MainWindowAppearance.Card;
                textBox.Foreground = MainWindowAppearance.Text;
                textBox.BorderBrush = MainWindowAppearance.Outline;
                textBox.CaretBrush = MainWindowAppearance.Cyan;
                textBox.SelectionBrush = MainWindowAppearance.Cyan;
                return;
            }

            if (element is PasswordBox passwordBox)
            {
                passwordBox.Background = MainWindowAppearance.Card;
                passwordBox.Foreground = MainWindowAppearance.Text;
                passwordBox.BorderBrush = MainWindowAppearance.Outline;
                passwordBox.CaretBrush = MainWindowAppearance.Cyan;
                return;
            }

            if (element is DataGrid dataGrid)
            {
                dataGrid.Background = MainWindowAppearance.Surface;
                dataGrid.Foreground = MainWindowAppearance.Text;
                dataGrid.BorderBrush = MainWindowAppearance.Outline;
                dataGrid.RowBackground = MainWindowAppearance.Card;
                dataGrid.AlternatingRowBackground = MainWindowAppearance.Brush("#171920");
                dataGrid.HorizontalGridLinesBrush = MainWindowAppearance.Outline;
                dataGrid.VerticalGridLinesBrush = MainWindowAppearance.Outline;
                return;
            }

            if (element is ComboBox || element is ListBox || element is TreeView || element is DatePicker)
            {
                var control = (Control)element;
                control.Background = MainWindowAppearance.Card;
                control.Foreground = MainWindowAppearance.Text;
                control.BorderBrush = MainWindowAppearance.Outline;
                return;
            }

            if (element is Button button)
            {
                // Captured before the background is replaced so the foreground test below still
                // sees the original brush; text is remapped when the button was light neutral or
                // has no colored or gradient fill, which leaves text on colored buttons intact.
                var hasLightNeutralBackground = IsLightNeutral(button.Background);
                if (hasLightNeutralBackground)
                {
                    button.Background = MainWindowAppearance.Card;
                }
                if (IsNeutralBorder(button.BorderBrush))
                {
                    button.BorderBrush = MainWindowAppearance.Outline;
                }
                if (hasLightNeutralBackground || !HasSemanticBackground(button.Background))
                {
                    button.Foreground = ResolveNeutralText(button.Foreground);
                }
                return;
            }

            if (element is ProgressBar progressBar)
            {
                if (IsLightNeutral(progressBar.Background))
                {
                    progressBar.Background = MainWindowAppearance.Card;
                }
                if (IsNeutralBorder(progressBar.BorderBrush))
                {
                    progressBar.BorderBrush = MainWindowAppearance.Outline;
                }
                return;
            }

            if (element is ScrollViewer scrollViewer)
            {
                if (IsLightNeutral(scrollViewer.Background))
                {
                    scrollViewer.Background = MainWindowAppearance.Surface;
                }
                return;
            }

            if (element is Control genericControl)
            {
                if (IsLightNeutral(genericControl.Background))
                {
                    genericControl.Background = MainWindowAppearance.Card;
                }
                if (IsNeutralBorder(genericControl.BorderBrush))
                {
                    genericControl.BorderBrush = MainWindowAppearance.Outline;
                }
                // Unlike the cases above, the foreground of any remaining Control always passes
                // through ResolveNeutralText.
                genericControl.Foreground = ResolveNeutralText(genericControl.Foreground);
            }
        }

        private static void ApplyNativeDarkTitleBar(Window window)
        {
            // Transparent, borderless and WindowChrome windows are skipped, and so is a window
            // whose HWND does not exist yet; in that case no activation handlers are attached, so
            // a later call has to apply the title bar.
            if (window.AllowsTransparency || window.WindowStyle == WindowStyle.None ||
                WindowChrome.GetWindowChrome(window) != null)
            {
                return;
            }
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            var darkMode = 1;
            // A nonzero HRESULT for DwmUseImmersiveDarkMode makes it retry with the older
            // attribute id; the result of the retry is ignored.
            if (DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref darkMode, sizeof(int)) != 0)
            {
                DwmSetWindowAttribute(handle, DwmUseImmersiveDarkModeBefore20H1, ref darkMode, sizeof(int));
            }
            // Caption and text colors are set only on build 22000 and later;
            // MainWindowAppearance.TitleBar and White must be SolidColorBrush instances or these
            // casts throw.
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                var captionColor = ((SolidColorBrush)MainWindowAppearance.TitleBar).Color;
                var textColor = ((SolidColorBrush)MainWindowAppearance.White).Color;
                var captionColorRef = ToColorRef(captionColor);
                var textColorRef = ToColorRef(textColor);
                var captionResult = DwmSetWindowAttribute(handle, DwmCaptionColor, ref captionColorRef, sizeof(int));
                var textResult = DwmSetWindowAttribute(handle, DwmTextColor, ref textColorRef, sizeof(int));
                window.SetValue(_mDependencyPropertyNativeTitleColorsApplied, captionResult == 0 && textResult == 0);
            }
            // Removing before adding keeps exactly one subscription per event however often this
            // runs; removing a handler that was never added does nothing.
            window.Activated -= OnNativeTitleStateChanged;
            window.Deactivated -= OnNativeTitleStateChanged;
            window.Activated += OnNativeTitleStateChanged;
            window.Deactivated += OnNativeTitleStateChanged;
            if ((bool)window.GetValue(_mDependencyPropertyNativeTitleHooked))
            {
                return;
            }
            if (HwndSource.FromHwnd(handle) is { } source)
            {
                source.AddHook(OnNativeTitleThemeMessage);
                window.SetValue(_mDependencyPropertyNativeTitleHooked, true);
            }
        }

        private static void OnNativeTitleStateChanged(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                ApplyNativeDarkTitleBar(window);
            }
        }

        private static IntPtr OnNativeTitleThemeMessage(
            IntPtr hwnd,
            int message,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            switch (message)
            {
                case WindowSettingChanged:
                case WindowThemeChanged:
                case WindowDwmColorizationChanged:
                    // Windows that are shutting down, or that already have a refresh queued, are
                    // skipped; the refresh runs at Background priority, so a burst of messages
                    // collapses into one ApplyNativeDarkTitleBar call.
                    if (HwndSource.FromHwnd(hwnd)?.RootVisual is not Window window ||
                        window.Dispatcher.HasShutdownStarted || window.Dispatcher.HasShutdownFinished ||
                        (bool)window.GetValue(_mDependencyPropertyNativeTitleRefreshQueued))
                    {
                        return IntPtr.Zero;
                    }
                    window.SetValue(_mDependencyPropertyNativeTitleRefreshQueued, true);
                    window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            // The flag is cleared before reapplying, so a message that arrives
                            // during the refresh can queue another one.
                            window.SetValue(_mDependencyPropertyNativeTitleRefreshQueued, false);
                            if (!window.Dispatcher.HasShutdownStarted)
                            {
                                ApplyNativeDarkTitleBar(window);
                            }
                        }));
                    break;
            }
            // handled is never set, so these messages still reach the window's normal processing.
            return IntPtr.Zero;
        }

        private static int ToColorRef(Color color)
        {
            // Packs the color into the 0x00BBGGRR COLORREF layout and drops alpha: R 0x12, G 0x34,
            // B 0x56 gives 0x563412.
            return color.R | (color.G << 8) | (color.B << 16);
        }

        private static Brush ResolveNeutralText(Brush foreground)
        {
            // Only solid neutral brushes are remapped: luminance at or above 0.72 is already light
            // and kept, below 0.42 becomes Text, and anything between becomes Muted. Black gives 0
            // and maps to Text; #808080 gives 128/255 ≈ 0.50 and maps to Muted.
            if (!TryGetSolidColor(foreground, out var color) || !IsNeutral(color))
            {
                return foreground;
            }
            var luminance = GetLuminance(color);
            if (luminance >= 0.72)
            {
                return foreground;
            }
            return luminance < 0.42 ? MainWindowAppearance.Text : MainWindowAppearance.Muted;
        }

        private static bool IsLightNeutral(Brush brush)
        {
            // Transparent and non-solid brushes never count as light, so they stay untouched;
            // #F0F0F0 has luminance ≈ 0.94 and qualifies, and #C0C0C0 at ≈ 0.75 also does.
            return TryGetSolidColor(brush, out var color) && color.A > 0 && IsNeutral(color) &&
                   GetLuminance(color) >= 0.72;
        }

        private static bool IsNeutralBorder(Brush brush)
        {
            return TryGetSolidColor(brush, out var color) && color.A > 0 && IsNeutral(color);
        }

        private static bool HasSemanticBackground(Brush brush)
        {
            // Gradients count as semantic without their stops being inspected; a null or fully
            // transparent brush does not.
            if (brush is GradientBrush)
            {
                return true;
            }
            return TryGetSolidColor(brush, out var color) && color.A > 0 && !IsNeutral(color);
        }

        private static bool TryGetSolidColor(Brush brush, out Color color)
        {
            // A null brush fails the pattern and reports Transparent, so callers treat it as
            // having no color.
            if (brush is SolidColorBrush solidColorBrush)
            {
                color = solidColorBrush.Color;
                return true;
            }
            color = Colors.Transparent;
            return false;
        }

        private static bool IsNeutral(Color color)
        {
            var maximum = Math.Max(color.R, Math.Max(color.G, color.B));
            var minimum = Math.Min(color.R, Math.Min(color.G, color.B));
            // Grayness is the spread between the largest and smallest channel: #E0E4F0 spreads 240
            // − 224 = 16 and is neutral, while #FF0000 spreads 255 and is not.
            return maximum - minimum <= 24;
        }

        private static double GetLuminance(Color color)
        {
            // Weights green most, then red, then blue, on the raw 0–255 bytes with no gamma
            // correction; the result runs from 0 to 1 and ignores alpha, which is why callers
            // check A separately.
            return (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255.0;
        }
    }
}
