// Stand-in of Silverlight's Application, Deployment, MessageBox and the plug-in host object. The
// browser page's part (InitParams, origin, what the page shows) is done by stubs/Host or the tests
// through Silverlight.StandIn.HostPage.
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using System.Windows.Markup;
using Silverlight.StandIn;

namespace System.Windows
{
    public class Application
    {
        UIElement rootVisual;

        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
        }

        public static Application Current { get; private set; }
        public SilverlightHost Host { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                if (rootVisual != null) throw new InvalidOperationException("RootVisual is already set.");
                rootVisual = value;
                value.GoLive();
            }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Stand-in: the plug-in starting the application with the page's InitParams.</summary>
        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            if (Startup != null) Startup(this, new StartupEventArgs(initParams));
        }

        internal static void ReportUnhandled(Exception ex)
        {
            HostPage.Errors.Add(ex);
            var args = new ApplicationUnhandledExceptionEventArgs(ex);
            if (Current != null && Current.UnhandledException != null) Current.UnhandledException(Current, args);
            HostPage.Report("unhandled exception" + (args.Handled ? " (handled)" : "") + ": " + ex.GetType().Name + ": " + ex.Message);
        }

        /// <summary>Loads "/Assembly;component/File.xaml" (an embedded resource) into the existing component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string s = resourceLocator.OriginalString.TrimStart('/');
            int semi = s.IndexOf(";component/", StringComparison.Ordinal);
            Reflection.Assembly asm = Reflection.Assembly.Load(s.Substring(0, semi));
            using (Stream stream = asm.GetManifestResourceStream(s.Substring(semi + ";component/".Length)))
            {
                if (stream == null) throw new Markup.XamlParseException("Resource not found: " + resourceLocator);
                XamlLoader.LoadComponent(component, new StreamReader(stream).ReadToEnd(), asm);
            }
        }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public sealed class StartupEventArgs : EventArgs
    {
        internal StartupEventArgs(IDictionary<string, string> initParams) { InitParams = initParams; }
        public IDictionary<string, string> InitParams { get; private set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled = false) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public sealed class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public static class MessageBox
    {
        /// <summary>
        /// Nothing is shown and nothing waits: the text goes to HostPage.Report and OK comes back
        /// at once. Silverlight's MessageBox.Show instead blocks on a modal dialog until the user
        /// closes it.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            HostPage.Report("MessageBox: " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        internal SilverlightHost() { }
        public Content Content { get; } = new Content();
    }

    public sealed class Content
    {
        bool fullScreen;
        public bool IsFullScreen
        {
            get { return fullScreen; }
            set
            {
                // Silverlight enters full screen only from a user-initiated action and ignores other requests.
                if (value && !UserInput.Acting) return;
                fullScreen = value;
                HostPage.Report("full screen: " + (value ? "on" : "off"));
            }
        }
    }
}
