/*
 * Builds a Button ControlTemplate in code: a Border root with the given corner radius, optional
 * border color and border width, and a background bound to the button's own Background. It holds a
 * centered ContentPresenter with a uniform margin. FormMaker.CreateBtn uses it to draw its
 * buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObsaRix.View
{
    public static class StyleHelper
    {
        public static ControlTemplate GetButtonStyle(
            string BorderColor,
            int Radius,
            int BorderWidth,
            int Padding
        )
        {
            // 创建一个 ControlTemplate，目标类型为 Button
            var template = new ControlTemplate(typeof(Button));
            // 创建一个 Border，作为模板的根元素
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(Radius));
            // With a null or empty color no brush is set, so the border line is not drawn, though
            // its thickness still takes space.
            if (!string.IsNullOrEmpty(BorderColor))
            {
                border.SetValue(Border.BorderBrushProperty, (Brush)new BrushConverter().ConvertFrom(BorderColor));
            }
            border.SetValue(Border.BorderThicknessProperty, new Thickness(BorderWidth));
            // 绑定Background到Button的Background(自定义背景色)
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            // 创建 ContentPresenter 作为 Border 的子元素
            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(
                FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center
            );
            contentPresenter.SetValue(
                FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center
            );
            // Padding becomes an equal margin on all four sides of the content; CreateBtn passes
            // 0.
            contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(Padding));
            // 将 ContentPresenter 添加到 Border 的子元素中
            border.AppendChild(contentPresenter);
            // 组合为控件模板
            template.VisualTree = border;
            return template;
        }
    }
}
