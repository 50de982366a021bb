/*
 * Starts the Butterfly App the way its host page does, against a StandInServer whose two ports are
 * picked at start, and gives tests helpers to find elements by key, click, hover, type, press keys
 * and move the UI clock. The constructor resets HostPage and the App's static fields first, so one
 * Reader's state does not carry into the next; the assembly-wide setting keeps tests from running
 * in parallel over these shared statics. Click, Hover and Press run the clock afterwards, so
 * answers and animations finish before the next assertion. Dispose stops the server and then fails
 * the test if HostPage recorded errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Butterfly;
using ButterflyServer;
using Silverlight.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The reader started as the page starts it, against the stand-in server on free ports;
    /// the UI clock only moves when a test advances it.</summary>
    public sealed class Reader : IDisposable
    {
        public readonly StandInServer Server;
        public readonly App App;

        /// <summary>
        /// userId is passed on as "id=", and no id part is added when it is null. localServer=false
        /// gives port "1" instead of the server's local port. bookServer=false points the http
        /// parameter at port 1 of the loopback address instead of the server.
        /// </summary>
        public Reader(string userId = null, bool localServer = true, bool bookServer = true, string dataDir = null)
        {
            // HostPage is reset before the statics and before a new App is built, so errors and
            // navigations from an earlier Reader are gone.
            HostPage.Reset();
            // These statics live across App instances, so each one is put back to its starting
            // value here.
            App.HttpUrl = "http://192.168.1.18";
            App.LocalUrl = "http://127.0.0.1";
            App.UserId = App.UserName = App.ActTime = "";
            App.fsSimsun = null;
            App.StreamRight = App.StreamWrong = null;
            App.bToNewChar = false;
            App.bViewLiteracyPic = true;
            LiveCards_Item.Opened = LiveCards_Item.Flying = false;
            LiveMath_Abacus_Item.RunSpeed = 1;
            LivePage_Char.s_strVisited = "";
            LivePage_List.bFirstListPage = true;
            // Both fields are private static, so they can only be cleared through reflection.
            foreach (string f in new[] { "strBorder", "strTitle" })
                typeof(LivePage_Cognize).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            // dataDir is normally the folder that CopyData returns.
            Server = StandInServer.Start(0, 0, dataDir);
            HostPage.Origin = new Uri(Server.HttpUrl);
            string port = localServer ? Server.LocalUrl.Substring(Server.LocalUrl.LastIndexOf(':') + 1) : "1";
            App = new App();
            // Example init string: "port=5123,http=<server url>,id=ABCD…"; the id part is left out
            // when userId is null.
            HostPage.Start(App, "port=" + port + ",http=" + (bookServer ? Server.HttpUrl : "http://127.0.0.1:1") + (userId != null ? ",id=" + userId : ""));
            // Ten seconds lets the startup requests, such as func=bookrack, be answered before the
            // first assertion.
            Run(10);
        }

        /// <summary>A copy of the stand-in server's data in a temporary folder, for a test to change.</summary>
        public static string CopyData()
        {
            string data = Path.Combine(AppContext.BaseDirectory, "data");
            // A new GUID-named folder each time, so tests that change data do not touch each other
            // or the folder under the build output.
            string dir = Path.Combine(Path.GetTempPath(), "data-" + Guid.NewGuid().ToString("N"));
            foreach (string f in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the data folder, so subfolders are rebuilt
                // under dir.
                string to = Path.Combine(dir, Path.GetRelativePath(data, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return dir;
        }

        public MainPage Main { get { return (MainPage)App.RootVisual; } }

        /// <summary>Moves the UI clock on by seconds, answering requests on the way.</summary>
        public void Run(double seconds) { Dispatcher.Advance(TimeSpan.FromSeconds(seconds)); }

        public UIElement Find(string key)
        {
            // The assertion message includes a dump of the visual tree, so a failure shows what
            // was on screen.
            UIElement e = Tree.Find(key);
            Assert.True(e != null, "not on screen: " + key + "\n" + Tree.Dump());
            return e;
        }

        /// <summary>
        /// Unlike Find, this does not fail when the key is missing.
        /// </summary>
        public bool Shows(string key) { return Tree.Find(key) != null; }

        public void Click(string key, double x = 0, double y = 0, double then = 3)
        {
            // x and y are the click point inside the element. UserInput.Click returning false is
            // reported as a disabled element.
            Assert.True(UserInput.Click(Find(key), new Point(x, y)), "disabled: " + key);
            Run(then);
        }

        public void Hover(string key, double then = 1) { UserInput.Hover(Find(key)); Run(then); }

        public void Type(string key, string text) { UserInput.Type((TextBox)Find(key), text); }

        public void Press(string key, Key k, double then = 3) { UserInput.Press(Find(key), k); Run(then); }

        /// <summary>
        /// Substring match over every request the server recorded. Tests count the matches with
        /// Single or Empty.
        /// </summary>
        public string[] Sent(string part) { return Server.Requests.Where(r => r.Contains(part)).ToArray(); }

        public void Dispose()
        {
            Server.Dispose();
            Assert.True(HostPage.Errors.Count == 0, string.Join("\n", HostPage.Errors));
        }
    }
}
