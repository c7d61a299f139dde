/*
 * Builds WPF form controls in code: an icon-plus-text input, an icon-plus-password input with a
 * placeholder, and a styled button. Both input builders nest the same way, a Border around a
 * horizontal StackPanel holding an 18 by 18 image and the editable control. They return the Border
 * and hand the editable control back through an out parameter so the caller can read its value.
 * The two colors given to the constructor are shared by every input the instance makes, and focus
 * handlers swap the Border's brush between them. Buttons take their look from
 * StyleHelper.GetButtonStyle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObsaRix.View
{
    public class FormMaker
    {
        /// <summary>
        /// Both colors are parsed by ColorConverter on each input build, so they must be strings it
        /// accepts, such as "#RRGGBB" or a named color.
        /// </summary>
        private string mColorBasic = "#FFFFFF";

        private string mColorBorder = "#BFBFBF";

        /// <summary>
        /// The arguments replace both defaults; mColorBasic becomes the border brush while the
        /// inner control has focus, and mColorBorder is used otherwise.
        /// </summary>
        public FormMaker(string mColorBasic, string mColorBorder)
        {
            this.mColorBasic = mColorBasic;
            this.mColorBorder = mColorBorder;
        }

        /// <summary>
        /// The left and top values become the Border's left and top margin, so the final position
        /// also depends on the parent panel's alignment.
        /// </summary>
        public Border CreateIconInput(
            string icon,
            double Margin,
            int Radius,
            double left,
            double top,
            double w,
            double h,
            out TextBox mTextBox
        )
        {
            // New brushes are made on every call and captured by the focus handlers below, so each
            // input owns its pair.
            var mSolidColorBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(mColorBasic)
            );
            var mBorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(mColorBorder)
            );
            var sp = new StackPanel
            {
                Width = w,
                Height = h,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Half of Margin is both the icon's left offset and the gap before the text box; with
            // Margin = 20 the icon sits 10 in and the text box starts 10 after it.
            var _margin = Margin / 2;
            var top2 = 0d;
            var x = 0d;
            x = _margin;
            top2 = 0;
            var width_icon = 18d;
            var height_icon = width_icon;
            // The pack URI looks up the icon by file name in the Resource folder of the ObsaRix
            // assembly.
            var img = new Image
            {
                Width = width_icon,
                Height = height_icon,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + icon)),
                Margin = new Thickness(x, top2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _margin = Margin / 2;
            top2 = 0;
            // Text box width: with w = 300 and Margin = 20 this is 300 - 18 - 10 - 20 = 252. The
            // Border's outer offset does not narrow it. The result must not be negative, since WPF
            // rejects a negative Width.
            width_icon = w - width_icon - Margin / 2 - Margin;
            height_icon = h;
            mTextBox = new TextBox
            {
                Width = width_icon,
                Height = height_icon,
                FontSize = 14,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(_margin, top2, 0, 0),
                InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) } },
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = true,
                IsHitTestVisible = true
            };
            sp.Children.Add(img);
            sp.Children.Add(mTextBox);
            // The Border is sized by its child, so its outer width is w plus 2 for the one-pixel
            // border on each side; ClipToBounds keeps children inside that rectangle.
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = mBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(left, top, 0, 0),
                ClipToBounds = true,
                Child = sp,
            };
            // These handlers are the only thing that changes the border color after creation.
            mTextBox.GotFocus += (o, s) => border.BorderBrush = mSolidColorBrush;
            mTextBox.LostFocus += (o, s) => border.BorderBrush = mBorderBrush;
            return border;
        }

        /// <summary>
        /// The layout matches the plain text input, except that the password box sits in a Grid
        /// together with a placeholder text.
        /// </summary>
        public Border CreateIconPwdInput(
            string icon,
            string placeholder,
            double Margin,
            int Radius,
            double left,
            double top,
            double w,
            double h,
            out PasswordBox mTextBox
        )
        {
            var mSolidColorBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(mColorBasic)
            );
            var mBorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(mColorBorder)
            );
            var sp = new StackPanel
            {
                Width = w,
                Height = h,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var _margin = Margin / 2;
            var top2 = 0d;
            var x = 0d;
            x = _margin;
            top2 = 0;
            var width_icon = 18d;
            var height_icon = width_icon;
            var img = new Image
            {
                Width = width_icon,
                Height = height_icon,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + icon)),
                Margin = new Thickness(x, top2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _margin = Margin / 2;
            top2 = 0;
            width_icon = w - width_icon - Margin / 2 - Margin;
            height_icon = h;
            // The Grid takes the computed width and height, and the password box and placeholder
            // stretch inside it and overlap.
            var grid = new Grid { Width = width_icon, Height = height_icon, Margin = new Thickness(_margin, top2, 0, 0) };
            // The placeholder is added first, so it is drawn beneath the password box; hit testing
            // is off so clicks on it reach the box.
            TextBlock placeholderBlock = new TextBlock
            {
                Text = placeholder,
                Foreground = Brushes.Gray,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };
            mTextBox = new PasswordBox
            {
                PasswordChar = '●',
                FontSize = 14,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) } },
                Focusable = true,
                IsHitTestVisible = true
            };
            // C# lambdas cannot capture an out parameter, so the handler below captures this local
            // copy instead.
            var passwordBox = mTextBox;
            mTextBox.PasswordChanged += (o, s) =>
            {
                // PasswordChanged only fires on edits, so the placeholder starts visible and hides
                // once any character is entered; Hidden keeps its layout slot.
                placeholderBlock.Visibility = string.IsNullOrEmpty(passwordBox.Password)
                    ? Visibility.Visible
                    : Visibility.Hidden;
            };
            grid.Children.Add(placeholderBlock);
            grid.Children.Add(mTextBox);
            sp.Children.Add(img);
            sp.Children.Add(grid);
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = mBorderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(left, top, 0, 0),
                ClipToBounds = true,
                Child = sp,
            };
            mTextBox.GotFocus += (o, s) => border.BorderBrush = mSolidColorBrush;
            mTextBox.LostFocus += (o, s) => border.BorderBrush = mBorderBrush;
            return border;
        }

        /// <summary>
        /// The button is drawn by a custom template with a one-pixel border of boderColor, corner
        /// radius Radius and no inner padding.
        /// </summary>
        public Button CreateBtn(
            int FontSize,
            string Title,
            double left,
            double top,
            int Radius,
            double w,
            double h,
            string textColor,
            string bgColor,
            string boderColor
        )
        {
            var mButton = new Button { Width = w, Height = h, Content = Title };
            mButton.VerticalAlignment = VerticalAlignment.Center;
            mButton.Margin = new Thickness(left, top, 0, 0);
            mButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            // The template's Border binds its background to the button's Background, so the values
            // set below are what appear.
            mButton.Template = StyleHelper.GetButtonStyle(boderColor, Radius, 1, 0);
            mButton.FontSize = FontSize;
            // A null or empty bgColor gives a transparent button; otherwise BrushConverter parses
            // values like "#FD477E" or a named color.
            if (!string.IsNullOrEmpty(bgColor))
            {
                mButton.Background = (Brush)new BrushConverter().ConvertFrom(bgColor);
            }
            else
            {
                mButton.Background = Brushes.Transparent;
            }
            // Without a text color the content falls back to black.
            if (!string.IsNullOrEmpty(textColor))
            {
                mButton.Foreground = (Brush)new BrushConverter().ConvertFrom(textColor);
            }
            else
            {
                mButton.Foreground = Brushes.Black;
            }
            return mButton;
        }
    }
}
