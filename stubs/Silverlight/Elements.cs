// Stand-in of Silverlight's UIElement and FrameworkElement: the element tree (parents across
// UserControls, Loaded on joining the tree under RootVisual, name scopes, FindName) and the input
// events, which the stand-in's Input class raises on named elements. No layout or rendering.
using System.Collections.Generic;
using Silverlight.StandIn;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace System.Windows
{
    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.Of<UIElement, double>("Opacity", 1.0);

        internal UIElement parent;
        internal bool isLive;
        internal int liveGeneration;
        internal Dictionary<string, object> nameScope;
        internal readonly Dictionary<string, object> attached = new Dictionary<string, object>();

        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public Visibility Visibility { get; set; }
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public Projection Projection { get; set; }
        public Effect Effect { get; set; }
        public Geometry Clip { get; set; }
        public Brush OpacityMask { get; set; }

        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// Always succeeds and takes capture from whichever element holds it, where Silverlight can
        /// refuse and return false.
        /// </summary>
        public bool CaptureMouse() { UserInput.Captured = this; return true; }
        public void ReleaseMouseCapture() { if (UserInput.Captured == this) UserInput.Captured = null; }

        internal virtual IEnumerable<UIElement> VisualChildren { get { yield break; } }

        internal void RaiseMouseEnter(MouseEventArgs e) { if (MouseEnter != null) MouseEnter(this, e); }
        internal void RaiseMouseLeave(MouseEventArgs e) { if (MouseLeave != null) MouseLeave(this, e); }
        internal void RaiseMouseMove(MouseEventArgs e) { if (MouseMove != null) MouseMove(this, e); }
        internal void RaiseMouseDown(MouseButtonEventArgs e) { if (MouseLeftButtonDown != null) MouseLeftButtonDown(this, e); }
        internal void RaiseMouseUp(MouseButtonEventArgs e) { if (MouseLeftButtonUp != null) MouseLeftButtonUp(this, e); }
        internal void RaiseKeyDown(KeyEventArgs e) { if (KeyDown != null) KeyDown(this, e); }

        /// <summary>Makes this element the visual child of newParent (null detaches it).</summary>
        internal void SetParent(UIElement newParent)
        {
            if (newParent != null && parent != null && parent != newParent)
                throw new InvalidOperationException("Element is already the child of another element.");
            parent = newParent;
            if (newParent != null && newParent.isLive) GoLive();
            else if (newParent == null && isLive) GoDead();
        }

        /// <summary>For a single-child property: detaches the old child and adopts the new one (the field already holds it).</summary>
        internal void ReplaceChild(UIElement old, UIElement value)
        {
            if (old != null) old.SetParent(null);
            if (value != null) value.SetParent(this);
        }

        internal void GoLive()
        {
            isLive = true;
            int gen = ++liveGeneration;
            Control c = this as Control;
            if (c != null) c.EnsureTemplate();
            FrameworkElement fe = this as FrameworkElement;
            if (fe != null)
                Threading.Dispatcher.Post(() => { if (isLive && gen == liveGeneration) fe.RaiseLoaded(); });
            foreach (UIElement child in new List<UIElement>(VisualChildren)) child.GoLive();
        }

        internal void GoDead()
        {
            isLive = false;
            liveGeneration++;
            if (UserInput.Captured == this) UserInput.Captured = null;
            foreach (UIElement child in VisualChildren) child.GoDead();
        }

        /// <summary>Stand-in: whether the element is in the tree under RootVisual and neither it nor an ancestor is Collapsed.</summary>
        public bool IsShown
        {
            get
            {
                if (!isLive) return false;
                for (UIElement e = this; e != null; e = e.parent)
                    if (e.Visibility != Visibility.Visible) return false;
                return true;
            }
        }
    }

    public abstract class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = DependencyProperty.Of<FrameworkElement, double>("Width", double.NaN);
        public static readonly DependencyProperty HeightProperty = DependencyProperty.Of<FrameworkElement, double>("Height", double.NaN);

        ResourceDictionary resources;
        Size lastSize = new Size(double.NaN, double.NaN);

        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public double MinWidth { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public object Tag { get; set; }
        public string Name { get; set; }
        public Cursor Cursor { get; set; }
        public ResourceDictionary Resources { get { return resources ?? (resources = new ResourceDictionary()); } set { resources = value; } }
        public DependencyObject Parent { get { return parent; } }

        /// <summary>
        /// No layout runs here, so the value comes from MeasureSize and is known even before
        /// Loaded; in Silverlight it stays 0 until layout. With no parent, Width NaN and a Margin
        /// of 10 left and 10 right, it is 800 - 20 = 780.
        /// </summary>
        public double ActualWidth { get { return MeasureSize().Width; } }

        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>A plain size: the explicit Width/Height, else the parent's, else the host's 800x480.</summary>
        internal virtual Size MeasureSize()
        {
            FrameworkElement p = parent as FrameworkElement;
            Size ps = p != null ? p.MeasureSize() : new Size(800, 480);
            return new Size(double.IsNaN(Width) ? Math.Max(0, ps.Width - Margin.Left - Margin.Right) : Width,
                            double.IsNaN(Height) ? Math.Max(0, ps.Height - Margin.Top - Margin.Bottom) : Height);
        }

        internal void RaiseLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
            Size s = MeasureSize();
            // SizeChanged fires only here, right after Loaded, and only when the measured size
            // differs from the last one reported. Later changes to Width or Height raise nothing,
            // unlike Silverlight's layout-driven event.
            if (SizeChanged != null && (s.Width != lastSize.Width || s.Height != lastSize.Height))
            {
                lastSize = s;
                SizeChanged(this, new SizeChangedEventArgs(s));
            }
        }

        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.parent)
            {
                object found;
                if (e.nameScope != null && e.nameScope.TryGetValue(name, out found)) return found;
            }
            return null;
        }
    }
}
