// Stand-in of Silverlight's System.Windows core types: dependency properties, value types, enums and
// event arguments. Plain data; no rendering.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public Dispatcher Dispatcher { get { return Dispatcher.Instance; } }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            return values.TryGetValue(dp, out v) ? v : dp.DefaultValue;
        }

        /// <summary>
        /// Stores any value without checking it against the property type, where Silverlight
        /// rejects a value that does not fit. The callback runs only when the new value differs by
        /// Equals from the current one, whether that is stored or the default.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null && !Equals(old, value))
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(old, value));
        }
    }

    public class DependencyProperty
    {
        internal string Name;
        internal Type PropertyType, OwnerType;
        internal PropertyMetadata Metadata;
        internal object DefaultValue;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var dp = new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = typeMetadata };
            dp.DefaultValue = typeMetadata != null && typeMetadata.DefaultValue != null ? typeMetadata.DefaultValue
                : propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            return dp;
        }

        internal static DependencyProperty Of<TOwner, TValue>(string name, object defaultValue = null)
        {
            return Register(name, typeof(TValue), typeof(TOwner), new PropertyMetadata(defaultValue));
        }

        /// <summary>Finds the dependency property "name" (or "(Type.name)") declared on type or its bases.</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            name = name.Trim('(', ')');
            int dot = name.LastIndexOf('.');
            if (dot >= 0) name = name.Substring(dot + 1);
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (f != null && f.FieldType == typeof(DependencyProperty)) return (DependencyProperty)f.GetValue(null);
            }
            return null;
        }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue) { OldValue = oldValue; NewValue = newValue; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public sealed class PropertyPath
    {
        public PropertyPath(object parameter)
        {
            if (parameter is DependencyProperty) Property = (DependencyProperty)parameter;
            else Path = parameter as string;
        }
        /// <summary>
        /// pathParameters is ignored here, so placeholders such as "(0)" in path are never resolved
        /// to properties, unlike Silverlight.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        internal DependencyProperty Property;
        public string Path { get; private set; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) { TopLeft = TopRight = BottomRight = BottomLeft = uniformRadius; }
        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// A negative width or height is stored as given, where Silverlight's constructor throws
        /// ArgumentException.
        /// </summary>
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }
        public bool Contains(Point point) { return point.X >= X && point.X <= X + Width && point.Y >= Y && point.Y <= Y + Height; }
    }

    public struct Duration
    {
        readonly TimeSpan? span;
        public Duration(TimeSpan timeSpan) { span = timeSpan; }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
        public bool HasTimeSpan { get { return span.HasValue; } }
        /// <summary>
        /// Without a span this gives TimeSpan.Zero, where Silverlight throws
        /// InvalidOperationException, so Automatic reads as a zero length here.
        /// </summary>
        public TimeSpan TimeSpan { get { return span ?? TimeSpan.Zero; } }
        public static Duration Automatic { get { return new Duration(); } }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum TextWrapping { NoWrap, Wrap }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public struct FontWeight
    {
        internal int Weight;
        public override string ToString() { return Weight.ToString(CultureInfo.InvariantCulture); }
    }

    public static class FontWeights
    {
        public static FontWeight Bold { get { return new FontWeight { Weight = 700 }; } }
    }

    public sealed class TextDecorationCollection { }

    public static class TextDecorations
    {
        public static readonly TextDecorationCollection Underline = new TextDecorationCollection();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size size) { NewSize = size; }
        public Size NewSize { get; private set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public sealed class ResourceDictionary : Dictionary<object, object> { }
}
