/*
 * A Button that carries three extra brushes as dependency properties, each null until set, for a
 * style or template to bind to. The static constructor makes WPF use this type's own default
 * style, and each new instance starts with empty string content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelvoBex.UserControls
{
    public class IstButton : Button
    {

        public static readonly DependencyProperty MyMoverBrushProperty =
            DependencyProperty.Register("MyMoverBrush", typeof(Brush), typeof(IstButton), new PropertyMetadata(null));

        public static readonly DependencyProperty MyEnterBrushProperty =
            DependencyProperty.Register("MyEnterBrush", typeof(Brush), typeof(IstButton), new PropertyMetadata(null));

        public static readonly DependencyProperty UnEnableBrushProperty =
            DependencyProperty.Register("UnEnableBrush", typeof(Brush), typeof(IstButton), new PropertyMetadata(null));

        public Brush MyMoverBrush
        {
            // Returns null while the property is unset, since the registered default is null.
            get { return GetValue(MyMoverBrushProperty) as Brush; }
            set { SetValue(MyMoverBrushProperty, value); }
        }
        public Brush MyEnterBrush
        {
            get { return GetValue(MyEnterBrushProperty) as Brush; }
            set { SetValue(MyEnterBrushProperty, value); }
        }
        public Brush UnEnableBrush
        {
            get { return GetValue(UnEnableBrushProperty) as Brush; }
            set { SetValue(UnEnableBrushProperty, value); }
        }


        static IstButton()
        {
            // With this override, the style whose key is IstButton is looked up as the default
            // instead of Button's, so that style must define the button's look.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IstButton), new FrameworkPropertyMetadata(typeof(IstButton)));

        }

        public IstButton()
        {
            this.Content = "";
        }
    }
}
