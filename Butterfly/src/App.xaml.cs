/*
 * Holds application-wide settings and shared resources, and runs startup. Application_Startup
 * reads the init parameters, adds a port to LocalUrl and calls FindCaterpillar. That call's
 * completion handler picks the base URL for later downloads, starts the font and the two sound
 * downloads, and only then shows MainPage. Other classes read the static fields, so what they see
 * depends on how far these asynchronous downloads have got. Unhandled exceptions go to a message
 * box when a debugger is attached and to the hosting page otherwise.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Browser;
using System.Net;

namespace Butterfly
{
    public partial class App : Application
    {
        public static string HttpUrl = "http://192.168.1.18";
        /// <summary>
        /// Gets a port appended at startup, and is replaced wholesale by HttpUrl if the probe in
        /// FindCaterpillar fails.
        /// </summary>
        public static string LocalUrl = "http://127.0.0.1";
        /// <summary>
        /// Stays null until the font download succeeds, and that download is only requested when
        /// the probe to LocalUrl succeeds.
        /// </summary>
        public static FontSource fsSimsun=null;
        public static string UserId = "";
        public static string UserName = "";
        public static string ActTime = "";
        public static string BiaoDian = "，。！？:：“”";
        /// <summary>
        /// Returns false for an empty string and true when every character is a digit or '-': "42"
        /// and "-1" pass, "4a" fails. '-' is accepted at any position and any number of times.
        /// </summary>
        public static bool IsInt(string val)
        {
            if (val.Length == 0) return false;

            bool bIsInt = true;
            for (int n = 0; n < val.Length; ++n)
            {
                if ((val[n] < '0' || val[n] > '9') && val[n] != '-')
                {
                    bIsInt = false;
                    break;
                }
            }
            return bIsInt;
        }

        /// <summary>
        /// Runs action on the UI thread once ms have passed, leaving the thread free meanwhile.
        /// </summary>
        public static void After(int ms, Action action)
        {
            System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(ms);
            // Stopping before running the action makes the timer fire once, even if the action
            // takes longer than the interval.
            timer.Tick += delegate { timer.Stop(); action(); };
            timer.Start();
        }

        private void Font_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                fsSimsun = new FontSource(e.Result);
            }
        }

        public void CreateSimsunFont()
        {
            WebClient webClient = new WebClient();
            webClient.OpenReadCompleted += new OpenReadCompletedEventHandler(Font_ReadCompleted);
            webClient.OpenReadAsync(new Uri(LocalUrl + "/simsun.TTc", UriKind.Absolute));
        }

        /// <summary>
        /// Each stays null until its download completes without error, and stays null if that
        /// download fails.
        /// </summary>
        public static Stream StreamWrong = null;
        public static Stream StreamRight = null;

        public static bool bToNewChar = false;
        public static bool bViewLiteracyPic = true;

        private void Caterpillar_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {

                // A reply from LocalUrl means the local server is reachable, so the font is
                // fetched from it.
                CreateSimsunFont();
            }
            else
            {
                // From here on LocalUrl is HttpUrl, without the port that was appended at startup.
                LocalUrl = HttpUrl;
            }
           
                WebClient webClient1 = new WebClient();
                webClient1.OpenReadCompleted += new OpenReadCompletedEventHandler(Wrong_DownLoadCompleted);
                webClient1.OpenReadAsync(new Uri(LocalUrl + "/books/error.mp3", UriKind.Absolute));

                WebClient webClient2 = new WebClient();
                webClient2.OpenReadCompleted += new OpenReadCompletedEventHandler(Right_DownLoadCompleted);
                webClient2.OpenReadAsync(new Uri(LocalUrl + "/books/right.mp3", UriKind.Absolute));

            // MainPage is created without waiting for the sound or font downloads, so StreamWrong,
            // StreamRight and fsSimsun may still be null when it starts.
            this.RootVisual = new MainPage();
        }

        public void FindCaterpillar()
        {
            WebClient webClient = new WebClient();
            webClient.OpenReadCompleted += new OpenReadCompletedEventHandler(Caterpillar_ReadCompleted);
            webClient.OpenReadAsync(new Uri(LocalUrl + "/dorvora", UriKind.Absolute));
        }

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.InitParams.ContainsKey("id"))
            {
                UserId = e.InitParams["id"];
            }
            if (e.InitParams.ContainsKey("http"))
            {
                HttpUrl = e.InitParams["http"];
            }

            // A port of "8080" appends ":8080"; a missing or empty port appends ":107".
            bool bPort = false;
            if (e.InitParams.ContainsKey("port"))
            {                
                string strPort = e.InitParams["port"];
                if (strPort.Length > 0)
                {
                    bPort = true;
                    LocalUrl = LocalUrl + ":" + strPort;
                }
            }
            if (!bPort)
            {
                LocalUrl += ":107";
            }
                // The probe has to run after LocalUrl has its port, because it requests from that
                // URL.
                this.FindCaterpillar();           
        }

        private void Right_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                StreamRight = e.Result;
            }
        }

        private void Wrong_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                StreamWrong = e.Result;
            }
        }

        private void Application_Exit(object sender, EventArgs e)
        {
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                // Marking the exception handled keeps the application running, and the report is
                // posted to the dispatcher rather than sent inline.
                e.Handled = true;

                Deployment.Current.Dispatcher.BeginInvoke(delegate { ReportErrorToDOM(e); });
            }
            else
            {
                MessageBox.Show(e.ExceptionObject.ToString());
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal \n, so the text
                // stays inside the double-quoted JavaScript string handed to Eval. Any failure in
                // reporting is swallowed.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
