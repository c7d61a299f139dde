/*
 * Builds the WPF editor for one step: a colour field with a live swatch and a button that picks a
 * colour from the screen, plus a 0–100 slider, all appended to DetailsPanel. The pick button calls
 * BeginColorPick, which opens a full-screen translucent overlay through CopySelectedSteps. A left
 * click there reports a point, ReadPixelColor turns it into a colour string, and that string is
 * written into the text box, whose TextChanged handler refreshes the swatch through
 * ApplyColorPreview. The isBusy flag is set while the overlay is open, so a second request in that
 * time is ignored. Helpers also build an image card, locate a file among candidate folders and
 * insert a step after the current selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json.Linq;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRix.BLL;
using CalteTra.BLL;
using CalteTra.Model;

namespace App
{
    public sealed partial class ActionStepsWindow : Window
    {
        /// <summary>
        /// Returns a 155-pixel-high, rounded, dark frame whose Grid layers a stretched Image, which
        /// has no Source yet, beneath a centred, wrapped white text with a 12-pixel margin.
        /// </summary>
        private static Border CreateImageCard()
        {
            var placeholder = new Grid();
            placeholder.Children.Add(new Image { Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch });
            placeholder.Children.Add(new TextBlock { Text = ResourceStrings.aac(-1623139020), Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) });
            var frame = new Border { Height = 155, Margin = new Thickness(0, 0, 0, 12), Background = new SolidColorBrush(Color.FromRgb(24, 27, 31)), BorderBrush = new SolidColorBrush(Color.FromRgb(70, 75, 82)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), ClipToBounds = true };
            frame.Child = placeholder;
            return frame;
        }

        /// <summary>
        /// Checks three candidate paths in order: two nested folders under the application base
        /// directory, then the base directory itself. It returns the first path for which
        /// File.Exists is true, or null when none exists.
        /// </summary>
        private static string ResolveFilePath(string f)
        {
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return new string[3]
            {
                Path.Combine(baseDirectory, ResourceStrings.aac(-1623130445), ResourceStrings.aac(-1623134111), ResourceStrings.aac(-1623150439), f),
                Path.Combine(baseDirectory, ResourceStrings.aac(-1623134111), ResourceStrings.aac(-1623150439), f),
                Path.Combine(baseDirectory, f)
            }.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Reads a colour value and a number from f by key once, when the panel is built. Each call
        /// appends a new panel to DetailsPanel rather than replacing an earlier one.
        /// </summary>
        private void BuildStepEditor(JObject f, ActionStepsModel p)
        {
            Border tempPreview = null;
            StackPanel stackPanel = new StackPanel
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 5.0)
            };
            
            StackPanel stackPanel3;
            TextBlock element = new TextBlock
            {
                Text = ResourceStrings.aac(-1623150441),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };

            var colorPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            TextBlock label = new TextBlock { Text = ResourceStrings.aac(-1623150408), Width = 70.0, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            tempPreview = new Border { Width = 26.0, Height = 26.0, CornerRadius = new CornerRadius(5.0), BorderBrush = System.Windows.Media.Brushes.Gray, BorderThickness = new Thickness(1.0), Margin = new Thickness(0.0, 0.0, 7.0, 0.0) };
            TextBox tempColor = new TextBox
            {
                Width = 100.0,
                Padding = new Thickness(5.0),
                Text = (f[ResourceStrings.aac(-1623136615)]?.ToString() ?? string.Empty),
                ToolTip = ResourceStrings.aac(-1623150391)
            };
            Button pickWindowButton = new Button
            {
                Content = ResourceStrings.aac(-1623150362),
                Width = 58.0,
                Margin = new Thickness(7.0, 0.0, 0.0, 0.0),
                ToolTip = ResourceStrings.aac(-1623150349)
            };
            // Called once up front because TextChanged fires only on later edits, so without it
            // the swatch would not match the initial text.
            ApplyColorPreview(tempPreview, tempColor.Text);
            tempColor.TextChanged += delegate
            {
                ApplyColorPreview(tempPreview, tempColor.Text);
            };
            pickWindowButton.Click += delegate
            {
                // The callback runs only for a completed pick. Assigning Text raises TextChanged,
                // which redraws the swatch.
                BeginColorPick(delegate (string color)
                {
                    tempColor.Text = color;
                });
            };
            colorPanel.Children.Add(label);
            colorPanel.Children.Add(tempPreview);
            colorPanel.Children.Add(tempColor);
            colorPanel.Children.Add(pickWindowButton);

            stackPanel3 = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
            };
            
            TextBlock label2 = new TextBlock
            {
                Text = ResourceStrings.aac(-1623149794),
                Width = 70.0,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Slider tempSlider = new Slider
            {
                Minimum = 0.0,
                Maximum = 100.0,
                TickFrequency = 1.0,
                IsSnapToTickEnabled = true,
                Width = 165.0,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // A missing key or non-numeric text falls back to 20, using the current culture's
            // number format. For example, "abc" gives 20, "150" becomes 100 after the clamp and
            // "-5" becomes 0.
            if (!double.TryParse((f[ResourceStrings.aac(-1623136593)]?.ToString()), out var result5))
            {
                result5 = 20.0;
            }

            tempSlider.Value = Math.Clamp(result5, 0.0, 100.0);
            TextBlock tempText = new TextBlock
            {
                Text = ((int)tempSlider.Value).ToString(),
                Width = 34.0,
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right
            };
            // Snapping to ticks of 1 keeps the value whole, so the int cast only removes a
            // trailing ".0".
            tempSlider.ValueChanged += delegate
            {
                tempText.Text = ((int)tempSlider.Value).ToString();
            };
            stackPanel3.Children.Add(label2);
            stackPanel3.Children.Add(tempSlider);
            stackPanel3.Children.Add(tempText);
            // Children are added in display order: title, colour row, slider row.
            stackPanel.Children.Add(element);
            stackPanel.Children.Add(colorPanel);
            stackPanel.Children.Add(stackPanel3);
            DetailsPanel.Children.Add(stackPanel);
        }

        /// <summary>
        /// Puts the swatch in one of three states: empty text gives a transparent fill, a gray
        /// border and the empty-state tooltip; valid text gives a filled swatch; anything else is
        /// marked invalid.
        /// </summary>
        private static void ApplyColorPreview(Border preview, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                preview.Background = System.Windows.Media.Brushes.Transparent;
                preview.BorderBrush = System.Windows.Media.Brushes.Gray;
                preview.ToolTip = ResourceStrings.aac(-1623149783);
                return;
            }
            try
            {
                // The pattern decides which text may reach ColorConverter. Null-safe trimming is
                // kept even though empty text has already returned.
                if (Regex.IsMatch(text?.Trim() ?? string.Empty, ResourceStrings.aac(-1623149776)))
                {
                    // ConvertFromString can still throw for text that matches the pattern, and the
                    // empty catch routes that case to the invalid state below.
                    System.Windows.Media.Color color = (System.Windows.Media.Color)ColorConverter.ConvertFromString(text.Trim());
                    preview.Background = new SolidColorBrush(color);
                    preview.BorderBrush = System.Windows.Media.Brushes.Gray;
                    // The tooltip shows the trimmed text in upper case, so " #ff00aa" displays as
                    // "#FF00AA".
                    preview.ToolTip = text.Trim().ToUpperInvariant();
                    return;
                }
            }
            catch
            {
            }
            // Reached when the pattern fails or the conversion throws: a transparent fill with an
            // IndianRed border marks the input as invalid.
            preview.Background = System.Windows.Media.Brushes.Transparent;
            preview.BorderBrush = System.Windows.Media.Brushes.IndianRed;
            preview.ToolTip = ResourceStrings.aac(-1623149736);
        }

        /// <summary>
        /// Reads the colour of the picked point; a pick cancelled by a key or by closing the
        /// overlay leaves the colour as it was.
        /// </summary>
        private void BeginColorPick(Action<string> f)
        {
            // The first status compared is the one the overlay's Closed handler sends, and the
            // second is the one its key handler sends. Both return without changing the colour.
            // Either click status reads the pixel at pX, pY.
            this.CopySelectedSteps(delegate (int pX, int pY, string status)
            {
                if (status == ResourceStrings.aac(-1623135508) || status == ResourceStrings.aac(-1623134081))
                {
                    return;
                }
                f(ReadPixelColor(pX, pY));
            });
        }

        /// <summary>
        /// Shows a borderless, topmost, 45-alpha black overlay across the whole virtual screen with
        /// a crosshair cursor and a centred prompt. It reports exactly one (x, y, status) to f,
        /// unless a busy flag is already set, in which case it returns without calling f at all.
        /// </summary>
        private void CopySelectedSteps(Action<int, int, string> f)
        {
            if (isBusy || isCopyBusy || isColorPickBusy)
            {
                return;
            }
            Window window = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                AllowsTransparency = true,
                Background = new SolidColorBrush(Color.FromArgb(45, 0, 0, 0)),
                Cursor = System.Windows.Input.Cursors.Cross,
                Left = SystemParameters.VirtualScreenLeft,
                Top = SystemParameters.VirtualScreenTop,
                Width = SystemParameters.VirtualScreenWidth,
                Height = SystemParameters.VirtualScreenHeight,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Content = new TextBlock
                {
                    Text = ResourceStrings.aac(-1623149681),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 24.0,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            // finished lets only the first click or key press report a result. closingByCode,
            // together with finished, tells the Closed handler that a result has already been
            // reported.
            bool finished = false;
            bool closingByCode = false;
            // Any other way of closing, without a prior click or key press, reports (0, 0) with
            // the close status.
            window.Closed += delegate
            {
                if (closingByCode && finished)
                {
                    return;
                }
                f(0, 0, ResourceStrings.aac(-1623135508));
            };
            window.PreviewMouseLeftButtonDown += delegate
            {
                if (!finished)
                {
                    finished = true;
                    // When the cursor point is available, it is converted to client coordinates of
                    // the window under it. Otherwise screenPoint is divided by this window's DPI
                    // scale; for example, X 300 at a scale of 1.5 gives 200.
                    if (AutomationWindowManager.TryGetCursorScreenPoint(out var _, out var screenPoint))
                    {
                        Interaction.GetClientPoint(Interaction.GetWindowFromPoint(screenPoint), screenPoint, out var clientPoint);
                        f((int)clientPoint.X, (int)clientPoint.Y, ResourceStrings.aac(-1622528750));
                    }
                    else
                    {
                        f((int)((double)screenPoint.X / VisualTreeHelper.GetDpi(this).DpiScaleX), (int)((double)screenPoint.Y / VisualTreeHelper.GetDpi(this).DpiScaleY), ResourceStrings.aac(-1623135505));
                    }
                    // Set before Close because Closed fires during Close; the handler then sees
                    // both flags and skips the second report.
                    closingByCode = true;
                    window.Close();
                }
            };
            window.PreviewKeyDown += delegate
            {
                if (!finished)
                {
                    finished = true;
                    // Any key press ends the pick with (0, 0) and the key status.
                    f(0, 0, ResourceStrings.aac(-1623134081));
                    closingByCode = true;
                    window.Close();
                }
            };
            // ShowDialog blocks until the overlay closes, and isBusy stays true for that whole
            // time, which turns away re-entrant calls.
            isBusy = true;
            try
            {
                window.ShowDialog();
                isBusy = false;
            }
            catch
            {
                // On an exception, the flag is cleared and the overlay is closed unless a close is
                // already in progress. The exception is then rethrown to the caller.
                isBusy = false;
                if (!closingByCode)
                {
                    window.Close();
                }
                throw;
            }
        }

        /// <summary>
        /// Passes the coordinates to the screen reader unchanged and returns its colour string.
        /// </summary>
        private static string ReadPixelColor(int f, int p)
        {
            return AutomationColorWait.ReadScreenPixelColor(f, p);
        }

        private void InsertStep(ActionStepsModel f)
        {
            // Takes the highest index among the selected steps, or -1 if none are selected. For
            // example, with steps selected at 2 and 5, the new step goes in at index 6.
            int num = Enumerable.Max(Enumerable.DefaultIfEmpty(AutomationStepEditing.GetSelectedIndices(this.steps, Enumerable.Cast<ActionStepsModel>(StepList.SelectedItems)), -1));
            if (num >= 0)
            {
                this.steps.Insert(num + 1, f);
            }
            else
            {
                this.steps.Add(f);
            }
            // Replaces the selection with only the newly inserted step.
            this.ReselectSteps(new ActionStepsModel[1] { f });
        }
    }
}
