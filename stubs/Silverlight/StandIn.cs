// Stand-in only (no Silverlight counterpart): what the browser page and the user do to the plug-in.
// The host program (stubs/Host) and the tests use it to start the application, deliver a person's
// clicks, keys and text to elements, read the visible tree, and see what the page was asked to show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Silverlight.StandIn
{
    /// <summary>The hosting page: origin, InitParams, script objects, and everything it was asked to show.</summary>
    public static class HostPage
    {
        /// <summary>The site the application was served from; relative URIs resolve against it.</summary>
        public static Uri Origin { get; set; }
        public static Dictionary<string, object> WindowProperties { get; } = new Dictionary<string, object>();
        public static List<string> Log { get; } = new List<string>();
        public static List<Uri> Navigated { get; } = new List<Uri>();
        public static List<Exception> Errors { get; } = new List<Exception>();
        public static event Action<string> Shown;

        internal static void Report(string line)
        {
            Log.Add(line);
            if (Shown != null) Shown(line);
        }

        /// <summary>Starts the application as the plug-in does: Startup with the page's "key=value,key=value" InitParams.</summary>
        public static void Start(Application app, string initParams)
        {
            var dict = new Dictionary<string, string>();
            foreach (string pair in (initParams ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) dict[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
            Dispatcher.Post(() => app.RaiseStartup(dict));
        }

        /// <summary>Tests: forgets the previous run (queue, timers, clock, logs, requests still on their way).</summary>
        public static void Reset()
        {
            Dispatcher.Reset();
            Log.Clear();
            Navigated.Clear();
            Errors.Clear();
            WindowProperties.Clear();
            System.Windows.Media.Animation.Storyboard.ResetAll();
            UserInput.Captured = null;
            UserInput.Focused = null;
            UserInput.Leave();
        }
    }

    internal static class HttpFetch
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>GETs uri on a worker thread; done runs later on the UI thread with the body or the error.</summary>
        internal static void Get(Uri uri, Action<byte[], Exception> done)
        {
            if (!uri.IsAbsoluteUri)
                uri = HostPage.Origin != null ? new Uri(HostPage.Origin, uri) : null;
            int epoch = Dispatcher.Epoch;
            Dispatcher.BeginOperation();
            Task.Run(async () =>
            {
                byte[] body = null;
                Exception error = null;
                try
                {
                    if (uri == null) throw new InvalidOperationException("Relative URI with no page origin.");
                    using (HttpResponseMessage r = await client.GetAsync(uri))
                    {
                        if (!r.IsSuccessStatusCode) throw new System.Net.WebException("The remote server returned an error: NotFound.");
                        body = await r.Content.ReadAsByteArrayAsync();
                    }
                }
                catch (Exception ex) { error = ex is System.Net.WebException ? ex : new System.Net.WebException(ex.Message, ex); }
                Dispatcher.EndOperation(epoch, () => done(error == null ? body : null, error));
            });
        }
    }

    /// <summary>A person's mouse and keyboard, delivered to elements (the stand-in does no hit testing).</summary>
    public static class UserInput
    {
        internal static UIElement Captured;
        internal static Control Focused;
        static List<UIElement> hovered = new List<UIElement>();

        static List<UIElement> Path(UIElement e)
        {
            var path = new List<UIElement>();
            for (; e != null; e = e.parent) path.Add(e);
            return path;
        }

        /// <summary>True while a mouse button or key handler runs: what Silverlight calls a user-initiated action.</summary>
        internal static bool Acting;

        static void Act(Action a)
        {
            Acting = true;
            try { Dispatcher.Invoke(a); }
            finally { Acting = false; }
        }

        static void Check(UIElement e)
        {
            if (!e.IsShown) throw new InvalidOperationException("The element is not on screen.");
        }

        static bool Enabled(UIElement e)
        {
            return Path(e).OfType<Control>().All(c => c.IsEnabled);
        }

        /// <summary>Left button down and up on element (at a point relative to it); a Button, CheckBox or
        /// RadioButton on the way also raises Click. Returns false when a disabled control refused it.</summary>
        public static bool Click(UIElement element, Point at = default(Point))
        {
            Check(element);
            if (!Enabled(element)) return false;
            Hover(element);
            ButtonBase button = Down(element, at);
            Up(element, at);
            if (button != null) Act(button.PerformClick);
            Dispatcher.RunPending();
            return true;
        }

        /// <summary>Left button down on element at from, the pointer moved to to, and the button released there.</summary>
        public static void Drag(UIElement element, Point from, Point to)
        {
            Check(element);
            Hover(element);
            Down(element, from);
            Move(element, to);
            Up(element, to);
            Dispatcher.RunPending();
        }

        /// <summary>MouseLeftButtonDown on element and its ancestors, up to a button, which takes it (and is returned).</summary>
        static ButtonBase Down(UIElement element, Point at)
        {
            foreach (UIElement e in Path(element))
            {
                Act(() => e.RaiseMouseDown(new MouseButtonEventArgs { Position = at, OriginalSource = element }));
                if (e is ButtonBase) return (ButtonBase)e;
            }
            return null;
        }

        /// <summary>MouseLeftButtonUp on the element holding the capture, else on element and its ancestors up to a button.</summary>
        static void Up(UIElement element, Point at)
        {
            UIElement up = Captured ?? element;
            foreach (UIElement e in Captured != null ? new List<UIElement> { Captured } : Path(element))
            {
                Act(() => e.RaiseMouseUp(new MouseButtonEventArgs { Position = at, OriginalSource = up }));
                if (e is ButtonBase) break;
            }
        }

        /// <summary>The pointer moves onto element: MouseLeave on what it left, MouseEnter on it and the ancestors it newly entered.</summary>
        public static void Hover(UIElement element)
        {
            List<UIElement> now = element != null ? Path(element) : new List<UIElement>();
            foreach (UIElement e in hovered.Where(h => !now.Contains(h)).ToList())
                Dispatcher.Invoke(() => e.RaiseMouseLeave(new MouseEventArgs { OriginalSource = e }));
            foreach (UIElement e in Enumerable.Reverse(now).Where(h => !hovered.Contains(h)).ToList())
                Dispatcher.Invoke(() => e.RaiseMouseEnter(new MouseEventArgs { OriginalSource = element }));
            hovered = now;
            Dispatcher.RunPending();
        }

        /// <summary>The pointer leaves everything.</summary>
        public static void Leave() { Hover(null); }

        /// <summary>The pointer moves over element (or the element holding the capture).</summary>
        public static void Move(UIElement element, Point at)
        {
            if (Captured == null) Hover(element);
            foreach (UIElement e in Captured != null ? new List<UIElement> { Captured } : Path(element))
                Dispatcher.Invoke(() => e.RaiseMouseMove(new MouseEventArgs { Position = at, OriginalSource = element }));
            Dispatcher.RunPending();
        }

        /// <summary>Types text into a TextBox (replacing what it held). Returns false when the box is read-only or disabled.</summary>
        public static bool Type(TextBox box, string text)
        {
            Check(box);
            if (box.IsReadOnly || !Enabled(box)) return false;
            box.Focus();
            box.Text = text;
            return true;
        }

        /// <summary>A key press, raised as KeyDown on element and its ancestors.</summary>
        public static void Press(UIElement element, Key key)
        {
            Check(element);
            foreach (UIElement e in Path(element))
                Act(() => e.RaiseKeyDown(new KeyEventArgs(key) { OriginalSource = element }));
            Dispatcher.RunPending();
        }
    }

    /// <summary>The visible element tree under RootVisual.</summary>
    public static class Tree
    {
        static IEnumerable<(UIElement e, int depth)> Walk(UIElement e, int depth)
        {
            if (e.Visibility != Visibility.Visible) yield break;
            yield return (e, depth);
            foreach (UIElement c in e.VisualChildren.ToList())
                foreach (var d in Walk(c, depth + 1)) yield return d;
        }

        static IEnumerable<(UIElement e, int depth)> Shown()
        {
            Application app = Application.Current;
            return app != null && app.RootVisual != null ? Walk(app.RootVisual, 0) : Enumerable.Empty<(UIElement, int)>();
        }

        /// <summary>The text a person sees on an element: TextBlock/TextBox text or a button's content.</summary>
        public static string TextOf(UIElement e)
        {
            if (e is TextBlock) return ((TextBlock)e).Text;
            if (e is TextBox) return ((TextBox)e).Text;
            ContentControl cc = e as ContentControl;
            return cc != null && cc.Content is string ? (string)cc.Content : null;
        }

        /// <summary>Every shown element whose x:Name, text or Tag is key, in tree order.</summary>
        public static List<UIElement> FindAll(string key)
        {
            return Shown().Select(x => x.e).Where(e =>
            {
                FrameworkElement fe = e as FrameworkElement;
                return fe != null && (fe.Name == key || TextOf(e) == key || (fe.Tag != null && fe.Tag.ToString() == key));
            }).ToList();
        }

        /// <summary>The shown element named "key" or "key#n" (n-th match, from 1), or the one holding "key/..", or null.</summary>
        public static UIElement Find(string key)
        {
            if (key.EndsWith("/..", StringComparison.Ordinal))
            {
                UIElement child = Find(key.Substring(0, key.Length - 3));
                return child != null ? child.parent : null;
            }
            int n = 1, hash = key.LastIndexOf('#');
            if (hash > 0 && int.TryParse(key.Substring(hash + 1), out n)) key = key.Substring(0, hash);
            else n = 1;
            List<UIElement> all = FindAll(key);
            return n >= 1 && n <= all.Count ? all[n - 1] : null;
        }

        /// <summary>The file name of an Image's picture, or null.</summary>
        static string Picture(UIElement e)
        {
            Image image = e as Image;
            BitmapImage bitmap = image != null ? image.Source as BitmapImage : null;
            if (bitmap == null || bitmap.UriSource == null) return null;
            string s = bitmap.UriSource.OriginalString;
            return s.Substring(s.LastIndexOf('/') + 1);
        }

        /// <summary>One line per shown element that has a name, text, Tag or picture: type, x:Name, text, Tag, picture.</summary>
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var (e, depth) in Shown())
            {
                FrameworkElement fe = (FrameworkElement)e;
                string text = TextOf(e);
                string picture = Picture(e);
                if (string.IsNullOrEmpty(fe.Name) && string.IsNullOrEmpty(text) && fe.Tag == null && picture == null) continue;
                sb.Append(new string(' ', Math.Min(depth, 40))).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(fe.Name)) sb.Append(" #").Append(fe.Name);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", " ")).Append('"');
                if (fe.Tag != null) sb.Append(" tag=").Append(fe.Tag);
                if (picture != null) sb.Append(" picture=").Append(picture);
                if (e is System.Windows.Controls.Primitives.ToggleButton) sb.Append(((ToggleButton)e).IsChecked == true ? " [x]" : " [ ]");
                if (e.Opacity == 0) sb.Append(" (transparent)");
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
