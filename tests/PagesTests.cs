/*
 * Walks the page types of the books the way a reader would: open a shelf book, go to its contents
 * page, click an entry, then click, hover, drag and let the clock run. Checks read the requests
 * sent to the server (Sent, and At for their order), text colour and per-character highlight (Fg,
 * Lit), the writing box's stroke masks (Strokes), which lyric line is lit over time (Sung) and the
 * state of a page's MediaElement (Media). Tests that need a file gone work on a copy made by
 * Reader.CopyData and delete that folder in finally, so the next test starts from the full data.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>The page types (P4-P12): each page opened from a book's contents page as a reader would.</summary>
    public class PagesTests
    {
        /// <summary>Opens shelf book n (1 demo, 2 poem, 3 literacy) and clicks item on its contents page.</summary>
        static Reader Open(int book, string item, string userId = null, string dataDir = null)
        {
            // Each navigation click is followed by ten seconds of run time, so the next click
            // finds the new page in place.
            var r = new Reader(userId, dataDir: dataDir);
            r.Click("imgCover#" + book);
            r.Click("imgCover2", then: 10);
            r.Click("下一页", then: 10);
            r.Click(item, then: 10);
            return r;
        }

        /// <summary>
        /// Throws a cast error on anything but a TextBlock with a solid brush, so colour checks
        /// suit plain text items only.
        /// </summary>
        static Color Fg(UIElement e) { return ((SolidColorBrush)((TextBlock)e).Foreground).Color; }

        /// <summary>A line's characters: R while still red (to be read), . once read.</summary>
        static string Lit(UIElement e)
        {
            // Gives one character per inline, and anything not plain red gives a dot, lines not
            // reached yet included; so "......" means either read or not started.
            return string.Concat(((TextBlock)e).Inlines.Select(i => i.Foreground is SolidColorBrush b && b.Color.Equals(Colors.Red) ? 'R' : '.'));
        }

        /// <summary>
        /// Returns the index of the first request containing part, in the order sent, or -1 if
        /// there is none; comparing two indexes tells which request went out first.
        /// </summary>
        static int At(Reader r, string part) { return r.Server.Requests.ToList().FindIndex(q => q.Contains(part)); }

        /// <summary>Offsets of the writing box's stroke masks: 1 hidden, 0 fully shown.</summary>
        static double[] Strokes(Reader r)
        {
            // Only images carrying a mask count, and the offset of each mask's second gradient
            // stop is read.
            return ((Canvas)r.Find("strokcanvas")).Children.OfType<Image>().Where(i => i.OpacityMask != null)
                .Select(i => ((LinearGradientBrush)i.OpacityMask).GradientStops[1].Offset).ToArray();
        }

        // P4, P4a
        [Fact]
        public void CharPageShowsItsEntryAndSpeaksAWord()
        {
            using (var r = Open(1, "生字：大"))
            {
                // Every part of the entry must be on screen; each string doubles as its own
                // failure message.
                foreach (string s in new[] { "dà", "大人", "大家", "大公无私", "big", "太", "天", "3" }) Assert.True(r.Shows(s), s);
                // A word turns red while its sound plays and blue once it ends; the sound is
                // fetched from the character's folder under books/cc.
                r.Click("大人", then: 0.3);
                Assert.Single(r.Sent("/books/cc/5927/w1.wav.mp3"));
                Assert.Equal(Colors.Red, Fg(r.Find("大人")));
                r.Run(2);
                Assert.Equal(Colors.Blue, Fg(r.Find("大人")));
                // Without a user id, no visited-character batch is sent.
                Assert.Empty(r.Sent("charvisited"));
            }
        }

        // P4a: the server has no eng.wav.mp3 for 大; the page stays silent, goes on, and tries again later
        [Fact]
        public void CharWordWithoutSoundStaysSilent()
        {
            using (var r = Open(1, "生字：大"))
            {
                // The first click already asks for the absent English sound, yet the next word
                // must still be spoken and coloured in full.
                r.Click("big");
                r.Click("大家", then: 0.3);
                Assert.Equal(Colors.Red, Fg(r.Find("大家")));
                r.Run(2);
                Assert.Equal(Colors.Blue, Fg(r.Find("大家")));
                r.Click("big");
                // Both clicks request the file, so a failed sound is not remembered as missing.
                Assert.Equal(2, r.Sent("/books/cc/5927/eng.wav.mp3").Length);
            }
        }

        // P4a with a user: visited characters go out five at a time, each once
        [Fact]
        public void VisitedCharactersAreSentInBatches()
        {
            // Visits are reported only for a user, hence the id u1.
            using (var r = Open(3, "生字：大小人天", "u1"))
            {
                r.Click("大人");
                r.Click("下一页", then: 10);
                r.Click("小鸟");
                r.Click("人们");
                r.Click("下一页", then: 10);
                r.Click("天空");
                r.Click("天上");
                // The batch of five is not complete before the related-character page opens, so
                // nothing has gone out yet.
                Assert.Empty(r.Sent("charvisited"));
                r.Click("太", then: 10);
                // One request carries the five values joined by semicolons.
                Assert.Single(r.Sent("func=charvisited&data=22823;23567;20154;22825;22826"));
            }
        }

        // P4b
        [Fact]
        public void RelatedCharacterOpensItsPage()
        {
            using (var r = Open(1, "生字：大"))
            {
                r.Click("太", then: 10);
                // Tree.Dump supplies the visible tree as the failure message.
                Assert.Single(r.Sent("func=xchar&data=22826"));
                Assert.True(r.Shows("tài") && r.Shows("太阳"), Tree.Dump());
            }
        }

        // P4c
        [Fact]
        public void WritingBoxShowsTheStrokeOrder()
        {
            using (var r = Open(1, "生字：大"))
            {
                // Two seconds of hover bring the menu in, to X 0.
                r.Hover("strokcanvas", 2);
                Assert.Equal(0, ((TranslateTransform)r.Find("menuBorder").RenderTransform).X);
                r.Click("演示", then: 1);
                // The demonstration loads an image named se and three stroke images, each once.
                foreach (string f in new[] { "se", "s01", "s02", "s03" }) Assert.Single(r.Sent("/books/cc/5927/" + f + ".png"));
                double[] s = Strokes(r);
                // One second in, the first stroke is partly revealed and the other two are still
                // hidden, so strokes appear one after another.
                Assert.True(s[0] > 0 && s[0] < 1 && s[1] == 1 && s[2] == 1, string.Join(",", s));
                r.Run(6);
                // By the end, all three masks are at offset 0.
                Assert.Equal(new double[] { 0, 0, 0 }, Strokes(r));
            }
        }

        // P4c after P4e: writing chosen during the demonstration stops it, and the next one plays in full
        [Fact]
        public void StrokeOrderPlaysAgainAfterWritingStoppedIt()
        {
            using (var r = Open(1, "生字：大"))
            {
                r.Hover("strokcanvas", 2);
                r.Click("演示", then: 1);
                r.Click("写");
                // Eight seconds give the second demonstration time to reveal every stroke.
                r.Click("演示", then: 8);
                Assert.Equal(new double[] { 0, 0, 0 }, Strokes(r));
            }
        }

        // P4d and the ink collector: the strokes show faintly and the child's pen strokes are kept
        [Fact]
        public void TracingTakesInk()
        {
            using (var r = Open(1, "生字：大"))
            {
                r.Hover("strokcanvas");
                // Half a second after tracing is chosen, the ink canvas takes pen input.
                r.Click("跟写", then: 0.5);
                var ink = (InkPresenter)r.Find("inkCanvas");
                // The drag from (30,40) to (50,60) becomes one stroke holding just those two
                // points.
                UserInput.Drag(ink, new Point(30, 40), new Point(50, 60));
                r.Run(0.5);
                // A move after the drag adds no stroke, so Single still finds one.
                UserInput.Move(ink, new Point(90, 90));
                var stroke = ink.Strokes.Single();
                Assert.Equal(new[] { 30.0, 40, 50, 60 }, stroke.StylusPoints.SelectMany(p => new[] { p.X, p.Y }));
                // The pen is six units wide.
                Assert.Equal(6, stroke.DrawingAttributes.Width);
                r.Run(7);
                // Seven seconds later the menu is still at X 0.
                Assert.Equal(0, ((TranslateTransform)r.Find("menuBorder").RenderTransform).X);
            }
        }

        // P4e
        [Fact]
        public void FreeWritingStartsOnAClearBox()
        {
            using (var r = Open(1, "生字：大"))
            {
                r.Hover("strokcanvas");
                r.Click("写");
                // Free writing hides every stroke at offset 1, and one click on the ink canvas
                // makes exactly one stroke.
                Assert.Equal(new double[] { 1, 1, 1 }, Strokes(r));
                r.Click("inkCanvas", 30, 40);
                Assert.Single(((InkPresenter)r.Find("inkCanvas")).Strokes);
                // Choosing free writing again wipes the ink.
                r.Click("写");
                Assert.Empty(((InkPresenter)r.Find("inkCanvas")).Strokes);
            }
        }

        // P4f
        [Fact]
        public void EraseClearsTheInkAndShowsTheCharacter()
        {
            using (var r = Open(1, "生字：大"))
            {
                r.Hover("strokcanvas");
                r.Click("写");
                var ink = (InkPresenter)r.Find("inkCanvas");
                r.Click("inkCanvas", 30, 40);
                r.Click("擦除");
                // Erase empties and collapses the ink canvas and shows all three strokes at offset
                // 0.
                Assert.Empty(ink.Strokes);
                Assert.Equal(Visibility.Collapsed, ink.Visibility);
                Assert.Equal(new double[] { 0, 0, 0 }, Strokes(r));
            }
        }

        // P4g
        [Fact]
        public void WritingBoxZoomsInAndOut()
        {
            using (var r = Open(1, "生字：大"))
            {
                // The zoom is read from strockCanvas's ScaleTransform, while the menu is reached
                // by hovering strokcanvas.
                var zoom = (ScaleTransform)r.Find("strockCanvas").RenderTransform;
                r.Hover("strokcanvas");
                r.Click("放大");
                // Zooming in sets the scale to 1.8; zooming out returns it to 1 and shows the
                // zoom-in button again.
                Assert.Equal(1.8, zoom.ScaleX);
                r.Click("缩小");
                Assert.Equal(1, zoom.ScaleY);
                Assert.True(r.Shows("放大"));
            }
        }

        // P4h
        [Fact]
        public void PlayModeReadsBothCharacterPages()
        {
            using (var r = Open(1, "生字：大"))
            {
                // Fifteen seconds of play carry reading through both character pages to the end of
                // the book.
                r.Click("播放", then: 15);
                string[] order = { "5927/xchar", "5927/w1", "5927/w2", "5927/w3", "5927/idiom", "5c0f/xchar", "5c0f/w1", "5c0f/w2" };
                // Each pair of sounds is compared in turn, and a failure names the later one.
                for (int i = 1; i < order.Length; i++) Assert.True(At(r, order[i - 1]) < At(r, order[i]), order[i]);
                Assert.True(r.Shows("播放")); // the end of the book ends play mode
            }
        }

        // P12a, P7a in play mode: a card's page ends 1.5 s after its name is read; a letter's word follows 1 s after it
        [Fact]
        public void PlayModePausesOnTheClock()
        {
            using (var r = Open(1, "苹果"))
            {
                // Two seconds after play starts, the card's name sound has not been asked for; a
                // second later it has.
                r.Click("播放", then: 2);
                Assert.Empty(r.Sent("/books/cognize/1001.mp3"));
                r.Run(1);
                Assert.Single(r.Sent("/books/cognize/1001.mp3"));
                r.Run(6.5);
                Assert.Single(r.Sent("/books/english/a.mp3"));
                Assert.Empty(r.Sent("/books/english/a_word.mp3"));
                r.Run(1);
                Assert.Single(r.Sent("/books/english/a_word.mp3"));
            }
        }

        // P4h: a character with pinyin but no words (小 here) has no separate pinyin box, and its pinyin
        // has no sound; play reads it without a request and goes on to the end of the book
        [Fact]
        public void PlayModeReadsACharacterWithoutWords()
        {
            string dir = Reader.CopyData();
            string chars = System.IO.Path.Combine(dir, "srf", "chars.xml");
            // Removing the two word tags of 小 from the copied chars.xml leaves that character with
            // pinyin and no words; Replace changes nothing if the text does not match exactly.
            System.IO.File.WriteAllText(chars, System.IO.File.ReadAllText(chars).Replace("<w1>大小</w1><w2>小鸟</w2>", ""));
            try
            {
                using (var r = new Reader(dataDir: dir))
                {
                    r.Click("imgCover#1");
                    r.Click("imgCover2", then: 10);
                    r.Click("下一页", then: 10);
                    r.Click("生字：大", then: 10);
                    r.Click("播放", then: 15);
                    // Reading went past 大's idiom and reached 小's page.
                    Assert.True(At(r, "5927/idiom") >= 0 && r.Shows("xiǎo"));
                    Assert.Empty(r.Sent("5c0f/.wav.mp3"));
                    Assert.True(r.Shows("播放")); // the end of the book ends play mode
                }
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        // P5a
        [Fact]
        public void PoemIsReadLineByLineWithAHighlight()
        {
            using (var r = Open(1, "春晓"))
            {
                // Half a second in, the title is lit and the first line is untouched.
                r.Click("朗读#2", then: 0.5);
                Assert.Contains('R', Lit(r.Find("春晓")));
                Assert.Equal("......", Lit(r.Find("春眠不觉晓，")));
                r.Run(1);
                // A second later the first line shows dots then Rs: characters lose their red from
                // the start of the line as they are read.
                Assert.Matches("^\\.+R+$", Lit(r.Find("春眠不觉晓，")));
                r.Run(8);
                // Eight more seconds read the title and all four lines, sounds 01 to 05, each
                // requested once, and the last line ends unlit.
                for (int i = 1; i <= 5; i++) Assert.Single(r.Sent("/books/poem/0002_0" + i + ".mp3"));
                Assert.Equal("......", Lit(r.Find("花落知多少。")));
            }
        }

        // P5b
        [Fact]
        public void PoemLineIsReadAlone()
        {
            using (var r = Open(1, "春晓"))
            {
                // A click on one line reads that line only.
                r.Click("处处闻啼鸟。", then: 0.5);
                Assert.Contains('R', Lit(r.Find("处处闻啼鸟。")));
                r.Run(3);
                // The prefix match shows no other sound of this poem was asked for.
                Assert.Single(r.Sent("/books/poem/0002_"));
                Assert.Single(r.Sent("/books/poem/0002_03.mp3"));
                Assert.Equal("......", Lit(r.Find("处处闻啼鸟。")));
            }
        }

        // P5c, and reading while the notes show goes back to the poem and to the label 注解
        [Fact]
        public void PoemNotesShowAndGiveWayToReading()
        {
            using (var r = Open(1, "春晓"))
            {
                r.Click("注解");
                // Notes and text swap by opacity, and the second button's label swaps with them.
                Assert.Equal(1, r.Find("PoemComment").Opacity);
                Assert.Equal(0, r.Find("PoemText").Opacity);
                Assert.Equal("正文", ((TextBlock)r.Find("btn2")).Text);
                r.Click("正文");
                Assert.Equal(1, r.Find("PoemText").Opacity);
                r.Click("注解");
                // Reading from the notes view brings the text back and restores both labels.
                r.Click("朗读#2");
                Assert.Equal(1, r.Find("PoemText").Opacity);
                Assert.Equal("朗读", ((TextBlock)r.Find("btn1#2")).Text);
                Assert.Equal("注解", ((TextBlock)r.Find("btn2")).Text);
            }
        }

        // P5d
        [Fact]
        public void PoemIsReadAgainWhenRepeatIsTicked()
        {
            using (var r = Open(1, "春晓"))
            {
                r.Click("复读");
                // By 5.5 s the first reading is past the title; three seconds on, the title is lit
                // again.
                r.Click("朗读#2", then: 5.5);
                Assert.DoesNotContain('R', Lit(r.Find("春晓")));
                r.Run(3);
                Assert.Contains('R', Lit(r.Find("春晓")));
                // Reading the poem a second time makes no second request for the title's sound.
                Assert.Single(r.Sent("/books/poem/0002_01.mp3"));
            }
        }

        // P5e: the tick is saved for the user and comes back with the book
        [Fact]
        public void PoemRecitedMarkIsKept()
        {
            using (var r = Open(1, "春晓", "u1"))
            {
                r.Click("会背诵");
                // Ticking sends the poem id with _1 and clearing the tick sends it with _0.
                Assert.Single(r.Sent("func=recite_poem&data=0002_1"));
                r.Click("退出", then: 10);
                r.Click("imgCover2", then: 10);
                r.Click("下一页", then: 10);
                r.Click("春晓", then: 10);
                // Reopening the book through the shelf brings the tick back checked.
                Assert.Equal(true, ((CheckBox)r.Find("btnRecite")).IsChecked);
                r.Click("会背诵");
                Assert.Single(r.Sent("func=recite_poem&data=0002_0"));
            }
        }

        /// <summary>A copy of the stand-in server's data without the file (under books/), for a test
        /// that needs it missing; the test deletes the folder.</summary>
        static string DataWithout(string file)
        {
            // The file name may include a subfolder, such as poem/, under books.
            string dir = Reader.CopyData();
            File.Delete(Path.Combine(dir, "books", file));
            return dir;
        }

        // P5a: a line whose sound can't be had is passed over and the poem read to its end
        [Fact]
        public void PoemReadingGoesPastALineWithoutSound()
        {
            string dir = DataWithout("poem/0002_02.mp3");
            try
            {
                using (var r = Open(1, "春晓", dataDir: dir))
                {
                    // Eight seconds reach the last line despite the gap, and the first line is
                    // left unlit.
                    r.Click("朗读#2", then: 8);
                    Assert.Single(r.Sent("/books/poem/0002_05.mp3"));
                    Assert.Equal("......", Lit(r.Find("春眠不觉晓，")));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // P6a
        [Fact]
        public void ThreeCharacterPageIsReadAloud()
        {
            using (var r = Open(1, "三字经"))
            {
                // The first line is lit half a second in and the second a second later, and their
                // sounds go out in that order.
                r.Click("朗读#1", then: 0.5);
                Assert.Contains('R', Lit(r.Find("人之初，性本善。")));
                r.Run(1);
                Assert.Contains('R', Lit(r.Find("性相近，习相远。")));
                Assert.True(At(r, "/books/3CP/0001_01.mp3") < At(r, "/books/3CP/0001_02.mp3"));
            }
        }

        // P6b
        [Fact]
        public void ThreeCharacterLineIsReadAlone()
        {
            using (var r = Open(1, "三字经"))
            {
                r.Click("性相近，习相远。", then: 2);
                Assert.Single(r.Sent("/books/3CP/0001_"));
                Assert.Single(r.Sent("/books/3CP/0001_02.mp3"));
            }
        }

        // P6b on a story page: a click on the playing line pauses it, the next one resumes it
        [Fact]
        public void StoryLinePausesAndResumes()
        {
            using (var r = Open(2, "静夜思"))
            {
                r.Run(3);
                r.Click("btnStory");
                r.Click("李白看月亮", then: 10);
                r.Click("晚上，李白睡不着觉。", then: 0.3);
                // The second click, 0.3 s after the first, lands while the line plays and pauses
                // it.
                r.Click("晚上，李白睡不着觉。", then: 0.1);
                string paused = Lit(r.Find("晚上，李白睡不着觉。"));
                // Two paused seconds leave the highlight exactly as it was.
                r.Run(2);
                Assert.Equal(paused, Lit(r.Find("晚上，李白睡不着觉。")));
                // A third click resumes; the line ends fully read, and its sound was fetched only
                // once.
                r.Click("晚上，李白睡不着觉。", then: 2);
                Assert.Equal("..........", Lit(r.Find("晚上，李白睡不着觉。")));
                Assert.Single(r.Sent("/books/story/0101_01_01.mp3"));
            }
        }

        // P6a, P11a: a line whose sound can't be had is passed over, and the button reads the page again
        [Theory]
        [InlineData("三字经", "朗读#1", "3CP/0001_01.mp3", "3CP/0001_02.mp3", 3)]
        [InlineData("拼音：aoe", "朗读", "literacy/py01_02.mp3", "literacy/py01_03.mp3", 4)]
        public void ReadingGoesPastALineWithoutSound(string item, string button, string missing, string next, double seconds)
        {
            // Each run of the given seconds must get past the missing line to the next one, and
            // the second run asks for the missing sound again, making two requests.
            string dir = DataWithout(missing);
            try
            {
                using (var r = Open(1, item, dataDir: dir))
                {
                    r.Click(button, then: seconds);
                    Assert.Single(r.Sent("/books/" + next));
                    r.Click(button, then: seconds);
                    Assert.Equal(2, r.Sent("/books/" + missing).Length);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // P7a, P7b
        [Fact]
        public void LetterPageSpeaksTheLetterAndTheWord()
        {
            using (var r = Open(1, "字母：a"))
            {
                // The note button speaks the letter and the word picture speaks the word.
                r.Click("♪");
                Assert.Single(r.Sent("/books/english/a.mp3"));
                r.Click("imgWord");
                Assert.Single(r.Sent("/books/english/a_word.mp3"));
            }
        }

        // P7c, P10b: the writing strip steps one frame every 200 ms and ends on the first frame
        [Fact]
        public void WritingStripRunsOnce()
        {
            using (var r = Open(1, "字母：a"))
            {
                UIElement strip = r.Find("imgStrok");
                // Half a second in, the strip has moved left to -216; three seconds later it is
                // back on the first frame at 0.
                r.Click("imgStrok", then: 0.5);
                Assert.Equal(-216, Canvas.GetLeft(strip));
                r.Run(3);
                Assert.Equal(0, Canvas.GetLeft(strip));
            }
        }

        /// <summary>The sound player of the page that holds e.</summary>
        static MediaElement Media(UIElement e)
        {
            while (!(e is UserControl)) e = (UIElement)VisualTreeHelper.GetParent(e);
            // Walks up to the nearest UserControl, the page, and takes the one MediaElement among
            // its content panel's children; Single fails if there is none or more than one.
            return ((Panel)((UserControl)e).Content).Children.OfType<MediaElement>().Single();
        }

        // P7, R6: stopping play mode silences the letter page
        [Fact]
        public void LetterStopsWithPlayMode()
        {
            using (var r = Open(1, "字母：a"))
            {
                // Within three seconds, play reaches the letter's sound and the page's player is
                // playing it.
                r.Click("播放", then: 3);
                Assert.Single(r.Sent("/books/english/a.mp3"));
                Assert.Equal(MediaElementState.Playing, Media(r.Find("imgWord")).CurrentState);
                // A tenth of a second after stop, the player has left the Playing state.
                r.Click("停止", then: 0.1);
                Assert.NotEqual(MediaElementState.Playing, Media(r.Find("imgWord")).CurrentState);
            }
        }

        // P8a
        [Fact]
        public void WordIsSpokenFromTheWordOrThePicture()
        {
            using (var r = Open(1, "单词：apple"))
            {
                // The word is red while spoken and black after, and a click on the picture speaks
                // it too.
                r.Click("tbEng", then: 0.5);
                Assert.Single(r.Sent("/books/english/apple_w.mp3"));
                Assert.Equal(Colors.Red, Fg(r.Find("tbEng")));
                r.Run(1);
                Assert.Equal(Colors.Black, Fg(r.Find("tbEng")));
                r.Click("imgPic", then: 0.5);
                Assert.Equal(Colors.Red, Fg(r.Find("tbEng")));
            }
        }

        // P8b: the sentence is framed in red while it is read
        [Fact]
        public void SentenceIsSpokenInARedFrame()
        {
            using (var r = Open(1, "单词：apple"))
            {
                // The frame is red while the sentence plays and has no brush once it ends.
                r.Click("tbSEng", then: 0.5);
                Assert.Single(r.Sent("/books/english/apple_s.mp3"));
                Assert.Equal(Colors.Red, ((SolidColorBrush)((Border)r.Find("bdSEng")).BorderBrush).Color);
                r.Run(1);
                Assert.Null(((Border)r.Find("bdSEng")).BorderBrush);
            }
        }

        // P8c
        [Fact]
        public void ChineseShowsWhileTheWordIsHovered()
        {
            using (var r = Open(1, "单词：apple"))
            {
                // Five seconds of hover raise the Chinese to 0.9 opacity, and a second after
                // leaving it is at 0.
                r.Hover("tbEng", 5);
                Assert.Equal(0.9, r.Find("tbCh").Opacity, 3);
                r.Hover("tbSEng", 5);
                Assert.Equal(0.9, r.Find("tbSCh").Opacity, 3);
                UserInput.Leave();
                r.Run(1);
                Assert.Equal(0, r.Find("tbSCh").Opacity);
            }
        }

        // P8, R6: play mode stopped before the word page begins leaves it silent
        [Fact]
        public void WordStaysSilentWhenPlayStopsBeforeItBegins()
        {
            using (var r = Open(1, "单词：apple"))
            {
                // Stop comes half a second into play, before the word page speaks, so its sound is
                // never requested.
                r.Click("播放#2", then: 0.5);
                r.Click("停止", then: 3);
                Assert.Empty(r.Sent("/books/english/apple_w.mp3"));
            }
        }

        /// <summary>
        /// The four lyric lines, whose indexes 0 to 3 are the digits Sung reports.
        /// </summary>
        static readonly string[] Lyrics = { "两只老虎，两只老虎，", "跑得快，跑得快，", "一只没有耳朵，一只没有尾巴，", "真奇怪！真奇怪！" };

        /// <summary>The lyric lines highlighted, sampled every 100 ms for the given time.</summary>
        static string Sung(Reader r, double seconds)
        {
            string seen = "";
            for (double t = 0; t < seconds; t += 0.1)
            {
                r.Run(0.1);
                int i = System.Array.FindIndex(Lyrics, l => Lit(r.Find(l)).Contains('R'));
                // Only a change of lit line is recorded, so samples 0,0,1,1,2,3,3 give 0123 and a
                // second pass appends 0123 again; samples with no lit line give -1 and are
                // skipped.
                if (i >= 0 && !seen.EndsWith(i.ToString())) seen += i;
            }
            return seen;
        }

        // P9a
        [Fact]
        public void SongPlaysWithItsLinesHighlightedOnTheBeat()
        {
            using (var r = Open(1, "儿歌：两只老虎"))
            {
                // The button reads the stop label while the song plays and goes back to the play
                // label when it ends.
                r.Click("btn1", then: 0.5);
                Assert.Single(r.Sent("/books/songs/s001.mp3"));
                Assert.Equal("停止", ((TextBlock)r.Find("btn1")).Text);
                // All four lines light in order within 1.2 s.
                Assert.Equal("0123", Sung(r, 1.2));
                Assert.Equal("播放", ((TextBlock)r.Find("btn1")).Text);
                r.Click("btn1", then: 0.3);
                // A second click 0.3 s in stops the song: the play label is back and the last line
                // never lights.
                r.Click("btn1");
                Assert.Equal("播放", ((TextBlock)r.Find("btn1")).Text);
                Assert.DoesNotContain("3", Sung(r, 1));
            }
        }

        // P9b
        [Fact]
        public void SongLineIsSungAlone()
        {
            using (var r = Open(1, "儿歌：两只老虎"))
            {
                // then: 0 lets sampling start at once, so the single lit line is caught from its
                // start.
                r.Click(Lyrics[2], then: 0);
                Assert.Equal("2", Sung(r, 1.5));
                Assert.Equal("播放", ((TextBlock)r.Find("btn1")).Text);
            }
        }

        // P9c
        [Fact]
        public void SongRepeatsWhenRepeatIsTicked()
        {
            using (var r = Open(1, "儿歌：两只老虎"))
            {
                // With repeat ticked, two seconds show the lines lit twice over and the song still
                // playing.
                r.Click("btnRepeat", then: 0);
                r.Click("btn1", then: 0.5);
                Assert.Equal("01230123", Sung(r, 2));
                Assert.Equal("停止", ((TextBlock)r.Find("btn1")).Text);
            }
        }

        // P9a: a download that fails once is made again on the next click
        [Fact]
        public void SongIsDownloadedAgainAfterAFailedDownload()
        {
            string dir = DataWithout("songs/s001.mp3");
            try
            {
                using (var r = Open(1, "儿歌：两只老虎", dataDir: dir))
                {
                    // After the failed download the button is back at play, and the next click
                    // asks for the file again.
                    r.Click("btn1", then: 2);
                    r.Click("btn1", then: 2);
                    Assert.Equal(2, r.Sent("/books/songs/s001.mp3").Length);
                    Assert.Equal("播放", ((TextBlock)r.Find("btn1")).Text);
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        // P9a through R6: the book's stop ends the song, and the song's button plays it again
        [Fact]
        public void SongStoppedFromTheToolbarPlaysAgain()
        {
            using (var r = Open(1, "儿歌：两只老虎"))
            {
                r.Click("播放#2", then: 0);
                // Waits in tenths of a second, up to ten seconds, until play mode has reached the
                // song and started it.
                for (int i = 0; i < 100 && ((TextBlock)r.Find("btn1")).Text != "停止"; i++) r.Run(0.1);
                // Stopping from the toolbar resets the song's button, which then plays the song
                // again from its first line.
                r.Click("停止#2", then: 1);
                Assert.Equal("播放", ((TextBlock)r.Find("btn1")).Text);
                r.Click("btn1", then: 0);
                Assert.Equal("0123", Sung(r, 1.2));
            }
        }

        // P10a
        [Fact]
        public void NumberIsSpokenFromTheSpeaker()
        {
            using (var r = Open(1, "数字：1"))
            {
                // The click speaks the number and moves the speaker 32 to the left; leaving puts
                // it back at 0.
                r.Click("imgSpeaker");
                Assert.Single(r.Sent("/books/math/n1.mp3"));
                Assert.Equal(-32, ((TranslateTransform)r.Find("imgSpeaker").RenderTransform).X);
                UserInput.Leave();
                Assert.Equal(0, ((TranslateTransform)r.Find("imgSpeaker").RenderTransform).X);
            }
        }

        // P10, R6: stopping play mode silences the number
        [Fact]
        public void NumberStopsWithPlayMode()
        {
            using (var r = Open(1, "数字：1"))
            {
                r.Click("播放", then: 0.5);
                Assert.Equal(MediaElementState.Playing, Media(r.Find("imgSpeaker")).CurrentState);
                r.Click("停止", then: 0.1);
                Assert.NotEqual(MediaElementState.Playing, Media(r.Find("imgSpeaker")).CurrentState);
            }
        }

        // P11a: reading goes on through the lines tagged 2 and 3 and stops before the next run
        [Fact]
        public void PinyinRunIsReadAloud()
        {
            using (var r = Open(1, "拼音：aoe"))
            {
                // Reading starts on the first line and goes on through 02 and 03, but not to 04,
                // the first line of the next run.
                r.Click("朗读", then: 0.5);
                Assert.Contains('R', Lit(r.Find("a o e")));
                r.Run(4);
                Assert.True(At(r, "py01_01") < At(r, "py01_02") && At(r, "py01_02") < At(r, "py01_03"));
                Assert.Empty(r.Sent("py01_04"));
                // The second line ends orange, not red.
                Assert.Equal(Colors.Orange, Fg(r.Find("ā á ǎ à")));
            }
        }

        // P11b
        [Fact]
        public void PinyinLineIsReadAlone()
        {
            using (var r = Open(1, "拼音：aoe"))
            {
                // Clicking a line reads only its own sound.
                r.Click("i u ü", then: 2);
                Assert.Single(r.Sent("/books/literacy/py01_"));
                Assert.Single(r.Sent("/books/literacy/py01_04.mp3"));
            }
        }

        // P12a, on a word card and on a section title
        [Fact]
        public void PictureCardSpeaksItsName()
        {
            using (var r = Open(1, "苹果"))
            {
                // The name goes red while spoken and blue after, and the section title speaks a
                // sound of its own.
                r.Click("苹果", then: 0.5);
                Assert.Single(r.Sent("/books/cognize/1001.mp3"));
                Assert.Equal(Colors.Red, Fg(r.Find("苹果")));
                r.Run(1);
                Assert.Equal(Colors.Blue, Fg(r.Find("苹果")));
                r.Click("tbName#1");
                Assert.Single(r.Sent("/books/cognize/1000.mp3"));
            }
        }

        // P12, R6: stopping play mode silences the section title, which takes back its dark orange
        [Fact]
        public void TitleStopsWithPlayMode()
        {
            using (var r = Open(1, "苹果"))
            {
                // Play lights the section title red first; stop silences it and gives back the
                // colour 255,140,0.
                r.Click("播放", then: 0.5);
                Assert.Equal(Colors.Red, Fg(r.Find("tbName#1")));
                r.Click("停止", then: 0.1);
                Assert.NotEqual(MediaElementState.Playing, Media(r.Find("tbName#1")).CurrentState);
                Assert.Equal(Color.FromArgb(255, 255, 140, 0), Fg(r.Find("tbName#1")));
            }
        }
    }
}
