/*
 * Builds the parameter editors that appear in DetailsPanel for one action step, plus the helpers
 * they use. Each editor reads its starting value from a JObject of parameters. On every user
 * change it writes the new value back into that object and re-serializes the whole object,
 * compactly, into step.as_user_params, so the step's JSON always matches the controls. A modal
 * dialog lets a text box be edited at full size, and ValidateSteps2 rechecks the stored speech
 * settings of all steps before they are accepted. The image helpers build a preview box, fill it
 * from a file path, and report the loaded bitmap's pixel size through a callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Xml;
using LiveCharts;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaRix.BLL;
using ObsaRix.Data;
using ObsaRix.Service;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace App
{
    public sealed partial class ActionStepsWindow : System.Windows.Window
    {
        /// <summary>
        /// Adds a checkbox tied to one parameter key. It starts checked only when the stored
        /// value's string form equals one particular resource string, so a missing key (null) or
        /// any other value shows unchecked.
        /// </summary>
        private void AddCheckBoxParam(JObject parameters, ActionStepsModel step) {
            CheckBox checkBox = new CheckBox {
                Content = ResourceStrings.aac(-1623148576),
                IsChecked = (((object) parameters[ResourceStrings.aac(-1623136314)])?.ToString() == ResourceStrings.aac(-1623136297)),
                Margin = new Thickness(0, 8, 0, 8)
            };
            (checkBox).Checked += delegate {
                // Checking and unchecking write two different resource strings under the same key,
                // never a JSON boolean, and each write is followed by a full compact
                // re-serialization of the parameters.
                parameters[ResourceStrings.aac(-1623136314)] = ResourceStrings.aac(-1623136297);
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            };
            (checkBox).Unchecked += delegate {
                parameters[ResourceStrings.aac(-1623136314)] = ResourceStrings.aac(-1623136279);
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            };
            (DetailsPanel.Children).Add(checkBox);
            (DetailsPanel.Children).Add(new TextBlock {
                Text = ResourceStrings.aac(-1623149053),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        /// <summary>
        /// Adds a label and combo box row for one key. When defaultOption is not blank it is placed
        /// first, ahead of options, so it becomes Items[0].
        /// </summary>
        private void AddComboParam(string label, string key, string[] options, JObject parameters, ActionStepsModel step, string defaultOption) {
            StackPanel row = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 10)
            };
            TextBlock labelText = new TextBlock {
                Text = label,
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold
            };
            ComboBox typeSelector = (new ComboBox {
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center
            });
            ResourceFactory.py(typeSelector);
            // One specific key switches the row to a stacked layout: the label takes its natural
            // width and wraps above a combo that stretches to full width.
            if (key == ResourceStrings.aac(-1623136364)) {
                (row).Orientation = Orientation.Vertical;
                (labelText).Width = double.NaN;
                (labelText).TextWrapping = TextWrapping.Wrap;
                (labelText).Margin = new Thickness(0, 0, 0, 6);
                (typeSelector).Width = double.NaN;
                (typeSelector).HorizontalAlignment = HorizontalAlignment.Stretch;
                (typeSelector).HorizontalContentAlignment = HorizontalAlignment.Left;
            }
            if (!string.IsNullOrWhiteSpace(defaultOption)) {
                (typeSelector.Items).Add(defaultOption);
            }
            foreach (string option in options) {
                (typeSelector.Items).Add(option);
            }
            // A missing key becomes an empty string, which then fails the options check below.
            string current = (((object) parameters[key])?.ToString() ?? string.Empty);
            // Only values found in options are restored; anything else falls back to Items[0]. For
            // example, with options {"A","B"} and default "D", a stored "C" selects "D", and a
            // stored "D" also selects "D" through the fallback, because Contains checks options,
            // not Items.
            typeSelector.SelectedItem = options.Contains(current) ? current : typeSelector.Items[0];
            (typeSelector).SelectionChanged += delegate {
                // The initial selection is set before this handler is attached, so opening the
                // editor does not rewrite the JSON. Only a real change stores the chosen item's
                // string.
                parameters[key] = typeSelector.SelectedItem.ToString();
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            };
            (row.Children).Add(labelText);
            (row.Children).Add(typeSelector);
            (DetailsPanel.Children).Add(row);
        }
        /// <summary>
        /// Opens a modal dialog owned by this window that edits a copy of source's text. The dialog
        /// shares the window's background, foreground and resources so styles match. Only the
        /// confirm button copies the text back; Escape or closing the window discards it.
        /// </summary>
        private void OpenMultilineEditor(TextBox source, string label) {
            Window dialog = new Window {
                Owner = this,
                Title = ResourceStrings.aac(-1623148838) + label.TrimEnd(new char[] { '：', ':' }),
                Width = Math.Min(800, SystemParameters.WorkArea.Width),
                Height = Math.Min(600, SystemParameters.WorkArea.Height),
                MinWidth = 320,
                MinHeight = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background,
                Foreground = Foreground,
                Resources = Resources,
                ShowInTaskbar = false
            };
            Grid layout = new Grid {
                Margin = new Thickness(16)
            };
            (layout.RowDefinitions).Add(new RowDefinition {
                Height = new GridLength(1, GridUnitType.Star)
            });
            (layout.RowDefinitions).Add(new RowDefinition {
                Height = GridLength.Auto
            });
            TextBox editor = new TextBox();
            (editor).Text = source.Text;
            (editor).AcceptsReturn = true;
            (editor).AcceptsTab = true;
            editor.TextAlignment = TextAlignment.Left;
            (editor).HorizontalContentAlignment = HorizontalAlignment.Left;
            (editor).VerticalContentAlignment = VerticalAlignment.Top;
            (editor).Padding = new Thickness(10);
            (editor).FontFamily = new FontFamily(ResourceStrings.aac(-1623148819));
            (editor).FontSize = 16;
            // With no wrapping, long lines scroll horizontally through the Auto scrollbars set
            // below.
            editor.TextWrapping = TextWrapping.NoWrap;
            // Copying MaxLength means the dialog cannot accept more typed text than the source box
            // would.
            editor.MaxLength = source.MaxLength;
            (editor).HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            (editor).VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            Button confirmButton = new Button {
                Content = ResourceStrings.aac(-1623148802),
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 90,
                Margin = new Thickness(0, 12, 0, 0)
            };
            confirmButton.Click += delegate {
                // Setting source.Text raises source's TextChanged when the text differs, so any
                // handler bound to source stores the edited value the same way as typing would.
                source.Text = editor.Text;
                dialog.Close();
            };
            dialog.PreviewKeyDown += (sender, e) => {
                if (e.Key == Key.Escape) {
                    dialog.Close();
                }
            };
            // Focus and caret placement wait until Loaded, so the user can type at the end of the
            // existing text at once.
            dialog.Loaded += delegate {
                editor.Focus();
                editor.CaretIndex = editor.Text.Length;
            };
            Grid.SetRow(confirmButton, 1);
            (layout.Children).Add(editor);
            (layout.Children).Add(confirmButton);
            dialog.Content = layout;
            // ShowDialog blocks until the dialog closes, so this method returns only after the
            // edit is confirmed or discarded.
            dialog.ShowDialog();
        }
        /// <summary>
        /// Builds the text parameter editor for a step. It has a wrapping text box with a character
        /// counter, a checkbox that turns speech on, and a voice combo that is enabled only while
        /// speech is on. All of them write into the same parameters object.
        /// </summary>
        private void AddTextAreaParam(JObject parameters, ActionStepsModel step) {
            Grid row = new Grid {
                Margin = new Thickness(0, 5, 0, 6)
            };
            (row.ColumnDefinitions).Add(new ColumnDefinition {
                Width = GridLength.Auto
            });
            (row.ColumnDefinitions).Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            TextBlock label = new TextBlock {
                Text = ResourceStrings.aac(-1623150325),
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 4, 0)
            };
            string text = (((object) parameters[ResourceStrings.aac(-1623136265)])?.ToString() ?? string.Empty);
            // A stored value equal to the placeholder string is treated as empty. It is cleared in
            // both the control and the saved JSON right away, so the placeholder is never kept as
            // real content.
            if (text == ResourceStrings.aac(-1623150310)) {
                text = string.Empty;
                parameters[ResourceStrings.aac(-1623136265)] = string.Empty;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            }
            // MaxLength 100 limits what the user can type. The box grows vertically from 90 and
            // scrolls vertically only.
            TextBox editBox = new TextBox {
                Text = text,
                MaxLength = 100,
                MinHeight = 90,
                Padding = new Thickness(5),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Left,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid editHost = WrapWithPlaceholder(editBox, ResourceStrings.aac(-1623150310));
            Grid.SetColumn(editHost, 1);
            (row.Children).Add(label);
            (row.Children).Add(editHost);
            (DetailsPanel.Children).Add(row);
            // The counter shows the current length followed by a resource suffix; 12 characters
            // show "12" plus that suffix. The TextChanged handler below keeps it in step with the
            // saved text.
            TextBlock countText = new TextBlock {
                Text = $"{editBox.Text.Length}{ResourceStrings.aac(-1623136756)}",
                Foreground = Brushes.Gray
            };
            (DetailsPanel.Children).Add(countText);
            (editBox).TextChanged += delegate {
                parameters[ResourceStrings.aac(-1623136265)] = editBox.Text;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
                countText.Text = $"{editBox.Text.Length}{ResourceStrings.aac(-1623136756)}";
            };
            // Starts checked only when the stored token is a JSON boolean true. A string such as
            // "true" leaves it unchecked.
            CheckBox speechCheckBox = (new CheckBox {
                Content = (ResourceStrings.aac(-1623150299)),
                IsChecked = parameters[ResourceStrings.aac(-1623136735)]?.Type == JTokenType.Boolean && parameters[ResourceStrings.aac(-1623136735)].Value<bool>(),
                Margin = new Thickness(0, 12, 0, 8)
            });
            (DetailsPanel.Children).Add(speechCheckBox);
            (DetailsPanel.Children).Add(new TextBlock {
                Text = ResourceStrings.aac(-1623150270),
                Margin = new Thickness(0, 0, 0, 5)
            });
            List<VoiceNameModel> voices = DoubaoVoiceData.GetVoiceList();
            // The voice falls back to a resource default when the key is absent, and again below
            // when it is present but blank.
            string selectedVoice = (((object) parameters[ResourceStrings.aac(-1623136745)])?.ToString() ?? ResourceStrings.aac(-1623150255));
            if (string.IsNullOrWhiteSpace(selectedVoice)) {
                selectedVoice = ResourceStrings.aac(-1623150255);
            }
            // Each item carries the voice ID in Tag and the name as trimmed text. SelectedValue is
            // matched against selectedVoice through SelectedValuePath, and the combo starts
            // enabled only if speech is already on.
            ComboBox voiceBox = (new ComboBox {
                ItemsSource = voices
                    .Select(voice => new ComboBoxItem {
                        Content = new TextBlock {
                            Text = voice.Name,
                            TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        Tag = voice.ID
                    })
                    .ToList(),
                SelectedValuePath = ResourceStrings.aac(-1623150220),
                SelectedValue = selectedVoice,
                MinHeight = 34,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = speechCheckBox.IsChecked == true,
            });
            ResourceFactory.py(voiceBox);
            voiceBox.SelectionChanged += delegate {
                // If nothing resolves to a value, the previous selectedVoice is kept instead of
                // storing null.
                selectedVoice = voiceBox.SelectedValue?.ToString() ?? selectedVoice;
                parameters[ResourceStrings.aac(-1623136745)] = selectedVoice;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            };
            // Turning speech on also writes the current voice. The voice key therefore exists
            // whenever speech is enabled, even if the combo was never touched.
            speechCheckBox.Checked += delegate {
                parameters[ResourceStrings.aac(-1623136735)] = true;
                parameters[ResourceStrings.aac(-1623136745)] = selectedVoice;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
                voiceBox.IsEnabled = true;
            };
            // Turning speech off stores false but leaves the last voice in the JSON.
            speechCheckBox.Unchecked += delegate {
                parameters[ResourceStrings.aac(-1623136735)] = false;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
                voiceBox.IsEnabled = false;
            };
            (DetailsPanel.Children).Add(voiceBox);
            (DetailsPanel.Children).Add(new TextBlock {
                Text = ResourceStrings.aac(-1623150206),
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        /// <summary>
        /// Checks every step whose JSON text mentions the speech key. It parses the JSON, reads the
        /// text and the boolean speech flag, passes them to AutomationCommentSpeech.Validate, and
        /// resolves the voice only when speech is on. At the first JsonException or
        /// InvalidOperationException it selects that step in StepList, shows the message as a
        /// warning and returns false. Any other exception type propagates. It returns true when
        /// every matching step passes or when none match.
        /// </summary>
        private bool ValidateSteps2() {
            // The substring test is only a cheap prefilter. A step whose value merely contains the
            // key text is also parsed and checked.
            foreach (ActionStepsModel step in this.steps.Where(stepModel => !string.IsNullOrEmpty(stepModel.as_user_params) && stepModel.as_user_params.Contains(ResourceStrings.aac(-1623136735)))) {
                try {
                    JObject parameters = JObject.Parse(step.as_user_params);
                    string text = parameters[ResourceStrings.aac(-1623136265)]?.ToString() ?? string.Empty;
                    // As in the editor, only a real JSON boolean true counts as enabled; a string
                    // value reads as disabled.
                    bool speechEnabled = parameters[ResourceStrings.aac(-1623136735)] is { Type: JTokenType.Boolean } && parameters[ResourceStrings.aac(-1623136735)].Value<bool>();
                    AutomationCommentSpeech.Validate(text, speechEnabled);
                    // Uses the same default voice as the editor, so a step saved without a voice
                    // resolves the same speaker the combo showed.
                    string voice = ((object) parameters[ResourceStrings.aac(-1623136745)])?.ToString() ?? ResourceStrings.aac(-1623150255);
                    if (speechEnabled) {
                        AutomationCommentSpeech.ResolveSpeaker(voice);
                    }
                } catch (Exception ex) when ((ex is JsonException) || (ex is InvalidOperationException)) {
                    this.StepList.SelectedItem = step;
                    DarkMessageBox.Show(this, ex.Message, ResourceStrings.aac(-1623150589), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Adds a label, a text box and a small button for one key. The value starts from the
        /// stored string, or empty if the key is missing.
        /// </summary>
        private void AddTextParam(string label, string key, string originalName, JObject parameters, ActionStepsModel step, Action<string> onNameChanged) {
            StackPanel row = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 10)
            };
            TextBlock labelText = new TextBlock {
                Text = label,
                Width = 90,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold
            };
            TextBox nameTextBox = new TextBox {
                Width = 135,
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = (((object) parameters[key])?.ToString() ?? string.Empty)
            };
            Button applyButton = new Button {
                Content = ResourceStrings.aac(-1623150564),
                Width = 52,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(6, 5, 6, 5),
            };
            // The same store-and-serialize step runs on every keystroke, on the button click and
            // on focus loss. The JSON is therefore already current before the button is pressed.
            nameTextBox.TextChanged += (sender, e) => { parameters[key] = nameTextBox.Text; step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>()); };
            applyButton.Click += (sender, e) => { parameters[key] = nameTextBox.Text; step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>()); };
            nameTextBox.LostKeyboardFocus += (sender, e) => { parameters[key] = nameTextBox.Text; step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>()); };
            (row.Children).Add(labelText);
            (row.Children).Add(nameTextBox);
            (row.Children).Add(applyButton);
            (DetailsPanel.Children).Add(row);
        }
        /// <summary>
        /// Adds linked width and height boxes that keep an aspect ratio held in the shared local
        /// ratio. Both values are stored as the raw text the user typed. It returns a delegate that
        /// sets a new size and ratio together; its bool argument is ignored.
        /// </summary>
        private Action<int, int, bool> AddRatioParam(JObject parameters, ActionStepsModel step, string widthLabel, string heightLabel, string hint) {
            TextBox widthBox = new TextBox {
                Width = 150,
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = (((object) parameters[ResourceStrings.aac(-1623136679)])?.ToString() ?? string.Empty)
            };
            TextBox heightBox = new TextBox {
                Width = 150,
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center,
                Text = (((object) parameters[ResourceStrings.aac(-1623136683)])?.ToString() ?? string.Empty)
            };
            // updating stops the two handlers from feeding each other. Setting heightBox.Text
            // inside the width handler raises the height handler, which returns at once instead of
            // recomputing width from the rounded height.
            bool updating = false;
            double ratio = 0;
            // The ratio is recomputed only when both boxes hold positive integers. Otherwise the
            // previous ratio stays, including 0 when nothing valid has been seen yet.
            void UpdateRatio() {
                int width;
                int height;
                if (int.TryParse(widthBox.Text, out width) && int.TryParse(heightBox.Text, out height) && width > 0 && height > 0) {
                    ratio = (double) width / height;
                }
            }
            void SaveValues() {
                parameters[ResourceStrings.aac(-1623136679)] = widthBox.Text;
                parameters[ResourceStrings.aac(-1623136683)] = heightBox.Text;
                step.as_user_params = parameters.ToString(Newtonsoft.Json.Formatting.None, Array.Empty<JsonConverter>());
            }
            // The first ratio comes from the stored values. If either is missing or invalid, ratio
            // stays 0 and the boxes do not drive each other until both are valid.
            UpdateRatio();
            (widthBox).TextChanged += delegate {
                if (updating) {
                    return;
                }
                int width;
                // Once ratio is positive, any valid width only moves the height. The ratio itself
                // changes only through the returned delegate.
                if (int.TryParse(widthBox.Text, out width) && width > 0 && ratio > 0) {
                    updating = true;
                    // With 1920×1080 the ratio is 1.777…, so typing 1280 gives round(1280/1.777…)
                    // = 720. Math.Max keeps at least 1: width 1 at ratio 16 rounds to 0 and
                    // becomes 1.
                    heightBox.Text = Math.Max(1, (int) Math.Round((double) width / ratio)).ToString();
                    updating = false;
                } else {
                    // Reached when the width text is not a positive integer or no ratio exists
                    // yet. It tries to derive a ratio from the current pair.
                    UpdateRatio();
                }
                // Saves after every edit, whether or not the text parsed, so incomplete input is
                // also written to the JSON.
                SaveValues();
            };
            (heightBox).TextChanged += delegate {
                if (updating) {
                    return;
                }
                int height;
                if (int.TryParse(heightBox.Text, out height) && height > 0 && ratio > 0) {
                    updating = true;
                    // The reverse direction: at ratio 1.777…, typing height 720 gives width
                    // round(720 × 1.777…) = 1280.
                    widthBox.Text = Math.Max(1, (int) Math.Round((double) height * ratio)).ToString();
                    updating = false;
                } else {
                    UpdateRatio();
                }
                SaveValues();
            };

            StackPanel widthRow = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 10)
            };
            (widthRow.Children).Add(new TextBlock {
                Text = widthLabel,
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold
            });
            (widthRow.Children).Add(widthBox);
            StackPanel heightRow = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 5, 0, 10)
            };
            (heightRow.Children).Add(new TextBlock {
                Text = heightLabel,
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.Bold
            });
            (heightRow.Children).Add(heightBox);
            (DetailsPanel.Children).Add(widthRow);
            (DetailsPanel.Children).Add(heightRow);
            (DetailsPanel.Children).Add(new TextBlock {
                Text = hint,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, -3, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });
            // Sets the ratio first, so the width handler, which runs while updating is false,
            // computes the height from the new ratio and saves. For example, 1000×500 gives ratio
            // 2, then height 500, and the following height assignment changes nothing.
            return delegate(int width, int height, bool _) {
                ratio = (double) width / (double) height;
                widthBox.Text = width.ToString();
                heightBox.Text = height.ToString();
            };
        }
        /// <summary>
        /// Builds a fixed 155-pixel-high dark frame whose Grid overlays an Image and a centered
        /// message TextBlock. ApplyImagePreview depends on this shape: it looks up the first Image
        /// and the first TextBlock inside that Grid.
        /// </summary>
        private static Border CreateImagePlaceholder() {
            Grid content = new Grid();
            Image image = new Image {
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            TextBlock message = new TextBlock {
                Text = ResourceStrings.aac(-1623150551),
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12)
            };
            (content.Children).Add(image);
            (content.Children).Add(message);
            Border border = new Border {
                Height = 155,
                Margin = new Thickness(0, 0, 0, 12),
                Background = new SolidColorBrush(Color.FromRgb((byte)24, (byte)27, (byte)31)),
                BorderBrush = new SolidColorBrush(Color.FromRgb((byte)70, (byte)75, (byte)82)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                ClipToBounds = true,
                Child = content
            };
            return border;
        }
        /// <summary>
        /// Fills a placeholder border from a file path. A blank path shows the starting message and
        /// a missing file shows a second message. A load failure shows an error prefix plus the
        /// exception text. A successful load shows the image, hides the message and reports pixel
        /// width and height to onLoaded. A border that lacks this structure is left unchanged.
        /// </summary>
        private static void ApplyImagePreview(Border border, string path, Action<int, int> onLoaded) {
            if (border.Child is Grid { } content) {
                var image = content.Children.OfType<Image>().FirstOrDefault();
                if (image == null) {
                    return;
                }
                var message = content.Children.OfType<TextBlock>().FirstOrDefault();
                if (message == null) {
                    return;
                }
                // A null path is treated as empty, and surrounding spaces are removed before the
                // existence check.
                string trimmedPath = (path?.Trim() ?? string.Empty);
                if (string.IsNullOrWhiteSpace(trimmedPath)) {
                    image.Source = null;
                    message.Text = ResourceStrings.aac(-1623150551);
                    message.Visibility = Visibility.Visible;
                    return;
                }
                if (!File.Exists(trimmedPath)) {
                    image.Source = null;
                    message.Text = ResourceStrings.aac(-1623150544);
                    message.Visibility = Visibility.Visible;
                    return;
                }
                try {
                    BitmapSource bitmap = LoadImageFrozen(trimmedPath);
                    image.Source = bitmap;
                    message.Visibility = Visibility.Collapsed;
                    if (onLoaded != null) {
                        onLoaded(bitmap.PixelWidth, bitmap.PixelHeight);
                    }
                } catch (Exception ex) {
                    image.Source = null;
                    message.Text = ResourceStrings.aac(-1623150507) + ex.Message;
                    (message).Visibility = Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Decodes the first frame of an image file. The share flags let the file stay open for
        /// reading while another process writes, renames or deletes it. OnLoad caching decodes all
        /// pixels before the stream is disposed, so the frame is still usable after the using
        /// block.
        /// </summary>
        private static BitmapSource LoadImageFrozen(string path) {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                // A file with no frames raises InvalidDataException, which ApplyImagePreview
                // catches and shows as a load error.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames.FirstOrDefault() ?? throw new InvalidDataException(ResourceStrings.aac(-1623150472));
                // A frozen bitmap cannot change and can be used from other threads.
                if (frame.CanFreeze) { frame.Freeze(); }
                return frame;
            }
        }
    }
}
