/*
 * Drives the cards carousel through a Reader the way a child would: opening it from the shelf,
 * turning themes to the front, hovering, opening, flipping and paging cards, then returning and
 * closing. Each test starts from OpenCards and checks state through small helpers that pull the
 * carousel, its items and the two card controls out of the visual tree and read their positions,
 * transforms and the requests sent to the server. Several checks read the static flags
 * LiveCards_Item.Flying and LiveCards_Item.Opened, so the order of clicks and the time given to
 * each matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Butterfly;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    public class CardsTests
    {
        // The shelf's 卡片 entry: select its cover, then click the focused cover.
        static Reader OpenCards(string dataDir = null)
        {
            var r = new Reader(dataDir: dataDir);
            r.Click("imgCover#4");
            // Six seconds after this opening click, C1 finds the carousel settled, with item 1 at
            // the front and nothing flying.
            r.Click("imgCover#4", then: 6);
            return r;
        }

        static FlyCtrl Fly(Reader r) { return (FlyCtrl)r.Find("flyControl"); }

        /// <summary>
        /// First throws if no item carries the tag, so a wrong tag fails the test instead of
        /// yielding null.
        /// </summary>
        static LiveCards_Item Item(Reader r, string tag) { return Fly(r).Items.Cast<LiveCards_Item>().First(i => (string)i.Tag == tag); }

        /// <summary>
        /// The front slot is Left 270, Top 140 on the canvas; rounding absorbs fractions left by
        /// animations, so a left of 269.6 still counts as 270.
        /// </summary>
        static bool AtFront(LiveCards_Item i) { return Math.Round(Canvas.GetLeft(i)) == 270 && Math.Round(Canvas.GetTop(i)) == 140; }

        static LiveCards_Card Card(Reader r, string name)
        {
            // Both card controls the tests use, tempCard and tempCard2, are children of the lvCard
            // canvas and are picked by name.
            return ((Canvas)r.Find("lvCard")).Children.Cast<LiveCards_Card>().First(c => c.Name == name);
        }

        /// <summary>
        /// The first transform in the card's group is the translation the tests read: Y 322 when a
        /// card is put away, 280 when it peeks, X 0 when it is in place.
        /// </summary>
        static TranslateTransform Slide(LiveCards_Card c) { return (TranslateTransform)((TransformGroup)c.RenderTransform).Children[0]; }

        /// <summary>
        /// Scale of the whole card canvas: 0.295 while themes are browsed and 1 while a card is
        /// open.
        /// </summary>
        static double LvScale(Reader r) { return ((ScaleTransform)((TransformGroup)r.Find("lvCard").RenderTransform).Children[0]).ScaleX; }

        [Fact]
        public void C1_ShelfEntryOpensTheCarouselWithTheFirstThemeInFront()
        {
            using (var r = OpenCards())
            {
                // Opening the carousel asks the server for the themes exactly once.
                Assert.Single(r.Sent("func=cards"));
                Assert.Equal(1, r.Find("livecard").Opacity);
                Assert.False(r.Shows("bookrack"));
                // Eight items show, tagged 0 to 7 by the clicks in C2, with 0 the close item that
                // C8 uses.
                Assert.Equal(8, Fly(r).Items.Count(i => i.IsShown));
                Assert.True(AtFront(Item(r, "1")));
                Assert.Same(Item(r, "1"), Fly(r).FocusedItem);
                // tempCard already carries the front theme's id before any card is opened.
                Assert.Equal("1", Card(r, "tempCard").ThemeId);
                Assert.False(LiveCards_Item.Flying);
                Assert.Equal(0.295, LvScale(r), 3);
            }
        }

        [Fact]
        public void C2_ClickedThemeTurnsToTheFront()
        {
            using (var r = OpenCards())
            {
                // 0.3 s after the click the turn is still under way, which Flying reports.
                r.Click("3", then: 0.3);
                Assert.True(LiveCards_Item.Flying);
                r.Run(3);
                // Once the turn ends, focus has moved from item 1 to item 3 and both cards, along
                // with the requested picture, belong to theme 3.
                Assert.True(AtFront(Item(r, "3")) && Item(r, "3").Focused && !Item(r, "1").Focused);
                Assert.Same(Item(r, "3"), Fly(r).FocusedItem);
                Assert.Equal("3", Card(r, "tempCard").ThemeId);
                Assert.Equal("3", Card(r, "tempCard2").ThemeId);
                Assert.NotEmpty(r.Sent("/books/card03.png"));
                // A single click on an item only turns it to the front, so clicking the close item
                // 0 here does not leave the carousel; the tag is the failure message.
                foreach (string tag in new[] { "2", "4", "5", "6", "7", "0", "1" })
                {
                    r.Click(tag);
                    Assert.True(AtFront(Item(r, tag)), tag);
                }
            }
        }

        [Fact]
        public void C2_ACarouselGivenItsItemsBeforeItsTemplateShowsAndTurnsThem()
        {
            using (var r = OpenCards())
            {
                // Items handed over before the template is set must still be laid out and
                // clickable once it is applied.
                var a = new LiveCards_Item { Tag = "x1" };
                var b = new LiveCards_Item { Tag = "x2" };
                a.ItemGetFocus += delegate { };
                b.ItemGetFocus += delegate { };
                FlyCtrl f = new FlyCtrl();
                f.Items = new System.Collections.ObjectModel.ObservableCollection<UserControl> { a, b };
                f.Template = Fly(r).Template;
                ((Grid)Fly(r).Parent).Children.Add(f);
                // LayoutItems is called by hand after the new carousel joins the same Grid as the
                // real one.
                f.LayoutItems();
                r.Run(2);
                r.Click("x2");
                Assert.Same(b, f.FocusedItem);
                // Removing an item from the observable collection takes it off the screen with no
                // further call.
                f.Items.Remove(a);
                Assert.False(r.Shows("x1"));
            }
        }

        [Fact]
        public void C3_HoveringTheFocusedThemePeeksAtItsCard()
        {
            using (var r = OpenCards())
            {
                // Hovering the focused theme slides its card up from 322 to 280, and leaving
                // slides it back.
                UserInput.Hover(Item(r, "1"));
                r.Run(1);
                Assert.Equal(280, Slide(Card(r, "tempCard")).Y);
                UserInput.Leave();
                r.Run(1);
                Assert.Equal(322, Slide(Card(r, "tempCard")).Y);
                // Hovering a theme that is not in front leaves the card where it is and only sets
                // that item's shadow opacity to 0.7.
                UserInput.Hover(Item(r, "2"));
                r.Run(1);
                Assert.Equal(322, Slide(Card(r, "tempCard")).Y);
                Assert.Equal(0.7, ((DropShadowEffect)Item(r, "2").Effect).Opacity);
            }
        }

        [Fact]
        public void C4_ClickingTheFocusedThemeOpensOneOfItsCards()
        {
            using (var r = OpenCards())
            {
                // The first click turns theme 3 to the front and the second opens a card: one card
                // request with the theme id, then that card's XAML.
                r.Click("3");
                r.Click("3", then: 4);
                Assert.Single(r.Sent("func=card&data=3"));
                Assert.Single(r.Sent("/books/cards/c0301.xaml"));
                // This card shows return and next buttons but no flip button, unlike the card of
                // theme 1 in C5.
                Assert.True(r.Shows("汽车") && r.Shows("返回") && r.Shows("下一张") && !r.Shows("翻转"));
                Assert.True(LiveCards_Item.Opened);
                // While a card is open the card canvas is at full scale and the carousel fades to
                // 0.3; a click on another theme does not move the focus.
                Assert.Equal(1, LvScale(r));
                Assert.Equal(0.3, Fly(r).Opacity, 3);
                r.Click("4");
                Assert.Same(Item(r, "3"), Fly(r).FocusedItem);
            }
        }

        [Fact]
        public void C4_ACardTheServerHasNoXamlForShowsOnlyItsButtons()
        {
            string dir = Reader.CopyData();
            // Deleting the XAML from a copied data folder makes that one request fail; finally
            // removes the copy whatever the outcome.
            File.Delete(Path.Combine(dir, "books", "cards", "c0301.xaml"));
            try
            {
                using (var r = OpenCards(dir))
                {
                    r.Click("3");
                    r.Click("3", then: 4);
                    // The XAML is still asked for once, and the return button still closes the
                    // card.
                    Assert.Single(r.Sent("/books/cards/c0301.xaml"));
                    Assert.True(r.Shows("返回") && r.Shows("下一张") && !r.Shows("汽车"));
                    r.Click("返回");
                    Assert.False(LiveCards_Item.Opened || r.Shows("返回"));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void C5_FlipTurnsATwoFacedCardOverAndBack()
        {
            using (var r = OpenCards())
            {
                // Theme 1 is already in front, so one click opens its card; that card's XAML name
                // ends in an underscore, and the card shows the flip button.
                r.Click("1", then: 4);
                Assert.Single(r.Sent("/books/cards/c0101_.xaml"));
                Assert.True(r.Shows("苹果") && r.Shows("翻转"));
                r.Click("翻转", then: 4);
                // After a flip the other face's text replaces the first, Face turns false, the
                // back picture is requested and the flip scale ends at 1.
                Assert.True(r.Shows("apple") && !r.Shows("苹果"));
                Assert.False(Card(r, "tempCard").Face);
                Assert.NotEmpty(r.Sent("/books/card01_.png"));
                Assert.Equal(1, ((ScaleTransform)((TransformGroup)Card(r, "tempCard").RenderTransform).Children[1]).ScaleX);
                r.Click("翻转", then: 4);
                Assert.True(r.Shows("苹果") && !r.Shows("apple"));
            }
        }

        [Fact]
        public void C6_NextBringsTheThemesNextCardAndHidesTheOldOne()
        {
            using (var r = OpenCards())
            {
                r.Click("1", then: 4);
                r.Click("下一张", then: 4);
                // Each card, the first included, costs one request with the theme id, so the first
                // next makes two.
                Assert.Equal(2, r.Sent("func=card&data=1").Length);
                Assert.True(r.Shows("香蕉") && !r.Shows("苹果"));
                // The new card arrives in tempCard2 at X 0; a second next goes back to the first
                // card.
                Assert.Equal(0, Slide(Card(r, "tempCard2")).X);
                r.Click("下一张", then: 4);
                Assert.True(r.Shows("苹果") && !r.Shows("香蕉"));
                // Paging twice still leaves a single return button in the whole tree, not one per
                // card shown.
                Assert.Single(Tree.FindAll("返回"));
            }
        }

        [Fact]
        public void C7_ReturnPutsTheCardAwayAndFreesTheCarousel()
        {
            using (var r = OpenCards())
            {
                r.Click("1", then: 4);
                r.Click("下一张", then: 4);
                r.Click("返回");
                // Return closes the card and hides its buttons and text, then undoes what opening
                // did: scale 0.295, carousel opacity 1, tempCard2 back down at 322.
                Assert.False(LiveCards_Item.Opened || r.Shows("返回") || r.Shows("香蕉"));
                Assert.Equal(0.295, LvScale(r), 3);
                Assert.Equal(1, Fly(r).Opacity, 3);
                Assert.Equal(322, Slide(Card(r, "tempCard2")).Y);
                // The carousel takes clicks again, and theme 1 opens its first card anew.
                r.Click("1", then: 4);
                Assert.True(r.Shows("苹果") && LiveCards_Item.Opened);
            }
        }

        [Fact]
        public void C8_CloseItemLeavesToTheShelfAndReportsLongVisits()
        {
            using (var r = OpenCards())
            {
                // Of the two clicks on the close item, the first turns it to the front and the
                // second uses it, leaving for the shelf.
                r.Click("0");
                r.Click("0", then: 5);
                Assert.False(r.Shows("livecard"));
                Assert.Equal(1, r.Find("bookrack").Opacity);
                // A visit this short sends no time report.
                Assert.Empty(r.Sent("func=time_cards"));

                // A single click on cover 4 reopens the carousel here; the themes are not
                // requested again, and item 1 is back in front.
                r.Click("imgCover#4", then: 6);
                Assert.Single(r.Sent("func=cards"));
                Assert.True(AtFront(Item(r, "1")));
                LiveCards lc = (LiveCards)r.Find("livecard");
                // Setting the private opening time three minutes back makes the visit long, and
                // closing then reports data=3, the minutes spent.
                typeof(LiveCards).GetField("CardOpeningTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lc, DateTime.Now.AddMinutes(-3));
                r.Click("0");
                r.Click("0");
                Assert.Single(r.Sent("func=time_cards&data=3"));
                Assert.False(r.Shows("livecard"));
            }
        }
    }
}
