/*
 * Builds a Button ControlTemplate in code: a rounded Border wrapping a centered ContentPresenter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObsaRix.View
{
    public static class StyleHelper
    {
        /// <summary>
        /// The Border takes its fill from the button's Background through a template binding, so
        /// setting Background on the button still shows. Its brush is set only when BorderColor is
        /// non-empty. BorderWidth and Padding become uniform thicknesses. The template adds no
        /// triggers.
        /// </summary>
        public static ControlTemplate GetButtonStyle(string BorderColor, int Radius = 8,int BorderWidth=1,int Padding=0)
        {
            var template = new ControlTemplate(typeof(Button));

            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(Radius));
            if (!string.IsNullOrEmpty(BorderColor))
            {
                borderFactory.SetValue(Border.BorderBrushProperty, (Brush)new BrushConverter().ConvertFrom(BorderColor));

            }
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(BorderWidth));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));

            var contentPresenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenterFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenterFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            contentPresenterFactory.SetValue(ContentPresenter.MarginProperty, new Thickness(Padding));

            borderFactory.AppendChild(contentPresenterFactory);

            template.VisualTree = borderFactory;
            return template;
        }
    }
}
