// Stand-in of the book server's /asisvc/*.srf pages (part of the stand-in servers, see
// Program.cs): every butterfly.srf func answered from data/srf, with what the reader saves kept
// per user id in memory and given back where the reader reads it again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ButterflyServer
{
    sealed class User
    {
        public string Name;
        public string LastBook;
        public bool QuestType;
        public int WritePage;
        public readonly Dictionary<string, int> Bookmarks = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Minutes = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Visits = new Dictionary<string, int>();
        public readonly Dictionary<string, string> Recite = new Dictionary<string, string>();
        public readonly Dictionary<string, int> NextCard = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Passed = new Dictionary<string, int>();
        public readonly HashSet<char> Visited = new HashSet<char>();
        public readonly HashSet<char> Right = new HashSet<char>();
        public readonly HashSet<char> Wrong = new HashSet<char>();
        public readonly List<string> Results = new List<string>(); // "math01_ok", "cognize01=80" ...
    }

    sealed class Srf
    {
        // pt values of the page classes that get a printed page number (PageType >= 16).
        static readonly string[] Numbered = { "20", "24", "33", "34", "36", "64", "65", "66" };

        readonly string dir, localUrl;
        readonly XElement shelf, cards, games, cognize, stories;
        readonly List<XElement> chars;
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly Random rnd = new Random();

        public Srf(string dir, string localUrl)
        {
            this.dir = dir;
            this.localUrl = localUrl;
            shelf = Load("shelf.xml");
            cards = Load("cards.xml");
            games = Load("games.xml");
            cognize = Load("cognize.xml");
            stories = Load("stories.xml");
            chars = Load("chars.xml").Elements("page").ToList();
        }

        XElement Load(string name)
        {
            string f = Path.Combine(dir, name);
            return File.Exists(f) ? XElement.Load(f) : new XElement("xml");
        }

        public static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> q = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                if (pair.Length == 0) continue;
                int i = pair.IndexOf('=');
                string k = i < 0 ? pair : pair.Substring(0, i);
                if (!q.ContainsKey(k)) q[k] = i < 0 ? "" : Uri.UnescapeDataString(pair.Substring(i + 1));
            }
            return q;
        }

        static Reply Xml(XElement x) { return new Reply(200, "text/xml; charset=utf-8", x.ToString(SaveOptions.DisableFormatting)); }
        static readonly Reply Ok = new Reply(200, "text/xml; charset=utf-8", "<xml/>");
        static readonly Reply Empty = new Reply(200, "text/xml; charset=utf-8", "");

        public Reply Answer(Dictionary<string, string> q)
        {
            string uid, func, data;
            q.TryGetValue("uid", out uid);
            q.TryGetValue("func", out func);
            bool hasData = q.TryGetValue("data", out data);
            uid = uid ?? "";
            func = func ?? "";
            data = data ?? "";
            lock (users)
            {
                User u;
                if (!users.TryGetValue(uid, out u)) users[uid] = u = new User();
                switch (func.ToLowerInvariant())
                {
                    case "bookrack": return Xml(Shelf(u, uid));
                    case "relstory": return RelStory(data);
                    case "bookmark":
                        {
                            int i = data.LastIndexOf('_'), n;
                            if (i > 0 && int.TryParse(data.Substring(i + 1), out n)) u.Bookmarks[data.Substring(0, i)] = n;
                            return Ok;
                        }
                    case "username":
                        u.Name = Codes(data);
                        return Ok;
                    case "xchar": return Xml(CharPage(data));
                    case "charvisited": u.Visited.UnionWith(Codes(data)); return Ok;
                    case "charright": u.Right.UnionWith(Codes(data)); u.Wrong.ExceptWith(Codes(data)); return Ok;
                    case "charerror": u.Wrong.UnionWith(Codes(data)); return Ok;
                    case "recite_poem":
                        {
                            int i = data.LastIndexOf('_');
                            if (i > 0) u.Recite[data.Substring(0, i)] = data.Substring(i + 1) == "1" ? "1" : "0";
                            return Ok;
                        }
                    case "cards": Count(u.Visits, "cards", 1); u.LastBook = "cards"; return Ok;
                    case "card": return Xml(Card(u, data));
                    case "games": Count(u.Visits, "games", 1); u.LastBook = "games"; return Xml(games);
                    case "math": return Math(u, data);
                    case "cognize": return Xml(Cognize(data));
                    case "questtype":
                        if (hasData && data.Length > 0) { u.QuestType = data == "1"; return Ok; }
                        return u.QuestType ? new Reply(200, "text/xml; charset=utf-8", "<xml>1</xml>") : Empty;
                    case "literacy": // the quizzes; any other data is the "literacy" book's level
                        if (data == "literacy01" || data.StartsWith("write")) return Xml(Literacy(u, data));
                        break;
                    case "cc": return Xml(Blackboard(data));
                    case "strok":
                        {
                            XElement c = Lookup(data);
                            return Xml(new XElement("xml", new XAttribute("w1", c == null ? "" : (string)c.Element("w1") ?? ""),
                                new XAttribute("strok", c == null ? "" : (string)c.Element("strokorder") ?? "")));
                        }
                }
                int minutes;
                if (func.StartsWith("time_"))
                {
                    if (int.TryParse(data, out minutes)) Count(u.Minutes, func.Substring(5), minutes);
                    return Ok;
                }
                if (func.StartsWith("cognize"))
                {
                    u.Results.Add(func + "=" + data); // a quiz score; the reply must hold no <item>
                    return Ok;
                }
                string book = Path.Combine(dir, "books", func + ".xml");
                if (func.All(char.IsLetterOrDigit) && File.Exists(book)) return Book(u, func, data, book);
                return Ok;
            }
        }

        static void Count(Dictionary<string, int> d, string key, int n)
        {
            int v;
            d.TryGetValue(key, out v);
            d[key] = v + n;
        }

        // "23567;26126" -> "小明"
        static string Codes(string data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in data.Split(';'))
            {
                int c;
                if (int.TryParse(s, out c) && c > 0 && c < 0x10000) sb.Append((char)c);
            }
            return sb.ToString();
        }

        XElement Shelf(User u, string uid)
        {
            XElement x = new XElement(shelf);
            if (u.Name != null) x.SetAttributeValue("un", u.Name);
            x.SetAttributeValue("id", uid); // never issues an id: an empty uid stays empty
            foreach (XElement p in x.Elements("page"))
            {
                string book = (string)p.Element("book");
                int n, v;
                if (u.Visits.TryGetValue(book, out v) && p.Element("vcount") != null)
                    p.SetElementValue("vcount", (int.TryParse((string)p.Element("vcount"), out n) && n > 0 ? n : 0) + v);
                if (u.Minutes.TryGetValue(book, out v) && p.Element("tm") != null)
                    p.SetElementValue("tm", (int.TryParse((string)p.Element("tm"), out n) && n > 0 ? n : 0) + v);
                if (u.LastBook != null)
                    p.SetAttributeValue("sel", u.LastBook == book ? "1" : null);
            }
            return x;
        }

        // A book from data/srf/books/NAME.xml. Template attributes (removed before sending):
        // keep="X" keeps an element only for data X (a level), sort0/sort1 order siblings for
        // data 0/1, ref="page id or char" on a list item becomes id="printed page number".
        Reply Book(User u, string name, string data, string file)
        {
            XElement x = XElement.Load(file);
            List<XElement> keeps = x.Descendants().Where(e => e.Attribute("keep") != null).ToList();
            string level = keeps.Any(e => (string)e.Attribute("keep") == data) ? data : keeps.Select(e => (string)e.Attribute("keep")).FirstOrDefault();
            foreach (XElement e in keeps)
                if ((string)e.Attribute("keep") != level) e.Remove();
            string key = "sort" + data;
            foreach (var group in x.Descendants().Where(e => e.Attribute(key) != null).GroupBy(e => e.Parent).ToList())
            {
                List<XElement> list = group.ToList();
                List<XElement> order = list.OrderBy(e => (int)e.Attribute(key)).ToList();
                List<XElement> slots = list.Select(e => { XElement s = new XElement("slot"); e.ReplaceWith(s); return s; }).ToList();
                for (int i = 0; i < slots.Count; i++) slots[i].ReplaceWith(order[i]);
            }
            int radio;
            List<XElement> radios = x.Descendants("RadioButton").ToList();
            if (int.TryParse(data, out radio) && radio >= 0 && radio < radios.Count) radios[radio].SetAttributeValue("IsChecked", "True");
            foreach (XElement e in x.DescendantsAndSelf())
                foreach (string a in new[] { "keep", "sort0", "sort1" }) e.SetAttributeValue(a, null);

            Dictionary<string, int> numbers = new Dictionary<string, int>();
            int n = 0;
            foreach (XElement e in x.Descendants())
            {
                if (e.Name == "pages")
                {
                    foreach (char c in (string)e.Attribute("chars") ?? "")
                        if (c != ' ' && c != '\u3000' && c != '\r' && c != '\n') numbers.TryAdd(c.ToString(), ++n);
                }
                else if (e.Name == "page" && Numbered.Contains((string)e.Attribute("pt")))
                {
                    n++;
                    if (e.Element("id") != null) numbers.TryAdd((string)e.Element("id"), n);
                }
            }
            foreach (XElement item in x.Descendants("item").Where(e => e.Attribute("ref") != null).ToList())
            {
                if (numbers.TryGetValue((string)item.Attribute("ref"), out n)) item.SetAttributeValue("id", n);
                item.SetAttributeValue("ref", null);
            }
            foreach (XElement p in x.Descendants("page").Where(e => (string)e.Attribute("pt") == "20"))
            {
                string rc;
                if (u.Recite.TryGetValue((string)p.Element("id") ?? "", out rc) || p.Element("rc") == null)
                    p.SetElementValue("rc", rc ?? "0");
            }
            int mark;
            if (u.Bookmarks.TryGetValue(name, out mark) && mark > 0) x.SetAttributeValue("bookmark", mark);
            Count(u.Visits, name, 1);
            u.LastBook = name;
            return new Reply(200, "text/xml; charset=utf-8", x.ToString(SaveOptions.DisableFormatting).Replace("{LocalUrl}", localUrl));
        }

        // data "poem;;0001;0002" or "literacy;;5927": stories related to the two pages shown.
        Reply RelStory(string data)
        {
            int i = data.IndexOf(";;", StringComparison.Ordinal);
            if (i < 0) return Empty;
            string book = data.Substring(0, i);
            HashSet<string> keys = new HashSet<string>(data.Substring(i + 2).Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => book + ":" + s.ToLowerInvariant()));
            List<XElement> rs = stories.Elements("story")
                .Where(s => ((string)s.Attribute("rel") ?? "").ToLowerInvariant().Split(' ').Any(keys.Contains))
                .Select(s => new XElement("rs", new XAttribute("title", (string)s.Attribute("title")),
                    new XAttribute("sid", (string)s.Attribute("sid")), new XAttribute("pcnt", (string)s.Attribute("pcnt")),
                    new XAttribute("pg", "1"))).ToList();
            return rs.Count == 0 ? Empty : Xml(new XElement("xml", rs)); // empty: the story button stays hidden
        }

        XElement Lookup(string dec)
        {
            int code;
            if (!int.TryParse(dec, out code) || code <= 0 || code >= 0x10000) return null;
            string c = ((char)code).ToString();
            return chars.FirstOrDefault(p => (string)p.Element("xchar") == c);
        }

        XElement CharPage(string dec)
        {
            XElement c = Lookup(dec);
            if (c == null) return new XElement("xml"); // not in the dictionary, or a bad code
            XElement p = new XElement(c);
            p.SetElementValue("other", null);
            return new XElement("xml", p);
        }

        XElement Card(User u, string theme)
        {
            List<XElement> list = cards.Elements("theme").Where(t => (string)t.Attribute("id") == theme).Elements("card").ToList();
            if (list.Count == 0) return new XElement("xml");
            int i;
            u.NextCard.TryGetValue(theme, out i);
            u.NextCard[theme] = i + 1;
            XElement c = list[i % list.Count];
            return new XElement("xml", new XElement("id", (string)c.Attribute("id")), new XElement("tf", (string)c.Attribute("tf") ?? "0"));
        }

        XElement Cognize(string data)
        {
            string sort = data.StartsWith("cognize") ? data.Substring(7) : data;
            List<XElement> items = cognize.Elements("sort").Where(s => (string)s.Attribute("id") == sort).Elements("item").ToList();
            if (items.Count == 0) items = cognize.Elements("sort").Elements("item").ToList();
            return new XElement("xml", items.OrderBy(e => rnd.Next()).Select(e => new XElement(e)));
        }

        Reply Math(User u, string data)
        {
            if (data == "math01")
            {
                // counting quiz: 1..10 shuffled (asked in order), the last entry (0) is never asked
                return Xml(new XElement("xml", Enumerable.Range(1, 10).OrderBy(i => rnd.Next()).Append(0).Select(i => new XElement("num", i))));
            }
            int us = data.LastIndexOf('_'), level;
            string type = us > 0 ? data.Substring(0, us) : data, what = us > 0 ? data.Substring(us + 1) : "";
            if ((type == "math03" || type == "math04") && int.TryParse(what, out level))
            {
                int tms;
                u.Passed.TryGetValue(type, out tms);
                XElement x = new XElement("xml", new XAttribute("tms", tms));
                for (int i = 0; i < 15; i++) x.Add(Problem(type == "math03", System.Math.Clamp(level, 0, 2)));
                return Xml(x);
            }
            u.Results.Add(data);
            if (what == "ok" || what == "grade") Count(u.Passed, type, 1);
            return Ok;
        }

        // Operands the worked solutions can show: 3 digits at most, sums <= 999, no negative
        // differences, products <= 999, exact quotients with a divisor of 2 digits at most.
        XElement Problem(bool addSub, int level)
        {
            int op = rnd.Next(2), n1, n2;
            if (addSub)
            {
                int lo = new[] { 0, 10, 100 }[level], hi = new[] { 10, 100, 900 }[level];
                n1 = rnd.Next(lo, hi);
                n2 = rnd.Next(lo, hi);
                if (op == 0) n2 = System.Math.Min(n2, 999 - n1);
                else if (n2 > n1) { int t = n1; n1 = n2; n2 = t; }
            }
            else if (op == 0)
            {
                n1 = rnd.Next(new[] { 1, 10, 10 }[level], new[] { 10, 100, 100 }[level]);
                n2 = rnd.Next(new[] { 1, 2, 10 }[level], System.Math.Min(level < 2 ? 10 : 100, 999 / n1 + 1));
            }
            else
            {
                n2 = rnd.Next(new[] { 1, 2, 10 }[level], new[] { 10, 10, 100 }[level]);
                int q = rnd.Next(level == 0 ? 1 : 2, System.Math.Min(level == 0 ? 10 : 100, 999 / n2 + 1));
                n1 = n2 * q;
            }
            return new XElement("func", new XAttribute("n1", n1), new XAttribute("n2", n2), new XAttribute("op", op));
        }

        XElement Literacy(User u, string data)
        {
            if (data == "literacy01")
            {
                // 20 characters: answered wrong first, then seen (visited) ones, then new ones, then known ones
                return new XElement("xml", chars.Where(p => p.Element("other") != null)
                    .OrderBy(p =>
                    {
                        char c = ((string)p.Element("xchar"))[0];
                        return u.Wrong.Contains(c) ? 0 : u.Right.Contains(c) ? 3 : u.Visited.Contains(c) ? 1 : 2;
                    })
                    .ThenBy(p => rnd.Next()).Take(20)
                    .Select(p => new XElement("item", new XAttribute("char", (string)p.Element("xchar")), new XAttribute("other", (string)p.Element("other")))));
            }
            // tracing pages of 8 characters; "write" alone gives the user's current page
            const int per = 8;
            int pages = System.Math.Max(1, (chars.Count + per - 1) / per), pg;
            if (int.TryParse(data.Substring(5), out pg)) u.WritePage = System.Math.Clamp(pg, 0, pages - 1);
            string text = string.Concat(chars.Skip(u.WritePage * per).Take(per).Select(p => (string)p.Element("xchar")));
            return new XElement("xml", new XAttribute("pg", u.WritePage), text.Length > 0 ? text : "字");
        }

        // data: upper-case hex, 4 digits per character (ASCII passes through): target, then distractors
        XElement Blackboard(string data)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length;)
            {
                int c;
                if (i + 4 <= data.Length && int.TryParse(data.Substring(i, 4), System.Globalization.NumberStyles.HexNumber, null, out c))
                { sb.Append((char)c); i += 4; }
                else sb.Append(data[i++]);
            }
            if (sb.Length == 0) return new XElement("xml");
            string chr = sb.ToString(0, 1);
            XElement p = chars.FirstOrDefault(e => (string)e.Element("xchar") == chr);
            return new XElement("xml", new XElement("item", new XAttribute("chr", chr), new XAttribute("other", sb.ToString(1, sb.Length - 1)),
                new XAttribute("txt", p == null ? chr : (string)p.Element("w1") ?? chr)));
        }

        public Reply GamePage(Dictionary<string, string> q)
        {
            string gid;
            q.TryGetValue("gid", out gid);
            XElement g = games.Elements("game").FirstOrDefault(e => (string)e.Element("id") == gid);
            if (g == null) return new Reply(404, "text/plain", "not found");
            string title = WebUtility.HtmlEncode((string)g.Element("title"));
            return new Reply(200, "text/html; charset=utf-8", "<html><head><meta charset=\"utf-8\"><title>" + title +
                "</title></head><body><h1>" + title + "</h1><p>Game " + WebUtility.HtmlEncode(gid) + "</p></body></html>");
        }

        public Reply AdvicePage(Dictionary<string, string> q)
        {
            string id;
            q.TryGetValue("id", out id);
            return new Reply(200, "text/html; charset=utf-8", "<html><head><meta charset=\"utf-8\"><title>意见</title></head><body>" +
                "<p>User " + WebUtility.HtmlEncode(id ?? "") + "</p></body></html>");
        }
    }
}
