// Stand-in of Silverlight's System.Windows.Media (brushes, colours, transforms, projections,
// geometry, the tree helper), Media.Effects, Media.Imaging and Documents: plain objects whose
// animated values are dependency properties. Images are fetched for real but never decoded.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Markup;
using System.Windows.Media;
using Silverlight.StandIn;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B); }
    }

    public static class Colors
    {
        static Color C(uint argb) { return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb); }
        public static Color Black { get { return C(0xFF000000); } }
        public static Color Blue { get { return C(0xFF0000FF); } }
        public static Color DarkOrange { get { return C(0xFFFF8C00); } }
        public static Color Gray { get { return C(0xFF808080); } }
        public static Color LightGray { get { return C(0xFFD3D3D3); } }
        public static Color Orange { get { return C(0xFFFFA500); } }
        public static Color Red { get { return C(0xFFFF0000); } }
        public static Color Transparent { get { return C(0x00FFFFFF); } }
        public static Color White { get { return C(0xFFFFFFFF); } }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
        public override string ToString() { return Source; }
    }

    public abstract class Brush : DependencyObject
    {
        /// <summary>
        /// This is a plain property here, not a dependency property as in Silverlight, so
        /// DependencyProperty.Find cannot find it.
        /// </summary>
        public double Opacity { get; set; } = 1;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        /// <summary>
        /// Not a dependency property here: DependencyProperty.Find returns null for "Color" on this
        /// brush, while Silverlight can animate it.
        /// </summary>
        public Color Color { get; set; }
    }

    public abstract class TileBrush : Brush
    {
        public Stretch Stretch { get; set; } = Stretch.Fill;
    }

    public sealed class ImageBrush : TileBrush
    {
        public ImageSource ImageSource { get; set; }
    }

    public sealed class GradientStop : DependencyObject
    {
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Of<GradientStop, double>("Offset");
        /// <summary>
        /// As with the brush, Color is plain, while Offset is a dependency property, so only Offset
        /// can be found through DependencyProperty.Find.
        /// </summary>
        public Color Color { get; set; }
        public double Offset { get { return (double)GetValue(OffsetProperty); } set { SetValue(OffsetProperty, value); } }
    }

    public sealed class GradientStopCollection : List<GradientStop> { }

    [ContentProperty("GradientStops")]
    public abstract class GradientBrush : Brush
    {
        public GradientStopCollection GradientStops { get; set; } = new GradientStopCollection();
    }

    public sealed class LinearGradientBrush : GradientBrush
    {
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; } = new Point(1, 1);
    }

    public sealed class RadialGradientBrush : GradientBrush
    {
        public Point Center { get; set; } = new Point(0.5, 0.5);
        public double RadiusX { get; set; } = 0.5;
        public double RadiusY { get; set; } = 0.5;
    }

    public abstract class Transform : GeneralTransform { }
    public abstract class GeneralTransform : DependencyObject { }

    public sealed class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DependencyProperty.Of<TranslateTransform, double>("X");
        public static readonly DependencyProperty YProperty = DependencyProperty.Of<TranslateTransform, double>("Y");
        public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
        public double Y { get { return (double)GetValue(YProperty); } set { SetValue(YProperty, value); } }
    }

    public sealed class ScaleTransform : Transform
    {
        public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Of<ScaleTransform, double>("ScaleX", 1.0);
        public static readonly DependencyProperty ScaleYProperty = DependencyProperty.Of<ScaleTransform, double>("ScaleY", 1.0);
        public double ScaleX { get { return (double)GetValue(ScaleXProperty); } set { SetValue(ScaleXProperty, value); } }
        public double ScaleY { get { return (double)GetValue(ScaleYProperty); } set { SetValue(ScaleYProperty, value); } }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public sealed class RotateTransform : Transform
    {
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Of<RotateTransform, double>("Angle");
        public double Angle { get { return (double)GetValue(AngleProperty); } set { SetValue(AngleProperty, value); } }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public sealed class TransformCollection : List<Transform> { }

    [ContentProperty("Children")]
    public sealed class TransformGroup : Transform
    {
        public TransformCollection Children { get; set; } = new TransformCollection();
    }

    public abstract class Projection : DependencyObject { }

    public sealed class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationYProperty = DependencyProperty.Of<PlaneProjection, double>("RotationY");
        public static readonly DependencyProperty GlobalOffsetZProperty = DependencyProperty.Of<PlaneProjection, double>("GlobalOffsetZ");
        public double RotationY { get { return (double)GetValue(RotationYProperty); } set { SetValue(RotationYProperty, value); } }
        public double GlobalOffsetZ { get { return (double)GetValue(GlobalOffsetZProperty); } set { SetValue(GlobalOffsetZProperty, value); } }
    }

    public abstract class Geometry : DependencyObject { }

    public sealed class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement e = reference as UIElement;
            return e != null ? e.parent : null;
        }
    }

    public abstract class ImageSource : DependencyObject { }

    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource { }

    /// <summary>Stand-in: fetches the bytes from its Uri as soon as it is made and raises ImageOpened or
    /// ImageFailed later on the UI thread; nothing is decoded.</summary>
    public sealed class BitmapImage : BitmapSource
    {
        /// <summary>
        /// Fetches nothing and never raises ImageOpened or ImageFailed, because UriSource cannot be
        /// set afterwards here, unlike Silverlight's settable UriSource.
        /// </summary>
        public BitmapImage() { }
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
            HttpFetch.Get(uriSource, (bytes, error) =>
            {
                if (error == null) { if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs { OriginalSource = this }); }
                else if (ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs { OriginalSource = this });
            });
        }
        public Uri UriSource { get; private set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }
}

namespace System.Windows.Media.Effects
{
    public abstract class Effect : DependencyObject { }

    public sealed class DropShadowEffect : Effect
    {
        public double BlurRadius { get; set; } = 5;
        public double ShadowDepth { get; set; } = 5;
        public double Opacity { get; set; } = 1;
        public Color Color { get; set; } = Colors.Black;
    }
}

namespace System.Windows.Documents
{
    public abstract class TextElement : DependencyObject
    {
        /// <summary>Never null, as in Silverlight (its default is a black brush).</summary>
        public Brush Foreground { get; set; } = new SolidColorBrush(Colors.Black);
        public FontFamily FontFamily { get; set; }
        /// <summary>
        /// Defaults to 0 here, while Silverlight's default font size is 11.
        /// </summary>
        public double FontSize { get; set; }
        /// <summary>
        /// Defaults to a weight of 0 here, while Silverlight's default is FontWeights.Normal (400).
        /// </summary>
        public FontWeight FontWeight { get; set; }
        public TextDecorationCollection TextDecorations { get; set; }
    }

    public abstract class Inline : TextElement { }

    [ContentProperty("Text")]
    public sealed class Run : Inline
    {
        public string Text { get; set; } = "";
    }

    public sealed class LineBreak : Inline { }

    public sealed class InlineCollection : List<Inline> { }

    /// <summary>Stand-in: keeps the font file's bytes; nothing is rendered with them.</summary>
    public class FontSource
    {
        public FontSource(Stream stream)
        {
            // Reads the stream to its end and keeps only the copy's length; the bytes are then
            // dropped.
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            Length = copy.Length;
        }
        internal long Length;
    }
}
