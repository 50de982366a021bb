// Stand-in of Silverlight's System.Windows.Ink: strokes as lists of points, nothing drawn.
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Ink
{
    public class DrawingAttributes
    {
        public Color Color { get; set; } = Colors.Black;
        public Color OutlineColor { get; set; } = Colors.Transparent;
        public double Width { get; set; } = 3;
        public double Height { get; set; } = 3;
    }

    public class Stroke : DependencyObject
    {
        public Stroke() { }
        public Stroke(StylusPointCollection stylusPoints) { StylusPoints = stylusPoints; }
        public StylusPointCollection StylusPoints { get; set; } = new StylusPointCollection();
        public DrawingAttributes DrawingAttributes { get; set; } = new DrawingAttributes();
    }

    public sealed class StrokeCollection : List<Stroke> { }
}

namespace System.Windows.Input
{
    public struct StylusPoint
    {
        /// <summary>
        /// Carries no pressure factor, which Silverlight's StylusPoint has (0.5 by default).
        /// </summary>
        public StylusPoint(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class StylusPointCollection : System.Collections.Generic.List<StylusPoint> { }
}
