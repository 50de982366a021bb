/*
 * Opens a book from the shelf with Reader and drives the LiveBook toolbar, dialogs, page corners
 * and overlays by element key. It then checks the open spread and the requests the StandInServer
 * received. Open picks a cover. Spread turns the two page slots into text such as "1 2" or "-
 * LivePage_Cover". Jump fills in the 跳转 dialog and submits it with Enter. Each test owns its
 * Reader in a using block, so the server is stopped and any host-page errors fail the test.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Butterfly;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>Reading a book: the LiveBook toolbar and overlays over the page-turning UCBook.</summary>
    public class ReadingTests
    {
        /// <summary>Opens the n-th book on the shelf (the first one is in front already).</summary>
        static Reader Open(int n, string userId = null, bool localServer = true)
        {
            // For n above 1, the first click brings the cover to the front and the second opens
            // it. Cover 1 is already in front, so one click opens it.
            var r = new Reader(userId, localServer);
            if (n > 1) r.Click("imgCover#" + n);
            r.Click("imgCover#" + n, then: 10);
            return r;
        }

        /// <summary>The open spread: each page's printed number, else its type; "-" for none.</summary>
        static string Spread(Reader r)
        {
            // When "leftSlot" is not on screen, the spread is read from "leftSlot2" and
            // "rightSlot2" instead.
            string pair = r.Shows("leftSlot") ? "" : "2";
            return Page(r, "leftSlot" + pair) + " " + Page(r, "rightSlot" + pair);
        }

        static string Page(Reader r, string slot)
        {
            Canvas c = (Canvas)r.Find(slot);
            // An empty slot reads as "-", as on the left of the cover spread.
            if (c.Children.Count == 0) return "-";
            IPage p = (IPage)c.Children[0];
            // Pages with an empty PageNum read as their type name, so the cover gives
            // "LivePage_Cover".
            return p.PageNum.Length > 0 ? p.PageNum : p.GetType().Name;
        }

        static void Jump(Reader r, string text)
        {
            r.Click("跳转");
            r.Type("ctlText", text);
            // Enter submits the dialog, and the ten seconds cover the page-turn animation.
            r.Press("ctlText", Key.Enter, 10);
        }

        static bool FullScreen { get { return Application.Current.Host.Content.IsFullScreen; } }

        [Fact]
        public void TurnPagesWithTheToolbarOrOnThePage()
        {
            using (var r = Open(1))
            {
                // The book opens with the cover alone on the right; 上一页 there leaves it unchanged.
                Assert.Equal("- LivePage_Cover", Spread(r));
                r.Click("上一页");
                Assert.Equal("- LivePage_Cover", Spread(r));
                r.Click("下一页");
                Assert.Equal("LivePage_List LivePage", Spread(r));
                Assert.True(r.Shows("自由排版页"));
                // cornerNext and cornerPrev turn pages from the page itself rather than from the
                // toolbar.
                r.Click("cornerNext");
                Assert.Equal("1 2", Spread(r));
                // ctlNewText shows on the numbered spread but not on the cover.
                Assert.True(r.Shows("ctlNewText"));
                r.Click("cornerPrev");
                r.Click("上一页");
                Assert.Equal("- LivePage_Cover", Spread(r));
                Assert.False(r.Shows("ctlNewText"));
            }
        }

        [Fact]
        public void ContentsButtonTurnsToTheList()
        {
            using (var r = Open(1))
            {
                // 目录页 leads to the contents spread from the cover and also, below, from a numbered
                // page.
                r.Click("目录页", then: 5);
                Assert.Equal("LivePage_List LivePage", Spread(r));
                Jump(r, "9");
                Assert.Equal("9 10", Spread(r));
                r.Click("目录页", then: 10);
                Assert.Equal("LivePage_List LivePage", Spread(r));
            }
        }

        [Fact]
        public void JumpDialogGoesToAPageNumber()
        {
            using (var r = Open(1))
            {
                Jump(r, "1");
                Assert.Equal("1 2", Spread(r));
                r.Click("跳转");
                r.Type("ctlText", "5");
                // 确定 submits the same way that Enter does.
                r.Click("确定", then: 10);
                Assert.Equal("5 6", Spread(r));
                // Non-numbers, an empty entry and zero are each submitted. The spread checked
                // after the cancelled attempts below is still "5 6", so none of them moved the
                // book.
                foreach (string mistake in new[] { "abc", "", "0" })
                    Jump(r, mistake);
                r.Click("跳转");
                r.Type("ctlText", "1");
                // Escape closes the dialog (cvsInput) without jumping.
                r.Press("ctlText", Key.Escape);
                Assert.False(r.Shows("cvsInput"));
                r.Click("跳转");
                r.Type("ctlText", "1");
                r.Click("取消", then: 10);
                Assert.Equal("5 6", Spread(r));
                // A page past the end lands on the last spread, "11 12"; 下一页 there does not move
                // further.
                Jump(r, "99");
                Assert.Equal("11 12", Spread(r));
                r.Click("下一页");
                Assert.Equal("11 12", Spread(r));
            }
        }

        [Fact]
        public void JumpDialogTakesAStoryIdInTheStoryBook()
        {
            using (var r = Open(6))
            {
                // In this book the dialog takes a story id, and the spread with that story's text
                // opens.
                Jump(r, "0102");
                Assert.Equal("2 3", Spread(r));
                Assert.True(r.Shows("大象很大，小鸟很小。"));
            }
        }

        [Fact]
        public void JumpDialogTakesACharacterInTheLiteracyBook()
        {
            using (var r = Open(3))
            {
                r.Click("下一页");
                // A character lands on "5 -" and saves the literacy_2 bookmark. The second
                // character below opens "5 6" and sends its code point in decimal as the xchar
                // value.
                Jump(r, "天");
                Assert.Equal("5 -", Spread(r));
                Assert.Single(r.Sent("func=bookmark&data=literacy_2"));
                Jump(r, "月");
                Assert.Equal("5 6", Spread(r));
                Assert.Single(r.Sent("func=xchar&data=" + (int)'月'));
            }
        }

        [Fact]
        public void BookmarkIsSavedAndLeadsBackAfterReopening()
        {
            using (var r = Open(1))
            {
                r.Click("书签");
                // On the cover, 书签 sends no bookmark request.
                Assert.Empty(r.Sent("func=bookmark"));
                Jump(r, "5");
                r.Click("书签");
                // The sent value differs from the printed page number 5.
                Assert.Single(r.Sent("func=bookmark&data=demo_8"));
                r.Click("目录页", then: 10);
                // Hovering before the click, as a mouse would.
                r.Hover("imgBookMark");
                r.Click("imgBookMark");
                Assert.Equal("5 6", Spread(r));
                r.Click("退出", then: 10);
                // Reopening starts on the cover again, but imgBookMark still leads to "5 6".
                r.Click("imgCover#1", then: 10);
                Assert.Equal("- LivePage_Cover", Spread(r));
                r.Click("imgBookMark");
                Assert.Equal("5 6", Spread(r));
                // Pressing 书签 on the bookmarked spread sends demo_0, and imgBookMark is then gone.
                r.Click("书签");
                Assert.Single(r.Sent("func=bookmark&data=demo_0"));
                Assert.False(r.Shows("imgBookMark"));
            }
        }

        [Fact]
        public void PlayReadsThePagesAloudAndTurnsThem()
        {
            using (var r = Open(6))
            {
                r.Click("播放", then: 3.5);
                Assert.Single(r.Sent("/books/story/0101_02_01.mp3")); // the same story goes on at once after a turn
                // At 6.5 s the next story's first clip has not been asked for; at 7.5 s it has.
                r.Run(3);
                Assert.Empty(r.Sent("/books/story/0102_01_01.mp3")); // two stories are 2 s apart
                r.Run(1);
                Assert.Single(r.Sent("/books/story/0102_01_01.mp3"));
                // After 30 more seconds, the second clip of each page so far has been asked for
                // once. Play ends on "4 -" with 播放 back on the toolbar.
                r.Run(30);
                foreach (string page in new[] { "0101_01", "0101_02", "0102_01" })
                    Assert.Single(r.Sent("/books/story/" + page + "_02.mp3"));
                Assert.Single(r.Sent("/books/story/0102_02_01.mp3"));
                Assert.Equal("4 -", Spread(r));
                Assert.True(r.Shows("播放"));
            }
        }

        [Fact]
        public void PlayStopsOnStopOrAPageTurnedByHand()
        {
            using (var r = Open(1))
            {
                // Two turns reach the first numbered spread, "1 2".
                r.Click("下一页");
                r.Click("下一页");
                r.Click("播放", then: 0.5);
                // Stopping within half a second means the page's second clip is never requested
                // and the spread stays.
                r.Click("停止", then: 10);
                Assert.Equal("1 2", Spread(r));
                Assert.Empty(r.Sent("0001_02.mp3"));
                r.Click("播放", then: 0.5);
                // Turning by hand during play moves on one spread and brings 播放 back, just as 停止
                // does.
                r.Click("cornerNext", then: 10);
                Assert.Equal("3 4", Spread(r));
                Assert.True(r.Shows("播放"));
            }
        }

        [Fact]
        public void FullScreenButtonTogglesFullScreen()
        {
            using (var r = Open(1))
            {
                Assert.False(FullScreen);
                r.Click("全屏");
                Assert.True(FullScreen);
                // The same button now carries the label 窗口.
                r.Click("窗口");
                Assert.False(FullScreen);
            }
        }

        [Fact]
        public void SettingsShowTheAccountAndRenameTheUser()
        {
            // A 16-character user id, which the settings show as four groups of four.
            using (var r = Open(1, "ABCDEFGHIJKLMNOP"))
            {
                r.Click("设置");
                Assert.True(r.Shows("ABCD-EFGH-IJKL-MNOP") && r.Shows("2012-09-01") && r.Shows("小明"));
                // The full-screen checkbox is absent while the local helper is reachable.
                Assert.False(r.Shows("chkFS"));
                r.Click("意见");
                // 意见 navigates the host page to the advice page with the id ungrouped.
                Assert.EndsWith("/asisvc/bfadvice.srf?id=ABCDEFGHIJKLMNOP", HostPage.Navigated.Single().ToString());
                r.Type("txtUserName", "小红");
                r.Click("确定");
                // The new name is sent as numbers separated by semicolons.
                Assert.Single(r.Sent("func=username&data=23567;32418"));
                r.Click("设置");
                // Confirming again without a change sends no second username request.
                r.Click("确定");
                Assert.Single(r.Sent("func=username"));
                Assert.False(r.Shows("cvsSetting"));
            }
        }

        [Fact]
        public void SettingsOfferFullScreenWithoutTheLocalHelper()
        {
            using (var r = Open(1, localServer: false))
            {
                r.Click("设置");
                // Without the local helper there is no account: the id shows 无, the name cannot be
                // edited, and chkFS is offered instead.
                Assert.Equal("无", ((TextBox)r.Find("txtUserId")).Text);
                Assert.True(((TextBox)r.Find("txtUserName")).IsReadOnly);
                r.Click("chkFS");
                Assert.True(FullScreen);
                r.Click("chkFS");
                Assert.False(FullScreen);
                r.Click("取消");
                Assert.False(r.Shows("cvsSetting"));
            }
        }

        [Fact]
        public void ClosingTheBookReportsReadingTimeAndVisitedCharacters()
        {
            using (var r = Open(3, "ABCDEFGHIJKLMNOP"))
            {
                r.Click("下一页");
                r.Click("下一页");
                // The book times visits and reading on the real clock: age its marks instead of waiting.
                LiveBook book = (LiveBook)r.Find("livebook");
                // Both fields are private instance fields, so they are read and moved back through
                // reflection.
                FieldInfo tick = typeof(LiveBook).GetField("nLastTickCount", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo opened = typeof(LiveBook).GetField("BookOpeningTime", BindingFlags.NonPublic | BindingFlags.Instance);
                tick.SetValue(book, (int)tick.GetValue(book) - 5000);
                // Moving the opening time back three minutes is what yields time_literacy=3 on
                // exit. The older tick mark makes the visited character count, giving one
                // charvisited request for 大.
                opened.SetValue(book, ((DateTime)opened.GetValue(book)).AddMinutes(-3));
                r.Click("退出", then: 10);
                Assert.Single(r.Sent("func=charvisited&data=" + (int)'大'));
                Assert.Single(r.Sent("func=time_literacy&data=3"));
                Assert.False(r.Shows("livebook"));
                Assert.True(r.Shows("bookrack"));
            }
        }

        [Fact]
        public void RelatedStoryIsOfferedAndAddedToTheBook()
        {
            using (var r = Open(2))
            {
                r.Click("下一页");
                // The extra four seconds let the relstory request go out for this spread's two
                // poem ids.
                r.Click("下一页", then: 4);
                Assert.Single(r.Sent("srf?func=relstory&data=poem;;0001;0002"));
                r.Hover("btnStory");
                r.Click("btnStory");
                // Picking the offered story adds it to the book, turns to it at "3 4" and saves
                // the poem_4 bookmark.
                r.Click("李白看月亮", then: 10);
                Assert.Equal("3 4", Spread(r));
                Assert.True(r.Shows("晚上，李白睡不着觉。"));
                Assert.Single(r.Sent("func=bookmark&data=poem_4"));
            }
        }

        [Fact]
        public void NewCharacterLookupOn3CPAndPoemText()
        {
            using (var r = Open(1))
            {
                r.Click("下一页");
                r.Click("下一页");
                // ctlNewText is clicked before each lookup. A click at x=30 in the text line sends
                // xchar for the character there and opens bdXChar.
                r.Click("ctlNewText");
                r.Click("人之初，性本善。", 30, 5);
                Assert.Single(r.Sent("func=xchar&data=" + (int)'之'));
                Assert.True(r.Shows("bdXChar"));
                r.Click("ctlNewText");
                r.Click("春眠不觉晓，", 30, 5);
                Assert.Single(r.Sent("func=xchar&data=" + (int)'眠'));
                // A second click without pressing ctlNewText again sends no lookup for 觉.
                r.Click("春眠不觉晓，", 70, 5);
                Assert.Empty(r.Sent("func=xchar&data=" + (int)'觉'));
            }
        }

        [Fact]
        public void CharacterPopupMovesAndCloses()
        {
            using (var r = Open(1))
            {
                r.Click("下一页");
                r.Click("下一页");
                r.Click("ctlNewText");
                r.Click("人之初，性本善。", 30, 5);
                Canvas close = (Canvas)r.Find("关闭");
                // The popup is dragged by the element two levels above the 关闭 canvas. The move of
                // (100, 50) becomes the margin of bdXChar.
                UserInput.Drag((UIElement)VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(close)), new Point(10, 5), new Point(110, 55));
                Assert.Equal(new Thickness(100, 50, 0, 0), ((Border)r.Find("bdXChar")).Margin);
                r.Hover("关闭");
                // Hovering 关闭 shifts its first child 22 units left.
                Assert.Equal(-22, ((TranslateTransform)close.Children[0].RenderTransform).X);
                r.Click("关闭");
                Assert.False(r.Shows("bdXChar"));
            }
        }

        [Fact]
        public void SortButtonsReloadThePoemBookInTheirOrder()
        {
            using (var r = Open(2))
            {
                r.Click("下一页");
                // Each sort button sends func=poem with its order (0 or 1), reloads the book and
                // shows the contents on the right. The list text order differs between the two.
                r.Click("按难易程度排序", then: 5);
                Assert.Single(r.Sent("func=poem&data=0"));
                Assert.Equal("LivePage LivePage_List", Spread(r));
                Assert.Equal("目录 咏鹅 静夜思 春晓", string.Join(" ", Tree.FindAll("itemText").Select(Tree.TextOf)));
                r.Click("按朝代排序", then: 5);
                Assert.Single(r.Sent("func=poem&data=1"));
                Assert.Equal("目录 咏鹅 春晓 静夜思", string.Join(" ", Tree.FindAll("itemText").Select(Tree.TextOf)));
            }
        }

        [Fact]
        public void PictureCheckboxHidesTheCharacterPictures()
        {
            using (var r = Open(3))
            {
                r.Click("下一页");
                // Unchecking 显示图片 leaves the next page's character without imgSample. Checking it
                // again brings the picture back.
                r.Click("显示图片");
                r.Click("下一页", then: 5);
                Assert.True(r.Shows("大"));
                Assert.False(r.Shows("imgSample"));
                r.Click("上一页");
                r.Click("显示图片");
                r.Click("下一页", then: 5);
                Assert.True(r.Shows("imgSample"));
            }
        }

        [Fact]
        public void ContentsItemsJumpOpenATestOrAGame()
        {
            using (var r = Open(1))
            {
                r.Click("下一页");
                r.Hover("春晓");
                // Hovering an item fills in its itemButton background. Hovering another entry
                // clears it, and clears item 1's as well.
                Assert.NotNull(((Border)r.Find("itemButton#3")).Background);
                r.Hover("目录#2");
                Assert.Null(((Border)r.Find("itemButton#3")).Background);
                Assert.Null(((Border)r.Find("itemButton#1")).Background);
                // Game items navigate the host page, while plain items turn the book: 春晓 opens "1
                // 2". Test items open lvTest.
                r.Click("游戏：拼图");
                Assert.EndsWith("/asisvc/game.srf?gid=g01", HostPage.Navigated.Single().ToString());
                r.Click("春晓", then: 10);
                Assert.Equal("1 2", Spread(r));
                r.Click("目录页", then: 10);
                r.Click("测验：数一数", then: 5);
                Assert.True(r.Shows("lvTest"));
            }
        }
    }
}
