// Stand-in of Silverlight's System.Windows.Browser bridge to the hosting page. There is no page:
// calls are recorded and reported through Silverlight.StandIn.HostPage for the host to print, and
// the page's script objects are whatever the host registers there.
using Silverlight.StandIn;

namespace System.Windows.Browser
{
    public class ScriptObject
    {
        readonly Func<object[], object> invoke;
        public ScriptObject() { }
        /// <summary>Stand-in: a page script object whose call runs invoke.</summary>
        public ScriptObject(Func<object[], object> invoke) { this.invoke = invoke; }

        public virtual object GetProperty(string name)
        {
            object value;
            return HostPage.WindowProperties.TryGetValue(name, out value) ? value : null;
        }

        public object InvokeSelf(params object[] args)
        {
            HostPage.Report("script call(" + string.Join(", ", args) + ")");
            return invoke != null ? invoke(args) : null;
        }
    }

    public class HtmlObject : ScriptObject
    {
        public bool AttachEvent(string eventName, EventHandler<HtmlEventArgs> handler) { return true; }
    }

    public sealed class HtmlDocument : HtmlObject { }

    public sealed class HtmlWindow : HtmlObject
    {
        public object Eval(string code)
        {
            HostPage.Report("Eval: " + code);
            return null;
        }

        public HtmlWindow Navigate(Uri navigateToUri, string target, string targetFeatures)
        {
            HostPage.Navigated.Add(navigateToUri);
            HostPage.Report("Navigate: " + navigateToUri + " " + target);
            return this;
        }
    }

    public sealed class HtmlEventArgs : EventArgs
    {
        public void PreventDefault() { }
    }

    public static class HtmlPage
    {
        public static HtmlWindow Window { get; } = new HtmlWindow();
        public static HtmlDocument Document { get; } = new HtmlDocument();
    }
}
