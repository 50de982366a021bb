// Stand-in of the web page that hosts the Silverlight plug-in: it creates the App as the plug-in does,
// hands it the page's InitParams, gives relative URIs their origin (the book server), provides the
// page's ExitWindow script object, runs the UI thread in real time, prints what the page would show
// and takes a person's input from the terminal.
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using Silverlight.StandIn;

namespace Host
{
    public static class Program
    {
        const string Help = "commands: tree | click KEY [x,y] | drag KEY x,y x,y | enter KEY | leave | type KEY TEXT | key KEY Enter|Escape|... | wait SECONDS | quit\n"
            + "KEY is an element's x:Name, its text or its Tag; KEY#n picks the n-th match; KEY/.. the element that holds it.";

        public static int Main(string[] args)
        {
            // Unlike the Silverlight plug-in, which reads InitParams from the hosting page's
            // object tag, this host takes them from its first command-line argument and stops with
            // exit code 2 when that argument has no http= entry.
            string http = args.Length < 1 ? null : args[0].Split(',').FirstOrDefault(pair => pair.StartsWith("http="));
            if (http == null)
            {
                Console.WriteLine("usage: Host \"port=LOCALPORT,http=http://127.0.0.1:HTTPPORT\"\n" + Help);
                return 2;
            }
            HostPage.Origin = new Uri(http.Substring(5));
            // The page's sign-in is not rebuilt: the reader is handed no user id and runs as a trial user.
            string initParams = string.Join(",", args[0].Split(',').Where(pair => pair.Split('=')[0].Trim() != "id"));
            bool quit = false;
            HostPage.Shown += line => Console.WriteLine("[page] " + line);
            HostPage.WindowProperties["ExitWindow"] = new ScriptObject(a => { quit = true; return null; });

            var app = new Butterfly.App();
            HostPage.Start(app, initParams);
            var input = new Thread(() =>
            {
                Console.WriteLine(Help);
                string line;
                while (!quit && (line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.StartsWith("wait "))
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Substring(5), System.Globalization.CultureInfo.InvariantCulture)));
                        continue;
                    }
                    var done = new ManualResetEventSlim();
                    // Input here comes from typed commands rather than browser mouse and keyboard
                    // events; each command runs on the UI thread through the dispatcher while the
                    // reading thread waits.
                    Deployment.Current.Dispatcher.BeginInvoke(() => { Run(line, ref quit); done.Set(); });
                    done.Wait();
                }
                quit = true;
            }) { IsBackground = true };
            input.Start();
            System.Windows.Threading.Dispatcher.RunRealTime(() => quit);
            return 0;
        }

        static void Run(string line, ref bool quit)
        {
            string[] w = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            try
            {
                switch (w[0])
                {
                    case "quit": quit = true; return;
                    case "tree": Console.Write(Tree.Dump()); return;
                    case "leave": UserInput.Leave(); return;
                }
                UIElement e = w.Length > 1 ? Tree.Find(w[1]) : null;
                if (e == null) { Console.WriteLine(w.Length > 1 ? "not on screen: " + w[1] : Help); return; }
                switch (w[0])
                {
                    case "click":
                        Console.WriteLine(UserInput.Click(e, w.Length > 2 ? At(w[2]) : new Point()) ? "ok" : "disabled");
                        break;
                    case "drag":
                        string[] to = w[2].Split(' ');
                        UserInput.Drag(e, At(to[0]), At(to[1]));
                        Console.WriteLine("ok");
                        break;
                    case "enter": UserInput.Hover(e); Console.WriteLine("ok"); break;
                    case "type": Console.WriteLine(UserInput.Type((TextBox)e, w.Length > 2 ? w[2] : "") ? "ok" : "disabled"); break;
                    case "key": UserInput.Press(e, (Key)Enum.Parse(typeof(Key), w[2], true)); Console.WriteLine("ok"); break;
                    default: Console.WriteLine(Help); break;
                }
            }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }

        static Point At(string xy)
        {
            string[] p = xy.Split(',');
            return new Point(double.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
