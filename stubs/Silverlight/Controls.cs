// Stand-in of Silverlight's System.Windows.Controls: panels, text, buttons, images and templates as
// a plain object tree. Nothing is drawn; Button, CheckBox and RadioButton keep Silverlight's click,
// toggle and group rules.
using System.Collections;
using System.Collections.Generic;
using Silverlight.StandIn;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    public sealed class UIElementCollection : IList<UIElement>
    {
        readonly UIElement owner;
        readonly List<UIElement> items = new List<UIElement>();
        internal UIElementCollection(UIElement owner) { this.owner = owner; }

        public int Count { get { return items.Count; } }
        public bool IsReadOnly { get { return false; } }
        public UIElement this[int index]
        {
            get { return items[index]; }
            set { RemoveAt(index); Insert(index, value); }
        }
        public void Add(UIElement item) { Insert(items.Count, item); }
        public void Insert(int index, UIElement item)
        {
            if (item == null) throw new ArgumentNullException("item");
            if (items.Contains(item)) throw new InvalidOperationException("Element is already the child of another element.");
            item.SetParent(owner);
            items.Insert(index, item);
        }
        public bool Remove(UIElement item)
        {
            int i = items.IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }
        public void RemoveAt(int index)
        {
            UIElement item = items[index];
            items.RemoveAt(index);
            item.SetParent(null);
        }
        public void Clear() { while (items.Count > 0) RemoveAt(items.Count - 1); }
        public bool Contains(UIElement item) { return items.Contains(item); }
        public int IndexOf(UIElement item) { return items.IndexOf(item); }
        public void CopyTo(UIElement[] array, int arrayIndex) { items.CopyTo(array, arrayIndex); }
        public IEnumerator<UIElement> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class Control : FrameworkElement
    {
        ControlTemplate template;
        internal UIElement templateRoot;
        internal Dictionary<string, object> templateScope;

        public bool IsEnabled { get; set; } = true;
        public double FontSize { get; set; } = 11;
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public ControlTemplate Template
        {
            get { return template; }
            set { template = value; if (isLive) EnsureTemplate(); }
        }

        /// <summary>
        /// Always records this control as focused and returns true, even when it is disabled or not
        /// in the tree. Silverlight's Focus returns false when the control cannot take focus.
        /// </summary>
        public bool Focus() { UserInput.Focused = this; return true; }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object found = null;
            if (templateScope != null) templateScope.TryGetValue(childName, out found);
            return found as DependencyObject;
        }

        public virtual void OnApplyTemplate() { }

        internal void EnsureTemplate()
        {
            if (template == null || templateRoot != null) return;
            templateScope = new Dictionary<string, object>();
            templateRoot = (UIElement)XamlLoader.LoadTemplate(template, templateScope);
            templateRoot.SetParent(this);
            OnApplyTemplate();
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { if (templateRoot != null) yield return templateRoot; }
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        object content;
        public object Content
        {
            get { return content; }
            set
            {
                object old = content;
                content = value;
                ReplaceChild(old as UIElement, value as UIElement);
            }
        }
        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                foreach (UIElement e in base.VisualChildren) yield return e;
                if (content is UIElement) yield return (UIElement)content;
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content
        {
            get { return content; }
            set
            {
                UIElement old = content;
                content = value;
                ReplaceChild(old, value);
            }
        }
        internal override IEnumerable<UIElement> VisualChildren
        {
            get { if (content != null) yield return content; }
        }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        UIElementCollection children;
        public UIElementCollection Children { get { return children ?? (children = new UIElementCollection(this)); } }
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return children ?? Enumerable.Empty<UIElement>(); } }
    }

    public class Canvas : Panel
    {
        static double Get(UIElement e, string key)
        {
            object v;
            return e.attached.TryGetValue(key, out v) ? Convert.ToDouble(v) : 0;
        }
        public static void SetLeft(UIElement element, double length) { element.attached["Canvas.Left"] = length; }
        public static double GetLeft(UIElement element) { return Get(element, "Canvas.Left"); }
        public static void SetTop(UIElement element, double length) { element.attached["Canvas.Top"] = length; }
        public static double GetTop(UIElement element) { return Get(element, "Canvas.Top"); }
        public static void SetZIndex(UIElement element, int value) { element.attached["Canvas.ZIndex"] = value; }
        public static int GetZIndex(UIElement element) { return (int)Get(element, "Canvas.ZIndex"); }
    }

    public class RowDefinition { public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star); }
    public class ColumnDefinition { public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star); }
    public sealed class RowDefinitionCollection : List<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public class Grid : Panel
    {
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
        public static void SetRow(FrameworkElement element, int value) { element.attached["Grid.Row"] = value; }
        public static void SetColumn(FrameworkElement element, int value) { element.attached["Grid.Column"] = value; }
    }

    public enum Orientation { Vertical, Horizontal }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        UIElement child;
        public UIElement Child
        {
            get { return child; }
            set
            {
                UIElement old = child;
                child = value;
                ReplaceChild(old, value);
            }
        }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { if (child != null) yield return child; } }
    }

    [ContentProperty("Inlines")]
    public sealed class TextBlock : FrameworkElement
    {
        public InlineCollection Inlines { get; } = new InlineCollection();
        public string Text
        {
            get { return string.Concat(Inlines.Select(i => i is Run ? ((Run)i).Text : "\n")); }
            set { Inlines.Clear(); if (!string.IsNullOrEmpty(value)) Inlines.Add(new Run { Text = value }); }
        }
        public double FontSize { get; set; } = 11;
        public FontFamily FontFamily { get; set; }
        public FontSource FontSource { get; set; }
        public FontWeight FontWeight { get; set; }
        /// <summary>Never null, as in Silverlight (its default is a black brush).</summary>
        public Brush Foreground { get; set; } = new SolidColorBrush(Colors.Black);
        public TextDecorationCollection TextDecorations { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
        public Thickness Padding { get; set; }

        /// <summary>A plain estimate: characters x FontSize wide, one line high.</summary>
        internal override Size MeasureSize()
        {
            return new Size(Text.Length * FontSize, double.IsNaN(Height) ? FontSize * 1.25 : Height);
        }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        public bool IsReadOnly { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public sealed class Image : FrameworkElement
    {
        ImageSource source;
        public Stretch Stretch { get; set; } = Stretch.Uniform;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public ImageSource Source
        {
            get { return source; }
            set
            {
                BitmapImage old = source as BitmapImage;
                if (old != null) { old.ImageFailed -= OnFailed; old.ImageOpened -= OnOpened; }
                source = value;
                BitmapImage bi = value as BitmapImage;
                if (bi != null) { bi.ImageFailed += OnFailed; bi.ImageOpened += OnOpened; }
            }
        }
        void OnFailed(object sender, ExceptionRoutedEventArgs e) { if (ImageFailed != null) ImageFailed(this, e); }
        void OnOpened(object sender, RoutedEventArgs e) { if (ImageOpened != null) ImageOpened(this, e); }
    }

    public class ItemCollection : List<object> { }

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public ItemCollection Items { get; } = new ItemCollection();
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
    }

    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public class InkPresenter : Canvas
    {
        public StrokeCollection Strokes { get; set; } = new StrokeCollection();
    }

    public sealed class ControlTemplate
    {
        internal Xml.Linq.XElement Content;
        internal Reflection.Assembly LocalAssembly;
        public Type TargetType { get; set; }
    }

    public class Button : Primitives.ButtonBase { }

    public class CheckBox : Primitives.ToggleButton { }

    public class RadioButton : Primitives.ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnToggle()
        {
            if (IsChecked != true) IsChecked = true;
        }

        internal void UncheckOthers()
        {
            UIElement root = this;
            while (root.parent != null) root = root.parent;
            IEnumerable<UIElement> scope = string.IsNullOrEmpty(GroupName) ? (parent != null ? parent.VisualChildren : Enumerable.Empty<UIElement>()) : Descendants(root);
            foreach (RadioButton rb in scope.OfType<RadioButton>().ToList())
                if (rb != this && rb.GroupName == GroupName && rb.IsChecked == true) rb.IsChecked = false;
        }

        static IEnumerable<UIElement> Descendants(UIElement e)
        {
            yield return e;
            foreach (UIElement c in e.VisualChildren)
                foreach (UIElement d in Descendants(c)) yield return d;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        /// <summary>Stand-in: a user's click, as the Input class delivers it.</summary>
        internal void PerformClick()
        {
            OnClick();
        }
        internal virtual void OnClick()
        {
            if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        bool? isChecked = false;
        public event RoutedEventHandler Checked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                // Only a change to true raises an event. The stub has no Unchecked or
                // Indeterminate events and no IsThreeState, which Silverlight's ToggleButton has,
                // so code that listens for unchecking never hears it here.
                if (value == true)
                {
                    RadioButton rb = this as RadioButton;
                    if (rb != null) rb.UncheckOthers();
                    if (Checked != null) Checked(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        internal virtual void OnToggle() { IsChecked = IsChecked != true; }

        internal override void OnClick()
        {
            OnToggle();
            base.OnClick();
        }
    }
}
