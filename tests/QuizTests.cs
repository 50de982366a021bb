/*
 * Drives the demo book's quizzes through a simulated reader and checks what each shows, scores and
 * requests. Each test opens a fresh Reader with Open, which clicks the cover, the contents page
 * and the quiz item in that order, and disposes it at the end. Helpers such as Get, Text, Key and
 * Asked read the visual tree or the reader's log of sent requests, so assertions depend on element
 * keys and request text. Scores are checked after scripted wrong answers, and server traffic is
 * checked by counting the requests whose text contains a given fragment.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Butterfly;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The tests and exercises, opened as LiveBook opens them: the demo book's contents page, a 0x40 item.</summary>
    public class QuizTests
    {
        /// <summary>
        /// Returns a Reader with the quiz already open; the caller owns it and disposes it through
        /// using.
        /// </summary>
        static Reader Open(string item, string userId = null)
        {
            // A null userId is the default and leaves uid empty in the score request; the Write01
            // tests show such a reader limited to one page.
            var r = new Reader(userId);
            r.Click("imgCover2", then: 10);
            r.Click("目录页", then: 10);
            r.Click(item);
            return r;
        }

        /// <summary>
        /// The cast throws InvalidCastException when the element under the key is not a T.
        /// </summary>
        static T Get<T>(Reader r, string key) where T : UIElement { return (T)r.Find(key); }

        static string Text(Reader r, string key) { return Tree.TextOf(r.Find(key)); }

        // The quiz's exit: an ExitCtrl, or math03/04's "退出" text.
        static void Exit(Reader r) { r.Click(r.Shows("imgCtrl") ? "imgCtrl" : "退出"); }

        [Fact]
        public void EachTestOpensFromTheContentsAndClosesFromItsExit()
        {
            using (var r = Open("测验：数一数"))
            {
                foreach (string item in new[] { "测验：数一数", "测验：比一比", "测验：加减法", "测验：乘除法", "测验：认一认", "测验：认字", "测验：写字" })
                {
                    if (item != "测验：数一数") r.Click(item);
                    Assert.True(r.Shows("lvTest") && !r.Shows("cvsToolBar"), item);
                    Exit(r);
                    Assert.True(!r.Shows("lvTest") && r.Shows("cvsToolBar"), item);
                }
            }
        }

        // The tile showing number n.
        static UIElement Tile(Reader r, int n) { return Tree.FindAll("tbNum").First(t => Tree.TextOf(t) == n.ToString()); }

        [Fact]
        public void Math01CountsThePicturesAndScoresTheRound()
        {
            using (var r = Open("测验：数一数"))
            {
                // Exactly one request containing this text must have gone out when the quiz
                // opened.
                Assert.Single(r.Sent("func=math&data=math01"));
                for (int q = 0; q < 10; q++)
                {
                    // The number of pictures on the canvas is the right answer for this question.
                    int count = Get<Canvas>(r, "cvsObj").Children.Count;
                    Assert.InRange(count, 1, 10);
                    if (q == 0)
                    {   // a wrong number: the question stays
                        // Picks 2 when the answer is 1, so the wrong tile never equals the right
                        // one.
                        UserInput.Click(Tile(r, count == 1 ? 2 : 1));
                        r.Run(3);
                        Assert.Equal(count, Get<Canvas>(r, "cvsObj").Children.Count);
                    }
                    UserInput.Click(Tile(r, count));
                    r.Run(3);
                }
                // One wrong tap in ten questions gives 90, so a miss costs the question even when
                // it is then answered right.
                Assert.Equal("90分", Text(r, "tbResult"));
                Assert.Single(r.Sent("data=math01_ok"));
                r.Click("再来一次");
                // Sent also matches "math01_ok", so only requests ending in "=math01" are counted:
                // the opening one plus the replay.
                Assert.Equal(2, r.Sent("data=math01").Count(s => s.EndsWith("=math01")));
                Assert.False(r.Shows("cvsWin"));
            }
        }

        static void Key(Reader r, string key)
        {
            // The key text can also match non-button elements, so only the first Button is
            // clicked.
            UserInput.Click(Tree.FindAll(key).OfType<Button>().First());
            r.Run(0.1);
        }

        // The answer to the equation shown, e.g. "12+5=".
        static int Answer(string f)
        {
            // Strips the trailing "=" and splits on any operator, e.g. "12+5=" gives [12, 5].
            int[] n = f.TrimEnd('=').Split('+', '-', '×', '÷').Select(int.Parse).ToArray();
            // The operator is chosen by the first of +, -, ×, ÷ found; "12+5=" gives 17, and
            // division is integer division.
            return f.Contains('+') ? n[0] + n[1] : f.Contains('-') ? n[0] - n[1] : f.Contains('×') ? n[0] * n[1] : n[0] / n[1];
        }

        [Theory]
        [InlineData("测验：加减法", "math03")]
        [InlineData("测验：乘除法", "math04")]
        public void Math03DrillTakesAnswersFromTheKeypadAndShowsTheWorking(string item, string id)
        {
            using (var r = Open(item))
            {
                r.Click("困难");
                r.Click("开始", then: 1);
                // The "_2" request is asserted right after 困难 and 开始 are clicked.
                Assert.Single(r.Sent("data=" + id + "_2"));
                Assert.Equal("停止", Text(r, "btnStart"));
                // Kept so the review at the end can compare the demonstrated working with the
                // first answer.
                int[] answers = new int[15];
                for (int q = 0; q < 15; q++)
                {
                    answers[q] = Answer(Text(r, "tbFunc"));
                    r.Click("tbFunc", then: 1);
                    // Typing 9 and then 清除 before the real answer checks that clearing empties the
                    // entry, since question 0 must still score right.
                    if (q == 0) { Key(r, "9"); Key(r, "清除"); }
                    // Question 1 gets its answer plus one and is the only wrong one: 14 of 15
                    // gives 93 with the fraction dropped.
                    foreach (char c in (q == 1 ? answers[q] + 1 : answers[q]).ToString()) Key(r, c.ToString());
                    Key(r, "确定");
                    // Waits past the answer's fade before reading the next equation.
                    r.Run(1.5);
                }
                Assert.Equal("93分", Text(r, "tbResult"));
                Assert.Single(r.Sent("data=" + id + "_ok"));
                r.Click("确定");
                var history = Get<StackPanel>(r, "spHistory").Children.Cast<LivePage_List_Item>().ToList();
                Assert.Equal(15, history.Count);
                // The second entry, the wrong answer, is red and differs from the first, which was
                // right.
                Assert.Equal(Colors.Red, ((SolidColorBrush)history[1].Foreground).Color);
                Assert.NotEqual(history[0].Foreground, history[1].Foreground);
                // review: the working of the first equation
                UserInput.Click(history[0]);
                r.Run(1);
                if (id == "math03")
                {
                    Assert.True(r.Shows("ctlJJLS"));
                    r.Click("演示", then: 60);
                    var digits = Get<Canvas>(r, "cvsMain").Children.OfType<TextBlock>().Select(t => t.Text);
                    // The digits on the canvas are joined and compared with the answer padded to
                    // three places, e.g. 17 becomes "017".
                    Assert.Equal(answers[0].ToString("000"), string.Concat(digits));
                }
                else
                    Assert.True(r.Shows(history[0].Text.Contains("×") ? "ctlCFLS" : "ctlCHUFLS"));
            }
        }

        [Fact]
        public void Math03DrillEndsWhenTheTimeRunsOut()
        {
            using (var r = Open("测验：加减法"))
            {
                r.Click("开始", then: 0.5);
                Assert.Equal("300", Text(r, "tbTimer"));
                // One second past the 300 shown, so the drill must have ended by itself with no
                // answers.
                r.Run(301);
                Assert.Equal("0分", Text(r, "tbResult"));
                Assert.Single(r.Sent("data=math03_fail"));
                Assert.Equal("开始", Text(r, "btnStart"));
                Assert.False(r.Shows("spFunc"));
            }
        }

        [Fact]
        public void Math03DrillDropsTheAnswerPendingWhenItStopsOrTimesOut()
        {
            // Covers two cases: stopping while an answer is fading, and the time running out while
            // one is fading.
            using (var r = Open("测验：加减法"))
            {
                r.Click("开始", then: 1);
                r.Click("tbFunc", then: 1);
                Key(r, "1"); Key(r, "确定");
                r.Click("停止", then: 1); // before the answer's half-second fade ends
                Assert.False(r.Shows("spFunc"));
                r.Click("开始", then: 1);
                while (Text(r, "tbTimer") != "0") r.Run(0.1);
                // After the timer reads "0" the drill is still open; the answer below is entered
                // in that last moment.
                r.Run(0.5);
                r.Click("tbFunc", then: 0.1);
                Key(r, "1"); Key(r, "确定");
                r.Run(1); // the time runs out during the fade
                Assert.Equal("开始", Text(r, "btnStart"));
                Assert.False(r.Shows("spFunc"));
            }
        }

        [Fact]
        public void Math03DrillTakesOneConfirmPerAnswer()
        {
            using (var r = Open("测验：加减法"))
            {
                r.Click("开始", then: 1);
                r.Click("tbFunc", then: 1);
                // The second 确定 must not add a second history entry.
                Key(r, "1"); Key(r, "确定"); Key(r, "确定"); // a double tap
                r.Run(1);
                Assert.Single(Get<StackPanel>(r, "spHistory").Children);
            }
        }

        // The picture whose name the quiz speaks: the last prompt fetched.
        static string Spoken(Reader r) { string s = r.Sent("/books/cognize/1").Last(u => u.EndsWith(".mp3")); return s.Substring(s.Length - 8, 4); }

        [Fact]
        public void Cognize01AsksForTheSpokenPictureAndScores()
        {
            using (var r = Open("测验：认一认"))
            {
                // Hovering before the click mirrors a real pointer on the tiles.
                r.Hover("01");
                r.Click("01");
                Assert.Single(r.Sent("func=cognize&data=cognize01"));
                Assert.False(r.Shows("cvsSortContain"));
                for (int q = 0; q < 3; q++)
                {
                    string target = Spoken(r);
                    var tiles = Get<Canvas>(r, "cvsImageContain").Children.Cast<Border>().Select(b => (Image)b.Child).ToList();
                    // Each picture's Tag holds the name taken from the spoken prompt, so the
                    // target must be among the tiles.
                    Assert.Contains(tiles, t => (string)t.Tag == target);
                    if (q == 0) // a wrong picture: the right one is shown and the quiz goes on
                        UserInput.Click(tiles.First(t => (string)t.Tag != target));
                    else
                        UserInput.Click(tiles.First(t => (string)t.Tag == target));
                    r.Run(5);
                }
                // Two of three right gives 66, the fraction dropped.
                Assert.Equal("66分", Text(r, "tbResult"));
                // uid is empty because Open was called without a user id.
                Assert.Single(r.Sent("func=cognize01&uid=&data=66"));
                r.Click("再来一次");
                // The opening request plus the replay.
                Assert.Equal(2, r.Sent("data=cognize01").Length);
                r.Click("imgCtrl"); // back to the tiles, the window stays
                Assert.True(r.Shows("cvsSortContain") && r.Shows("lvTest"));
                // closing the window stops the tiles' hover timer
                var timer = (System.Windows.Threading.DispatcherTimer)typeof(LiveCognize01).GetField("dispTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .GetValue(Get<UserControl>(r, "lvTest").Content);
                r.Click("imgCtrl");
                // The window is gone and its timer no longer runs.
                Assert.False(r.Shows("lvTest") || timer.IsEnabled);
            }
        }

        // The character the blackboard asks for: the first of the last CC request's hex codes.
        static string Asked(Reader r)
        {
            // Takes the last CC request, so it follows each new question.
            string s = r.Sent("func=CC&data=").Last();
            // Reads the four hex digits after "data=", e.g. "4eba" gives 0x4EBA, the character 人.
            return ((char)System.Convert.ToInt32(s.Substring(s.IndexOf("data=") + 5, 4), 16)).ToString();
        }

        [Fact]
        public void Literacy01AsksTwentyCharactersAndReportsRightAndWrong()
        {
            using (var r = Open("测验：认字"))
            {
                string first = null;
                for (int q = 0; q < 20; q++)
                {
                    string c = Asked(r);
                    var options = Get<Canvas>(r, "cvsOptions").Children.Cast<TextBlock>().ToList();
                    // Four options, all different, so exactly one matches the asked character.
                    Assert.Equal(4, options.Select(t => t.Text).Distinct().Count());
                    if (q == 0) // a wrong character first: counted wrong, the child tries again
                    {
                        first = c;
                        UserInput.Click(options.First(t => t.Text != c));
                        r.Run(1);
                    }
                    UserInput.Click(options.Single(t => t.Text == c));
                    r.Run(3);
                }
                // One wrong tap in twenty questions gives 95.
                Assert.Equal("95分", Text(r, "tbResult"));
                // The wrong character is reported once, by its decimal code.
                Assert.Single(r.Sent("func=charerror&data=" + (int)first[0]));
                Assert.Equal(4, r.Sent("func=charright").Length);
                // The character first answered wrong is not among the ones reported right.
                Assert.DoesNotContain(r.Sent("func=charright"), s => s.Contains(((int)first[0]).ToString()));
                // "character only" is kept for the next time
                r.Click("ctlQType");
                Assert.Single(r.Sent("func=questtype&data=1"));
                r.Click("退出");
                r.Click("测验：认字");
                // Reopening the quiz shows the setting kept.
                Assert.True(Get<CheckBox>(r, "ctlQType").IsChecked);
            }
        }

        [Fact]
        public void Literacy01ScoresByTheNumberOfCharactersAsked()
        {
            // a dictionary with distractors for 5 characters only: the server asks 5
            string dir = Reader.CopyData();
            string chars = System.IO.Path.Combine(dir, "srf", "chars.xml");
            int n = 0;
            // The counter keeps the first five <other> elements and blanks the rest; it starts at
            // zero for each run of the regex.
            System.IO.File.WriteAllText(chars, System.Text.RegularExpressions.Regex.Replace(System.IO.File.ReadAllText(chars), "<other>[^<]*</other>", m => ++n <= 5 ? m.Value : ""));
            try
            {
                // Built directly rather than through Open because it needs the copied data
                // directory.
                using (var r = new Reader(dataDir: dir))
                {
                    r.Click("imgCover2", then: 10);
                    r.Click("目录页", then: 10);
                    r.Click("测验：认字");
                    for (int q = 0; q < 5; q++)
                    {
                        UserInput.Click(Get<Canvas>(r, "cvsOptions").Children.Cast<TextBlock>().Single(t => t.Text == Asked(r)));
                        r.Run(3);
                    }
                    // Five of five right gives 100, so the score is reckoned over the characters
                    // asked, not a fixed twenty.
                    Assert.Equal("100分", Text(r, "tbResult"));
                }
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Joins the text of each visible cell's first child, in panel order; hidden cells are left
        /// out.
        /// </summary>
        static string Cells(Reader r) { return string.Concat(Get<StackPanel>(r, "cvsCharContain").Children.Where(c => c.Visibility == Visibility.Visible).Select(c => ((TextBlock)((Canvas)c).Children[0]).Text)); }

        [Fact]
        public void Write01TracesTheClickedCharacterAndKeepsATrialUserOnOnePage()
        {
            using (var r = Open("测验：写字"))
            {
                Assert.Equal("大小人天上下口日", Cells(r));
                Assert.Equal("1", Text(r, "tbPageNum"));
                r.Click("人");
                Assert.Equal(Colors.Red, ((SolidColorBrush)Get<TextBlock>(r, "人").Foreground).Color);
                // The stroke request carries the character's decimal code.
                Assert.Single(r.Sent("func=strok&data=" + (int)'人'));
                Assert.Equal("人", Text(r, "tbSndChar"));
                Assert.Equal("大人", Text(r, "tbSndWord"));
                r.Click("跟写", then: 5); // the strokes are shown faint, then the child traces them
                r.Click("inkCanvas", 100, 100);
                Assert.Single(Get<InkPresenter>(r, "inkCanvas").Strokes);
                r.Click("读字");
                r.Click("读词");
                // The sound paths use the character's hex code, 4eba for 人.
                Assert.Single(r.Sent("/books/CC/4eba/xchar.wav.mp3"));
                Assert.Single(r.Sent("/books/CC/4eba/w1.wav.mp3"));
                r.Click("放大");
                // 放大 doubles the stroke canvas's horizontal scale.
                Assert.Equal(2, ((ScaleTransform)Get<Canvas>(r, "strockCanvas").RenderTransform).ScaleX);
                r.Click("下一页");
                Assert.Contains("MessageBox: 您目前使用的为测试版，只能访问一页！", HostPage.Log);
                // A user with no id gets the message box, no page request, and stays on page 1.
                Assert.Empty(r.Sent("data=write1"));
                Assert.Equal("1", Text(r, "tbPageNum"));
            }
        }

        [Fact]
        public void Write01TurnsPagesForAUserWithAnId()
        {
            using (var r = Open("测验：写字", userId: "u1"))
            {
                r.Click("下一页");
                Assert.Equal("2", Text(r, "tbPageNum"));
                Assert.Equal("月山水火木土手目", Cells(r));
                r.Click("上一页");
                Assert.Equal("1", Text(r, "tbPageNum"));
                // Going back sends a single write0 request and returns to page 1.
                Assert.Single(r.Sent("data=write0"));
            }
        }
    }
}
