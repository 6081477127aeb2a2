// Stand-in for the FontAwesome.WPF control library: the ImageAwesome control with the Icon and
// Spin properties that WinLogger's XAML sets, under the library's XAML namespace. It draws the
// Spinner icon as a broken ring and turns it while Spin is set.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner,
    }

    public class ImageAwesome : FrameworkElement
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            "Icon", typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new FrameworkPropertyMetadata(FontAwesomeIcon.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            "Spin", typeof(bool), typeof(ImageAwesome), new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).Turn((bool)e.NewValue)));

        private readonly RotateTransform rotation = new RotateTransform();

        public ImageAwesome()
        {
            RenderTransform = rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public FontAwesomeIcon Icon
        {
            get { return (FontAwesomeIcon)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        private void Turn(bool spin)
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                spin ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
        }

        /// <summary>
        /// Only Spinner is drawn, as eight gray spokes, and every other icon draws nothing, unlike
        /// FontAwesome.WPF, which draws each icon's glyph.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Icon != FontAwesomeIcon.Spinner)
            {
                return;
            }
            double radius = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
            Point centre = new Point(ActualWidth / 2, ActualHeight / 2);
            Pen pen = new Pen(Brushes.Gray, 3);
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                Vector direction = new Vector(Math.Cos(angle), Math.Sin(angle));
                drawingContext.DrawLine(pen, centre + direction * radius * 0.5, centre + direction * radius);
            }
        }
    }
}
