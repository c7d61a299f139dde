/*
 * Builds WPF input boxes and buttons in code, positioned by outer margin offsets. Each input
 * method places an 18-pixel icon and an editor side by side in a horizontal StackPanel. It wraps
 * that row in a rounded Border, returns the editor through an out parameter, and returns the
 * Border for the caller to add to a layout. Both constructor colors are parsed on each input call:
 * the basic color marks the Border while its editor has focus, and the border color is used
 * otherwise. Buttons take their shape from StyleHelper's template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;


namespace ObsaRix.View
{
    public class FormMaker
    {
        /// <summary>
        /// Hex color strings. The only constructor overwrites both, so these initial values are
        /// never in effect.
        /// </summary>
        string ColorBasic = "#00a0e9";
        string ColorBorder = "#dfe1e6";

        /// <summary>
        /// Both strings must be in a form ColorConverter accepts, such as "#rrggbb". They are not
        /// checked here, so a bad value only shows up when an input method parses it.
        /// </summary>
        public FormMaker(string mColorBasic,string mColorBorder)
        {
            this.ColorBasic = mColorBasic;
            this.ColorBorder = mColorBorder;
        }


        /// <summary>
        /// left and top become the Border's outer margin, so the result suits a container that
        /// positions children by margin. w and h size the inner row, and Margin sets the gap before
        /// the icon and before the editor. The caller gets the editor through mTextBox so it can
        /// read what was typed.
        /// </summary>
        public Border CreateIconInput(string icon, double Margin, int Radius, double left, double top, double w, double h, out TextBox mTextBox)
        {
            // New brushes are made on each call, and the focus handlers below capture these two,
            // so each Border switches between its own pair.
            SolidColorBrush blueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorBasic));
            SolidColorBrush borderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorBorder));

            StackPanel stackPanel = new StackPanel
            {
                Width = w,
                Height = h,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            double newMargin = 0;
            double newTop = 0;

            newMargin = Margin / 2;
            newTop = 0;

            // The icon is fixed at 18 by 18 whatever h is. The same variables are reused below for
            // the editor's size.
            double icon1W = 18;
            double icon1H = 18;

            // icon is a file name under the Resource folder of the ObsaRix assembly, loaded
            // through a pack URI. Its left margin is half of Margin.
            Image image = new Image
            {
                Width =icon1W,
                Height = icon1H,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + icon)), 
                Margin = new Thickness(newMargin, newTop, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            newMargin = Margin / 2;
            newTop = 0;

             // Editor width is what remains after the icon, its margin and the editor's own
             // margin, with half a Margin to spare. Example: w 300, Margin 20 gives 300
             // - 18 - 10 - 20 = 252. The Border's outer offset does not narrow the editor.
             // A negative result throws when assigned to Width.
             icon1W = w - icon1W- Margin/2 - Margin;
             icon1H = h;
            // The editor has no border or padding of its own, so only the outer Border draws a
            // frame. It fills the full row height and centers its text vertically.
            TextBox textBox = new TextBox
            {
                Width = icon1W,
                Height = icon1H,
                FontSize = 14,
                Padding = new Thickness(0),

                BorderThickness = new Thickness(0), 

                Margin = new Thickness(newMargin, newTop, 0, 0),
                InputScope = new InputScope
                {
                    Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) }
                },
                VerticalContentAlignment = VerticalAlignment.Center,
                Focusable = true,
                IsHitTestVisible = true
            };

            mTextBox = textBox;

            stackPanel.Children.Add(image);
            stackPanel.Children.Add(mTextBox);


            Border BorderBox = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(left, top, 0, 0),
                Child = stackPanel,
                ClipToBounds = true 
            };

            // The outer Border takes the basic color while the editor has focus and returns to the
            // border color when focus leaves.
            mTextBox.GotFocus += (s, e) => BorderBox.BorderBrush = blueBrush;
            mTextBox.LostFocus += (s, e) => BorderBox.BorderBrush = borderBrush;

            return BorderBox;
        }

        /// <summary>
        /// Uses the same layout and focus coloring as CreateIconInput, but with a PasswordBox and a
        /// placeholder that shows while the password is empty.
        /// </summary>
        public Border CreateIconPwdInput(string icon, string placeholder, double Margin, int Radius, double left, double top, double w, double h, out PasswordBox mTextBox)
        {
            SolidColorBrush blueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorBasic));
            SolidColorBrush borderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ColorBorder));

            StackPanel stackPanel = new StackPanel
            {
                Width = w,
                Height = h,
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            double newMargin = 0;
            double newTop = 0;
            newMargin = Margin / 2;
            newTop = 0;

            double icon1W = 18;
            double icon1H = 18;

            Image image = new Image
            {
                Width = icon1W,
                Height = icon1H,
                Source = new BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/" + icon)),
                Margin = new Thickness(newMargin, newTop, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
             
            newMargin = Margin / 2;
            newTop = 0;
            // Uses the same width rule as the plain input. Here the width sizes the Grid that
            // stacks the placeholder under the PasswordBox.
            icon1W = w - icon1W - Margin / 2 - Margin;
            icon1H = h;

            Grid grid = new Grid { Width = icon1W, Height = icon1H, Margin = new Thickness(newMargin, newTop, 0, 0) };

            // It is added to the grid before the PasswordBox, so it sits underneath. The box's
            // transparent background lets it show through, and it ignores hit testing so clicks
            // reach the box.
            TextBlock placeholderText = new TextBlock
            {
                Text = placeholder,
                Foreground = Brushes.Gray,
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            };

            PasswordBox passwordBox = new PasswordBox { 
                PasswordChar = '●',
                FontSize = 14,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                InputScope = new InputScope
                {
                    Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) }
                },
                Focusable = true,
                IsHitTestVisible = true
            };

            mTextBox = passwordBox;

            // The placeholder is Visible while the password is empty and Hidden otherwise. Hidden
            // keeps its layout slot, so the row does not shift as the user types.
            mTextBox.PasswordChanged += (s, e) =>
            {
                if (s is PasswordBox pb)
                {
                    placeholderText.Visibility =string.IsNullOrEmpty(pb.Password) ? Visibility.Visible : Visibility.Hidden;
                }
            };

            grid.Children.Add(placeholderText);
            grid.Children.Add(passwordBox);

          
            stackPanel.Children.Add(image);
            stackPanel.Children.Add(grid);

            Border BorderBox = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(left, top, 0, 0),
                Child = stackPanel,
                ClipToBounds = true
            };

            mTextBox.GotFocus += (s, e) => BorderBox.BorderBrush = blueBrush;
            mTextBox.LostFocus += (s, e) => BorderBox.BorderBrush = borderBrush;

            return BorderBox;
        }

        /// <summary>
        /// Empty or null bgColor gives a transparent fill, and empty or null textColor gives black
        /// text. Radius and boderColor go into the template, which has a border width of 1 and no
        /// inner padding.
        /// </summary>
        public Button CreateBtn(int FontSize, string Title, double left, double top, int Radius, double w, double h, string textColor, string bgColor, string boderColor)
        {
            Button myButton = new Button
            {
                Width = w,
                Height = h,
                Content = Title, 
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(left, top, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Template = StyleHelper.GetButtonStyle(boderColor, Radius,1,0),
                FontSize= FontSize
            };


            if (!string.IsNullOrEmpty(bgColor))
            {
                myButton.Background = (Brush)new BrushConverter().ConvertFrom(bgColor);
            }
            else
            {
                myButton.Background = Brushes.Transparent;

            }

            if (!string.IsNullOrEmpty(textColor))
            {
                myButton.Foreground = (Brush)new BrushConverter().ConvertFrom(textColor);
            }
            else
            {
                myButton.Foreground = Brushes.Black;

            }
            return myButton;
        }
    }
}
