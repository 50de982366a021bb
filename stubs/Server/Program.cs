// Stand-in of the two servers the reader talks to: the local helper (App.LocalUrl: /dorvora,
// /simsun.TTc, /books/**) and the book server (App.HttpUrl: /asisvc/*.srf, /books/**), each on
// its own loopback port, answering from the data folder (see Srf.cs for butterfly.srf).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ButterflyServer
{
    public static class Program
    {
        // dotnet run --project stubs/Server -- --local 8107 --http 8080
        public static int Main(string[] args)
        {
            int local = 8107, http = 8080;
            for (int i = 0; i < args.Length; i += 2)
            {
                string v = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--local" && int.TryParse(v, out local)) continue;
                if (args[i] == "--http" && int.TryParse(v, out http)) continue;
                Console.Error.WriteLine("usage: Server --local PORT --http PORT");
                return 2;
            }
            using (StandInServer server = StandInServer.Start(local, http))
            {
                Console.WriteLine("listening local=" + server.LocalUrl + " http=" + server.HttpUrl);
                Thread.Sleep(Timeout.Infinite); // runs until killed
            }
            return 0;
        }
    }

    public sealed class StandInServer : IDisposable
    {
        readonly TcpListener local, http;
        readonly Srf srf;
        readonly Dictionary<string, string> files = new Dictionary<string, string>();
        readonly List<string> requests = new List<string>();

        public string LocalUrl { get; }
        public string HttpUrl { get; }

        /// <summary>Each request as "local PATH?QUERY" or "http PATH?QUERY", as received.</summary>
        public IReadOnlyList<string> Requests { get { lock (requests) return requests.ToArray(); } }

        StandInServer(int localPort, int httpPort, string dataDir)
        {
            local = new TcpListener(IPAddress.Loopback, localPort);
            http = new TcpListener(IPAddress.Loopback, httpPort);
            local.Start();
            try { http.Start(); } catch { local.Stop(); throw; }
            LocalUrl = "http://127.0.0.1:" + ((IPEndPoint)local.LocalEndpoint).Port;
            HttpUrl = "http://127.0.0.1:" + ((IPEndPoint)http.LocalEndpoint).Port;
            // Static files, looked up case-insensitively (/books/CC and /books/cc are both asked for).
            string books = Path.Combine(dataDir, "books");
            if (Directory.Exists(books))
                foreach (string f in Directory.GetFiles(books, "*", SearchOption.AllDirectories))
                    files["/books/" + Path.GetRelativePath(books, f).Replace('\\', '/').ToLowerInvariant()] = f;
            string font = Path.Combine(dataDir, "simsun.TTc");
            if (File.Exists(font)) files["/simsun.ttc"] = font;
            srf = new Srf(Path.Combine(dataDir, "srf"), LocalUrl);
        }

        public static StandInServer Start(int localPort, int httpPort, string dataDir = null)
        {
            StandInServer s = new StandInServer(localPort, httpPort,
                dataDir ?? Path.Combine(AppContext.BaseDirectory, "data"));
            _ = s.AcceptLoop(s.local, "local");
            _ = s.AcceptLoop(s.http, "http");
            return s;
        }

        public void Dispose()
        {
            local.Stop();
            http.Stop();
        }

        async Task AcceptLoop(TcpListener listener, string role)
        {
            while (true)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // stopped
                _ = Task.Run(() => Serve(c, role));
            }
        }

        // One GET per connection, answered with Connection: close.
        void Serve(TcpClient client, string role)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 10000;
                    MemoryStream head = new MemoryStream();
                    byte[] buf = new byte[4096];
                    while (!EndsHead(head))
                    {
                        int n = stream.Read(buf, 0, buf.Length);
                        if (n <= 0 || head.Length > 65536) return;
                        head.Write(buf, 0, n);
                    }
                    string text = Encoding.ASCII.GetString(head.ToArray());
                    string[] line = text.Substring(0, text.IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
                    Reply r;
                    if (line.Length < 2) r = new Reply(400, "text/plain", "bad request");
                    else if (line[0] != "GET") r = new Reply(405, "text/plain", "GET only");
                    else r = Handle(role, line[1]);
                    string status = r.Status == 200 ? "200 OK" : r.Status == 404 ? "404 Not Found" : r.Status + " Error";
                    byte[] hdr = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + r.Type +
                        "\r\nContent-Length: " + r.Body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(hdr, 0, hdr.Length);
                    stream.Write(r.Body, 0, r.Body.Length);
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        static bool EndsHead(MemoryStream m)
        {
            byte[] b = m.GetBuffer();
            for (int i = 3; i < m.Length; i++)
                if (b[i - 3] == '\r' && b[i - 2] == '\n' && b[i - 1] == '\r' && b[i] == '\n') return true;
            return false;
        }

        Reply Handle(string role, string target)
        {
            lock (requests) requests.Add(role + " " + target);
            int q = target.IndexOf('?');
            string path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
            string query = q < 0 ? "" : target.Substring(q + 1);
            if (role == "local")
            {
                if (Is(path, "/dorvora")) return new Reply(200, "text/plain", "ok");
            }
            else
            {
                if (Is(path, "/asisvc/butterfly.srf")) return srf.Answer(Srf.ParseQuery(query));
                if (Is(path, "/asisvc/game.srf")) return srf.GamePage(Srf.ParseQuery(query));
                if (Is(path, "/asisvc/bfadvice.srf")) return srf.AdvicePage(Srf.ParseQuery(query));
            }
            string file;
            if ((path.StartsWith("/books/", StringComparison.OrdinalIgnoreCase) || (role == "local" && Is(path, "/simsun.TTc")))
                && files.TryGetValue(path.ToLowerInvariant(), out file))
                return new Reply(200, TypeOf(file), File.ReadAllBytes(file));
            return new Reply(404, "text/plain", "not found");
        }

        static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        static string TypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".xaml": case ".xml": return "text/xml; charset=utf-8";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                case ".mp3": return "audio/mpeg";
                default: return "application/octet-stream";
            }
        }
    }

    sealed class Reply
    {
        public readonly int Status;
        public readonly string Type;
        public readonly byte[] Body;
        public Reply(int status, string type, byte[] body) { Status = status; Type = type; Body = body; }
        public Reply(int status, string type, string body) : this(status, type, new UTF8Encoding(false).GetBytes(body)) { }
    }
}
