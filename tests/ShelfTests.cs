/*
 * Checks the opening screen: the shelf built from the func=bookrack answer, choosing and opening
 * covers, the games panel with its sideways columns, and the exit, orientation and full-screen
 * buttons. Each test starts its own Reader. ZIndex, InfoY and ColumnX read the z-order and
 * transforms that the shelf and panel animate, so assertions compare end positions after the clock
 * has run.
 */
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Media;
using Butterfly;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    public class ShelfTests
    {
        // imgCover#n is the n-th cover's image; the shelf lists 示例书 (sel="1"), 古诗, 识字, 卡片, 游戏, 故事.
        static int ZIndex(Reader r, int n) { return Canvas.GetZIndex((UIElement)VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(r.Find("imgCover#" + n)))); }

        /// <summary>
        /// The info panel's vertical offset: 0 for the front book and 52 for the others, as
        /// asserted below.
        /// </summary>
        static double InfoY(Reader r, int n) { return ((TranslateTransform)r.Find("bkinfo1#" + n).RenderTransform).Y; }

        [Fact]
        public void ShelfShowsEveryBookWithItsInfo()
        {
            using (var r = new Reader())
            {
                // One shelf request, the progress indicator gone, and exactly six covers.
                Assert.Single(r.Sent("func=bookrack"));
                Assert.False(r.Shows("loadProgress"));
                Assert.True(r.Shows("brCanvs"));
                Assert.True(r.Shows("imgCover#6") && !r.Shows("imgCover#7"));
                Assert.Equal("书名:古诗", Tree.TextOf(((Canvas)r.Find("bkinfo1#2")).Children[0]));
                Assert.Equal("已访问:0次", Tree.TextOf(((Canvas)r.Find("bkinfo1#2")).Children[1]));
                Assert.Equal("阅读时间:0分钟", Tree.TextOf(((Canvas)r.Find("bkinfo1#2")).Children[2]));
                Assert.Equal(0, ZIndex(r, 1));
                Assert.Equal(0, InfoY(r, 1));
                Assert.Equal(52, InfoY(r, 2));
            }
        }

        [Fact]
        public void ClickingAnotherCoverBringsItToTheFront()
        {
            using (var r = new Reader())
            {
                // Selecting cover 2 swaps the z-order (2 to 0, 1 to -1) and the info offsets. It
                // loads nothing, so no poem request is sent.
                r.Click("imgCover#2");
                Assert.Equal(0, ZIndex(r, 2));
                Assert.Equal(-1, ZIndex(r, 1));
                Assert.Equal(0, InfoY(r, 2));
                Assert.Equal(52, InfoY(r, 1));
                Assert.Empty(r.Sent("func=poem"));
            }
        }

        [Fact]
        public void ClickingTheFocusedCoverOpensItsBook()
        {
            using (var r = new Reader())
            {
                // Opening cover 1 sends func=demo with an empty data value and hides the shelf.
                r.Click("imgCover#1", then: 10);
                Assert.Single(r.Sent("func=demo&data="));
                Assert.False(r.Shows("bookrack"));
                Assert.True(r.Shows("pgCover"));
                r.Click("下一页");
                Assert.True(r.Shows("三字经"));
            }
        }

        [Fact]
        public void WithoutAShelfAnswerTheProgressIndicatorStays()
        {
            using (var r = new Reader(bookServer: false))
            {
                // With no shelf answer, even ten more seconds leave loadProgress up and brCanvs
                // absent.
                r.Run(10);
                Assert.True(r.Shows("loadProgress"));
                Assert.False(r.Shows("brCanvs"));
            }
        }
    }

    public class GamesAndWindowTests
    {
        /// <summary>
        /// Horizontal offset of the games column strip.
        /// </summary>
        static double ColumnX(Reader r) { return ((TranslateTransform)r.Find("flyControl").RenderTransform).X; }

        // The games entry is the fifth cover: select it, then open it.
        static Reader OpenGames(Reader r)
        {
            r.Click("imgCover#5");
            // Five seconds let the func=games answer arrive and the panel show.
            r.Click("imgCover#5", then: 5);
            return r;
        }

        [Fact]
        public void TheGamePanelShowsEveryGame()
        {
            using (var r = OpenGames(new Reader()))
            {
                Assert.Single(r.Sent("func=games"));
                Assert.False(r.Shows("bookrack"));
                // Sixteen ImgBox entries, and the last game's picture is fetched from the server.
                Assert.Equal(16, Tree.FindAll("ImgBox").Count);
                Assert.Single(r.Sent("/books/games/g16.jpg"));
                r.Hover("g16");
                Assert.True(r.Shows("猜谜语"));
            }
        }

        [Fact]
        public void TheColumnsScrollSidewaysWithinTheirBounds()
        {
            using (var r = OpenGames(new Reader()))
            {
                // 上一列 at the start stays at 0. One 下一列 moves to -118, and a second stays there, so
                // the strip is bounded both ways.
                r.Click("上一列", then: 1);
                Assert.Equal(0, ColumnX(r));
                r.Click("下一列", then: 1);
                Assert.Equal(-118, ColumnX(r));
                r.Click("下一列", then: 1);
                Assert.Equal(-118, ColumnX(r));
                r.Click("上一列", then: 1);
                Assert.Equal(0, ColumnX(r));
            }
        }

        [Fact]
        public void ClickingAGameOpensItsPage()
        {
            using (var r = OpenGames(new Reader()))
            {
                r.Click("g02");
                // The game page URL is built on the server's http address with the game's gid.
                Assert.Equal(r.Server.HttpUrl + "/asisvc/game.srf?gid=g02", Assert.Single(HostPage.Navigated).ToString());
            }
        }

        [Fact]
        public void LeavingTheGamesBringsTheShelfBack()
        {
            using (var r = OpenGames(new Reader()))
            {
                // btnExit is hidden while the games panel is open. After 退出 it is back, and the
                // shelf is fully opaque again.
                Assert.False(r.Shows("btnExit"));
                r.Click("退出", then: 5);
                Assert.False(r.Shows("livegame"));
                Assert.True(r.Shows("bookrack") && r.Shows("btnExit"));
                Assert.Equal(1, r.Find("bookrack").Opacity);
            }
        }

        [Fact]
        public void WithoutAGamesAnswerThePanelIsEmptyAndCanBeLeft()
        {
            using (var r = new Reader())
            {
                // The server is stopped before the games open. The panel then still appears, with
                // no entries, and 退出 still returns to the shelf.
                r.Server.Dispose();
                OpenGames(r);
                Assert.True(r.Shows("livegame"));
                Assert.Empty(Tree.FindAll("ImgBox"));
                r.Click("退出", then: 5);
                Assert.True(r.Shows("bookrack"));
            }
        }

        [Fact]
        public void ExitAsksThePageToCloseOnlyWithTheLocalHelper()
        {
            using (var r = new Reader())
            {
                string called = null;
                // Records the first argument that the app passes to the page's ExitWindow
                // function.
                HostPage.WindowProperties["ExitWindow"] = new ScriptObject(a => called = (string)a[0]);
                r.Click("btnExit");
                Assert.Equal("exit", called);
            }
            // Without the local helper, btnExit is not offered at all.
            using (var r = new Reader(localServer: false))
                Assert.False(r.Shows("btnExit"));
        }

        [Fact]
        public void OrientationTurnsTheScreen()
        {
            using (var r = new Reader())
            {
                r.Click("横向");
                // 横向 rotates maincanvas to 270 degrees; 纵向 returns it to 0 and brings the 横向 label
                // back.
                Assert.Equal(270, ((RotateTransform)r.Find("maincanvas").RenderTransform).Angle);
                r.Click("纵向");
                Assert.Equal(0, ((RotateTransform)r.Find("maincanvas").RenderTransform).Angle);
                Assert.True(r.Shows("横向"));
            }
        }

        [Fact]
        public void FullScreenTogglesWithItsLabel()
        {
            using (var r = new Reader())
            {
                Assert.False(Application.Current.Host.Content.IsFullScreen);
                r.Click("全屏");
                Assert.True(Application.Current.Host.Content.IsFullScreen);
                r.Click("窗口");
                Assert.False(Application.Current.Host.Content.IsFullScreen);
                // After returning to a window, the button reads 全屏 again.
                Assert.True(r.Shows("全屏"));
            }
        }
    }
}
