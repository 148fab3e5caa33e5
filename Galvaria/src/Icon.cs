/*
 * Draws one line icon: a geometry laid out on a 24×24 grid, stroked with round caps and joins and
 * never filled, scaled to Size. Its colour is TextElement.Foreground, inherited like text, so an
 * icon inside a button or a banner takes the colour of the words beside it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Galvaria
{
    public class Icon : FrameworkElement
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data",
            typeof(Geometry), typeof(Icon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register("Stroke",
            typeof(double), typeof(Icon), new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

        public Icon() { Width = Height = 16; }

        public Geometry Data { get => (Geometry)GetValue(DataProperty); set => SetValue(DataProperty, value); }
        /// <summary>Line width in grid units.</summary>
        public double Stroke { get => (double)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        /// <summary>Width and height together.</summary>
        public double Size { get => Width; set => Width = Height = value; }

        protected override void OnRender(DrawingContext dc)
        {
            if (Data == null) return;
            var k = System.Math.Min(ActualWidth, ActualHeight) / 24;
            var pen = new Pen(Foreground, Stroke)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            dc.PushTransform(new ScaleTransform(k, k));
            dc.DrawGeometry(null, pen, Data);
            dc.Pop();
        }
    }
}
