/*
 * Runs an animated two-page book. After an opening animation it requests the book's page list as
 * XML, builds one page control per entry into pages, and serves that list to animbook through
 * GetItem and GetCount. Navigation works through GetPage: jumps, story and character lookups, the
 * contents button and closing each set GotoPage to a list index, and Book_PageTurned then turns
 * one sheet per call until that entry is open. Jump requests are queued in strData and nMessage
 * for a 50 ms timer, while a 500 ms timer fetches related stories a few seconds after each turn.
 * Toolbar clicks are dispatched on each image's Tag string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.IO;
using System.Xml;
using System.Windows.Threading;
using System.Windows.Browser;

namespace Butterfly
{
    public partial class LiveBook : UserControl, SLSolrerexControls.IDataProvider
    {
        /// <summary>
        /// Book_OpenCompleted is raised after the opening animation finishes, just before the book
        /// data is requested. Book_CloseBegin is raised when the closing animation starts, after
        /// SaveUserInfo has run.
        /// </summary>
        public event RoutedEventHandler Book_OpenCompleted;
        public event RoutedEventHandler Book_CloseBegin;

        /// <summary>
        /// A single cubic ease-out shared by every storyboard built here, so opening, closing,
        /// toolbar, bookmark and pane animations all slow down the same way.
        /// </summary>
        IEasingFunction AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };

        /// <summary>
        /// The book name is sent as func in the book and timing requests and compared against fixed
        /// names to choose per-book behaviour. CreateBook sets it before OpenBook runs.
        /// </summary>
        string strBookName;
        /// <summary>
        /// This field serves as the data parameter of the book request and also as the 1-based page
        /// number that DispatchMessage reads. Queuing a jump therefore overwrites the last request
        /// parameter.
        /// </summary>
        string strData;
        /// <summary>
        /// GotoPage is the target list index of a pending multi-sheet turn. -2 means idle and -1
        /// means rewinding to the cover before closing. Any other value is the list entry that
        /// Book_PageTurned keeps turning toward.
        /// </summary>
        int GotoPage;
        /// <summary>
        /// Holds every page control in book order; list index i is what animbook receives from
        /// GetItem, and each page's PageIndex is set to its list position when it is added.
        /// </summary>
        List<IPage> pages;
        /// <summary>
        /// True while auto-play runs. It is cleared by the stop, exit, contents and arrow buttons,
        /// by Book_PageTurning when the play button shows its stop state, and when the last page
        /// finishes.
        /// </summary>
        bool bPlaying;

        /// <summary>
        /// The play button's image pair: entry 0 while playback runs and entry 1 while idle. The
        /// play button is always stkToolBar child 5.
        /// </summary>
        BitmapImage[] btnPlays;
        /// <summary>
        /// This is the cover that SetBookCover creates. CreatePage reuses it for a type-1 entry, so
        /// the cover shown before loading is the same control after loading.
        /// </summary>
        LivePage_Cover pgCover;

        /// <summary>
        /// Part of the IDataProvider contract that animbook uses after SetData(this). The index is
        /// a list index and is not range-checked here.
        /// </summary>
        public object GetItem(int index)
        {
            return pages[index];
        }

        /// <summary>
        /// Returns the live list size, so entries that GotoPage_Char or OnGoto_Story append count
        /// as soon as animbook asks again.
        /// </summary>
        public int GetCount()
        {
            return pages.Count;
        }

        /// <summary>
        /// Builds the fixed UI pieces: the timers, the play-button bitmaps, the draggable floating
        /// character pane with its title bar and exit control, and the bookmark, layer and fore
        /// images. No book data is loaded here; CreateBook starts that.
        /// </summary>
        public LiveBook()
        {
            InitializeComponent();
            // The previous page indices start at -1. Book_PageTurned needs both previous indices
            // above zero, so the first turn never marks character pages as visited.
            nLastTickCount = Environment.TickCount;
            nLastLeftPage = -1;
            nLastRightPage = -1;
            nShowTestActive = 0;
            pages = new List<IPage>();
            GotoPage = -2;
            bPlaying = false;
            strData = "";
            nMessage = 0;
            // The 50 ms timer is created stopped. It starts only when a jump is queued, and
            // DispatchMessage stops it again after handling message 1.
            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);//50毫秒
            dispTimer.Tick += new EventHandler(DispatchMessage);
            // The 500 ms timer runs for the control's whole lifetime and drives the delayed
            // related-story request in DispatchMessage2.
            dispTimer2 = new DispatcherTimer();
            dispTimer2.Interval = new TimeSpan(0, 0, 0, 0, 500);//500毫秒
            dispTimer2.Tick += new EventHandler(DispatchMessage2);
            dispTimer2.Start();
            btnPlays = new BitmapImage[2] { new BitmapImage(new Uri(App.LocalUrl + "/books/btn00.png")),//暂时播放
                                            new BitmapImage(new Uri(App.LocalUrl + "/books/btn06.png"))};//播放
            // Both play bitmaps share the retry handler, which matches the failing sender against
            // the btnPlays entries.
            btnPlays[0].ImageFailed += new EventHandler< ExceptionRoutedEventArgs >(ImageLoad_Failed);
            btnPlays[1].ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageLoad_Failed);

            // Entry 0 is the normal icon of the new-text button; entry 1 is shown while
            // App.bToNewChar is set.
            imgNewChars = new BitmapImage[2];
            imgNewChars[0] = new BitmapImage(new Uri(App.LocalUrl + "/books/newtext.png"));
            imgNewChars[1] = new BitmapImage(new Uri(App.LocalUrl + "/books/newtext1.png"));

            ctlNewText.Source = imgNewChars[0];

            // When the test view reports closing, ShowTestWindow(false) reverses the cross-fade
            // and brings the book back.
            lvTest.Test_Close += new EventHandler(OnTest_Close);
            pgCover = null;

            BookOpeningTime = DateTime.Now;

            bTbarDrag = false;
            ptTBar =  new Point(0d, 0d);
            
            // A separate character page serves as the floating pane. It is 252 px high, clipped to
            // 360 by 250, has stroke scaling turned off, and sits inside bdXChar; OnViewNewChar
            // changes its character and shows it.
            cvsChar = new LivePage_Char('大');
            cvsChar.LayoutRoot.Background  = new SolidColorBrush(Colors.White);
            cvsChar.Height = 252;
            cvsChar.strokctrl.bCanScale = false;
            cvsChar.Clip = new RectangleGeometry { Rect = new Rect(0, 0, 360, 250) };
            bdXChar.Height = 252d;
            bdXChar.Width = 362d;
            bdXChar.Child = cvsChar;

            // A 360 by 22 bar laid over the top of the pane acts as its drag handle. The three
            // TBar handlers move bdXChar by changing its margin.
            Canvas cvsTBar;
            cvsTBar = new Canvas();
            cvsTBar.Background = new SolidColorBrush(Color.FromArgb(255, 64, 128, 255)); ;
            cvsTBar.Width = 360d;
            cvsTBar.Height = 22d;
            cvsTBar.HorizontalAlignment = HorizontalAlignment.Right;
            cvsTBar.VerticalAlignment = VerticalAlignment.Top;
            
            cvsTBar.MouseMove += TBar_MouseMove;
            cvsTBar.MouseLeftButtonDown += TBar_MouseDown;
            cvsTBar.MouseLeftButtonUp += TBar_MouseUp;

            // The exit control is scaled to 85 percent and pushed 339 px from the bar's left edge,
            // near the right end of the 360 px bar. Clicking it only collapses the pane.
            ExitCtrl ec;
            ec = new ExitCtrl();
            ScaleTransform st = new ScaleTransform();
            st.ScaleX = 0.85;
            st.ScaleY = 0.85;
            ec.RenderTransform = st;
            ec.Margin = new System.Windows.Thickness(339, 1.000, 4.000, 4.000);
            ec.MouseLeftButtonDown += new MouseButtonEventHandler(Hide_XCharPane);
            cvsTBar.Children.Add(ec);

            // The bar is added after the character page's own content, so it is drawn on top of
            // that content.
            cvsChar.LayoutRoot.Children.Add(cvsTBar);
            
            // The bookmark, the page-edge layers and the fore images all load from the local base
            // URL. Of these, only the fore images get the retry handler.
            imgBookMark.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/bookmark.png"));
            layerRight.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/layer_r.png"));
            layerLeft.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/layer_l.png"));

            // forel01 is the default fore pair; SetBookForel replaces it with a book-specific
            // pair.
            forelLeft.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/forel01_l.png"));
            forelRight.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/forel01_r.png"));
            forelLeft.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageLoad_Failed);
            forelRight.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageLoad_Failed);
        }

        /// <summary>
        /// Retries a failed image by assigning a new BitmapImage with the same URL. The fore images
        /// and the play bitmaps are matched directly. Anything else is treated as a toolbar bitmap,
        /// whose URL is rebuilt from its child index the same way OnBookLoaded built it; for
        /// example, child 2 reloads btn03.png.
        /// </summary>
        private void ImageLoad_Failed(object sender, EventArgs e)
        {
            // For the fore images the sender is the Image element itself, so it compares directly
            // and its Source is replaced.
            if (sender.Equals(forelLeft))
            {
                forelLeft.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/forel01_l.png"));
            }
            else if (sender.Equals(forelRight))
            {
                forelRight.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/forel01_r.png"));
            }
            else if (sender.Equals(btnPlays[0]))
            {
                btnPlays[0] = new BitmapImage(new Uri(App.LocalUrl + "/books/btn00.png")); //暂时播放
            }
            else if (sender.Equals(btnPlays[1]))
            {
                btnPlays[1] = new BitmapImage(new Uri(App.LocalUrl + "/books/btn06.png")); //播放
            }
            else
            {
                for (int ix = 0, m = stkToolBar.Children.Count; ix < m; ix++)
                {
                    if (stkToolBar.Children[ix].GetType() == typeof(Image))
                    {
                        Image img;
                        img = (Image)stkToolBar.Children[ix];
                        // Only the toolbar image whose current source is the failing bitmap is
                        // reloaded; other images in the stack are left as they are.
                        if (img.Source.Equals(sender))
                        {
                            img.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/btn0" + (ix+1).ToString() + ".png"));
                        }
                    }
                }

            }
        }

        /// <summary>
        /// This only hides the pane. OnViewNewChar rebuilds it and shows it again.
        /// </summary>
        void Hide_XCharPane(object sender, MouseButtonEventArgs e)
        {
            bdXChar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Drag state of the pane's title bar. bTbarDrag is true between mouse down and mouse up,
        /// and ptTBar holds the last pointer position relative to LayoutRoot.
        /// </summary>
        private bool bTbarDrag;
        private Point ptTBar;
        /// <summary>
        /// Moves the pane by the pointer's change since the last event. For example, a move from
        /// (100,50) to (110,45) adds 10 to the left margin and -5 to the top margin; the right and
        /// bottom margins are reset to 0.
        /// </summary>
        private void TBar_MouseMove(object sender, MouseEventArgs e)
        {
            if (!bTbarDrag) return;
            if (sender.GetType() == typeof(Canvas))
            {
                if (e != null)
                {
                    Point p = e.GetPosition(LayoutRoot);
                    // Zero-length moves leave the margin untouched, but ptTBar is still updated.
                    if (ptTBar.X != p.X || ptTBar.Y != p.Y)
                        bdXChar.Margin = new Thickness(
                            bdXChar.Margin.Left + (p.X - ptTBar.X), 
                            bdXChar.Margin.Top + (p.Y - ptTBar.Y), 0, 0);
                    ptTBar = p;
                }
            }
        }

        /// <summary>
        /// Capturing the mouse on the bar keeps move and up events arriving at it even when a fast
        /// drag leaves the bar.
        /// </summary>
        private void TBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender.GetType() == typeof(Canvas)) && (e != null))
            {
                Canvas cvs = (Canvas)sender;
                cvs.CaptureMouse();
                bTbarDrag = true;
                ptTBar = e.GetPosition(LayoutRoot);
            }
        }

        /// <summary>
        /// Releasing capture and clearing the flag ends the drag; later moves are then ignored by
        /// the bTbarDrag check.
        /// </summary>
        private void TBar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                Canvas cvs = (Canvas)sender;
                cvs.ReleaseMouseCapture();
                bTbarDrag = false;
            }
        }
        /// <summary>
        /// The pending message for DispatchMessage: 1 means jump to the page number in strData, and
        /// 0 means nothing is pending.
        /// </summary>
        int nMessage;
        DispatcherTimer dispTimer;
        /// <summary>
        /// Runs on the 50 ms timer after a jump is queued. It converts the 1-based page number in
        /// strData into a list index and cancels the jump if that entry is already open. Far
        /// targets are first brought closer by setting the sheet directly, then one animated turn
        /// starts, and Book_PageTurned continues the turns until GotoPage is reached.
        /// </summary>
        private void DispatchMessage(object sender, EventArgs e)
        {
            switch (nMessage)
            {
                case 1:
                    dispTimer.Stop();
                    nMessage = 0;
                    // nt counts the leading unnumbered entries. The loop stops at the first entry
                    // whose PageType is above 16, except that a type-33 entry at index 1 is still
                    // counted as leading.
                    int nt = 0, i;
                    for (i = 0; i < pages.Count; i++)
                    { 
                        if (pages[i].PageType > 16 && (i != 1 || pages[i].PageType != 33))
                        {
                            break;
                        }
                        nt++;
                    }
                    // Example: with a cover and a list as the first two entries, nt is 2, and page
                    // number 5 maps to list index 2 + 5 - 1 = 6. strData must hold an integer
                    // here, or Convert.ToInt32 throws.
                    GotoPage = nt + Convert.ToInt32(strData) - 1;
                    // Numbers beyond the end are clamped to the last entry, so a page number that
                    // is too large opens the last page.
                    if (GotoPage >= pages.Count) GotoPage = pages.Count - 1;
                    // Sheet s shows list indices 2s-1 (left) and 2s (right). If the target is one
                    // of these two, it is on the open spread, so the jump is cancelled by resetting
                    // GotoPage to the idle value -2, and the sheet is shown again in case the
                    // target was just appended.
                    if ((GotoPage == animbook.CurrentSheetIndex * 2) ||
                        (GotoPage + 1 == animbook.CurrentSheetIndex * 2))
                    {
                        GotoPage = -2;
                        animbook.CurrentSheetIndex = animbook.CurrentSheetIndex;
                    }
                    else
                    {
                        // Targets more than five entries away are reached by setting the sheet
                        // straight to a nearby one, which leaves one animated turn. Example: on
                        // sheet 1 with GotoPage 20, 20 - 2 = 18 > 5, so the sheet becomes 9,
                        // showing entries 17 and 18, and one forward turn opens 19 and 20.
                        if (GotoPage - animbook.CurrentSheetIndex * 2 > 5)
                            animbook.CurrentSheetIndex = (GotoPage - 2) / 2;
                        else if (animbook.CurrentSheetIndex * 2 - GotoPage > 5)
                            animbook.CurrentSheetIndex = (GotoPage + 4) / 2;

                        // The turn takes 800 ms from sheet 1 and gets shorter as the sheet index
                        // grows; with integer division it is 800 - 800 * 8 / 9 = 89 ms from sheet
                        // 9. Math.Max keeps the divisor at 1 on the cover, where the forward turn
                        // takes 1600 ms.
                        if (GotoPage > animbook.CurrentSheetIndex * 2)
                            animbook.AnimateToNextPage
                            (800 - 800 * (animbook.CurrentSheetIndex - 1) / Math.Max(1, animbook.CurrentSheetIndex));
                        else if (GotoPage < animbook.CurrentSheetIndex * 2 - 1)
                            animbook.AnimateToPreviousPage
                            (800 - 800 * (animbook.CurrentSheetIndex - 1) / animbook.CurrentSheetIndex);
                    }
                    break;
                default:
                    break;
            }
            nMessage = 0;
        }
        /// <summary>
        /// Counts ticks of the 500 ms timer since the last settled turn. Book_PageTurned resets it
        /// to 0, and the story request fires once when it reaches 5, between 2.5 and 3 seconds
        /// later. The counter keeps rising afterwards, so the request is not repeated for the same
        /// spread.
        /// </summary>
        int nToGetStory ;
        DispatcherTimer dispTimer2;
        /// <summary>
        /// For the listed book names, this collects an identifier for each open page: PageId for
        /// story-text and poem pages, and the character's UTF-16 code in lowercase hexadecimal for
        /// character pages. It then asks the server for related stories, and RelStory_ReadCompleted
        /// fills ctlStory from the reply.
        /// </summary>
        private void DispatchMessage2(object sender, EventArgs e)
        {
            if (nToGetStory == 5)
            {
                // These are the 1-based positions of the open spread, so subtracting 1 gives list
                // entries. Position 0 on the cover sheet fails the range test and adds nothing.
                int[] i = new int[2] {animbook.CurrentSheetIndex * 2, animbook.CurrentSheetIndex * 2 + 1};
                if (strBookName == "poem" || strBookName == "3CP" || strBookName == "QZW" || strBookName == "DZG" 
                    || strBookName == "literacy")
                {
                    string s;
                    s = "";
                    for (int j = 0; j < 2; j++)
                    {
                        // The separator is added only after a first entry, so a right item
                        // whose left page gave none is sent alone, e.g. "literacy;;5927".
                        if (s.Length > 0) s += ";";
                        if (i[j] > 0 && i[j] <= pages.Count)
                        {
                            if (pages[i[j] - 1].GetType() == typeof(LivePage_3CP))
                            {
                                LivePage_3CP lt;
                                lt = (LivePage_3CP)pages[i[j] - 1];
                                s += lt.PageId;
                            }
                            else if (pages[i[j] - 1].GetType() == typeof(LivePage_Poem))
                            {
                                LivePage_Poem lt;
                                lt = (LivePage_Poem)pages[i[j] - 1];
                                s += lt.PageId;
                            }
                            else if (pages[i[j] - 1].GetType() == typeof(LivePage_Char))
                            {
                                LivePage_Char lt;
                                lt = (LivePage_Char)pages[i[j] - 1];
                                s += Convert.ToString(Convert.ToInt32(lt.cXChar), 16);
                            }
                        }
                    }
                    // Nothing is sent when neither open page produced an identifier, for example
                    // on a spread of plain pages.
                    if (s.Length > 0)
                    {
                        WebClient wc = new WebClient();
                        wc.OpenReadCompleted += new OpenReadCompletedEventHandler(RelStory_ReadCompleted);
                        wc.OpenReadAsync(new Uri(App.HttpUrl + @"/asisvc/butterfly.srf?func=relstory&data="+strBookName + ";;" + s));
                    }
                }
            }
            nToGetStory++;
        }
        /// <summary>
        /// Builds one page control from a page element. A typed page needs pt as its first
        /// attribute, and its number picks the class; any other number, a missing pt or no
        /// attributes at all gives a plain LivePage. The page then parses the rest through Create,
        /// gets book-specific handlers by book name, and always gets Page_PlayEnded so auto-play
        /// can chain.
        /// </summary>
        private IPage CreatePage(XmlReader xmlread)
        {
            bool b;
            b = xmlread.MoveToFirstAttribute();
            IPage ip = null; 
            if (b)
            {
                if (xmlread.Name == "pt")
                {
                    int pt;
                    pt = Convert.ToInt32(xmlread.Value);
                    // Type 1 reuses pgCover when SetBookCover has made one, so the cover already
                    // on screen receives the loaded content instead of being replaced.
                    if (pt == 1)
                    {
                        if (pgCover != null)
                        {
                            ip = pgCover;
                        }
                        else
                        { 
                            ip = new LivePage_Cover();
                            ip.PageType = pt;
                        }
                    }
                    else if (pt == 2)
                    {
                        // List pages report commands through ListCmd, which handles jump and test
                        // requests.
                        LivePage_List lp_list = new LivePage_List();
                        ip = lp_list;
                        ip.PageType = pt;
                        lp_list.Page_ListCmd += new LivePage_List.ListCmdEventHandler(ListCmd);
                    }
                    else if (pt == 20)
                    {
                        LivePage_Poem lp_poem = new LivePage_Poem();
                        // Poem and story-text pages raise ViewNewChar, which opens the floating
                        // character pane through OnViewNewChar.
                        lp_poem.ViewNewChar += new EventHandler(OnViewNewChar);
                        ip = lp_poem;
                        ip.PageType = pt;
                    }
                    else if (pt == 24)
                    {
                        LivePage_Cognize lp_cogn = new LivePage_Cognize();
                        ip = lp_cogn;
                        ip.PageType = pt;
                    }
                    else if (pt == 33)
                    {
                        LivePage_3CP lp_3cp = new LivePage_3CP();
                        lp_3cp.ViewNewChar += new EventHandler(OnViewNewChar);
                        ip = lp_3cp;
                        ip.PageType = pt;
                    }
                    else if (pt == 34)
                    {
                        LivePage_Letter lp_x = new LivePage_Letter();
                        ip = lp_x;
                        ip.PageType = pt;
                    }
                    else if (pt == 36)
                    {
                        LivePage_Word lp_x = new LivePage_Word();
                        ip = lp_x;
                        ip.PageType = pt;
                    }
                    else if (pt == 64)
                    {
                        LivePage_Song lp_x = new LivePage_Song();
                        ip = lp_x;
                        ip.PageType = pt;
                    }
                    else if (pt == 65)
                    {
                        LivePage_Num lp_x = new LivePage_Num();
                        ip = lp_x;
                        ip.PageType = pt;
                    }
                    else if (pt == 66)
                    {
                        LivePage_PY lp_x = new LivePage_PY();
                        ip = lp_x;
                        ip.PageType = pt;
                    }
                }
            }
            if(ip == null)
            {
                ip = new LivePage();
            }
            // Create receives the reader wherever the pt check left it, which is the first
            // attribute when there is one. How far Create reads decides what the loop in
            // Book_ReadCompleted sees next.
            ip.Create(xmlread);
            // In the poem and lunyu books, a plain page whose second root child is a Canvas has
            // that canvas's radio buttons wired to OnListTypeChange, which reloads the book in the
            // chosen order.
            if ((strBookName == "poem" || strBookName == "lunyu")
                && ip.GetType() == typeof(LivePage))
            {
                LivePage lp;
                lp = (LivePage)ip;
                if (lp.LayoutRoot.Children.Count > 1 &&
                    lp.LayoutRoot.Children[1].GetType() == typeof(Canvas))
                {
                    Canvas cvs;
                    cvs = (Canvas)lp.LayoutRoot.Children[1]; 
                    for (int i = 0; i < cvs.Children.Count; i++)
                    {
                        if (cvs.Children[i].GetType() == typeof(RadioButton))
                        {
                            RadioButton rb = (RadioButton)cvs.Children[i];
                            rb.Checked += new RoutedEventHandler(OnListTypeChange);
                        }
                    }
                }
            }
            else if (strBookName == "literacy" && ip.GetType() == typeof(LivePage))
            {
                LivePage lp;
                lp = (LivePage)ip;
                if (lp.LayoutRoot.Children.Count > 1 &&
                    lp.LayoutRoot.Children[1].GetType() == typeof(Canvas))
                {
                    Canvas cvs;
                    cvs = (Canvas)lp.LayoutRoot.Children[1];
                    for (int i = 0; i < cvs.Children.Count; i++)
                    {
                        if (cvs.Children[i].GetType() == typeof(CheckBox))
                        {
                            CheckBox cb = (CheckBox)cvs.Children[i];
                            cb.Click += new RoutedEventHandler(OnLiteracePicViewChange);
                        }
                    }
                }
            }
            ip.Page_PlayEnded += new RoutedEventHandler(Page_PlayEnded);
            return ip;
        }

        /// <summary>
        /// Unchecked sets the flag to false; checked or indeterminate (null) sets it to true.
        /// </summary>
        private void OnLiteracePicViewChange(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(CheckBox))
            {
                CheckBox cb;
                cb = (CheckBox)sender;
                if (cb.IsChecked.HasValue && cb.IsChecked.Value == false)
                    App.bViewLiteracyPic = false;
                else
                    App.bViewLiteracyPic = true;
            }
        }
        /// <summary>
        /// Maps the chosen radio button's caption to a data code and reloads the whole book with
        /// it. In poem, one caption gives 0 and every other caption gives 1. In lunyu, four
        /// captions give 0 to 3, and any other caption leaves strData unchanged. Book_ReadCompleted
        /// then rebuilds pages on the current sheet.
        /// </summary>
        private void OnListTypeChange(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(RadioButton))
            {
                RadioButton rb;
                rb = (RadioButton)sender;
                if (strBookName == "poem")
                {
                    if (rb.Content.ToString() == "按难易程度排序")
                    {
                        strData = "0";
                    }
                    else
                    {
                        strData = "1";
                    }
                }
                else if (strBookName == "lunyu")
                {
                    if (rb.Content.ToString() == "论语十则(易)")
                    {
                        strData = "0";
                    }
                    else if (rb.Content.ToString() == "论语一百则(中)")
                    {
                        strData = "1";
                    }
                    else if (rb.Content.ToString() == "论语二百则(较难)")
                    {
                        strData = "2";
                    }
                    else if (rb.Content.ToString() == "论语全集(难)")
                    {
                        strData = "3";
                    }
                }
                WebClient wc = new WebClient();
                wc.OpenReadCompleted += new OpenReadCompletedEventHandler(Book_ReadCompleted);
                wc.OpenReadAsync(new Uri(App.HttpUrl +
                @"/asisvc/butterfly.srf?uid=" + App.UserId + "&func=" + strBookName + "&data=" + strData));
            }
        }
        /// <summary>
        /// Rebuilds pages from a book XML reply. The bookmark is hidden and reset before parsing,
        /// and the sheet index is saved so the reader stays on the same sheet after SetData. The
        /// toolbar is shown whether or not the request failed.
        /// </summary>
        private void Book_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            imgBookMark.Visibility = Visibility.Collapsed;
            imgBookMark.Tag = 0;
            int nLastSheetIndex;
            nLastSheetIndex = animbook.CurrentSheetIndex;
            // Because the list is cleared first, a failed or empty reply leaves pages empty.
            pages.Clear();
            LivePage_List.bFirstListPage = true;
            if (e.Error == null)
            {
                int nPgCnt = 0;
                Stream str = e.Result;
                if (str.Length > 0)
                {
                    XmlReader xmlread = XmlReader.Create(str);
                    while (xmlread.Read())
                    {
                        switch (xmlread.NodeType)
                        {
                            case XmlNodeType.Element:
                                // The root xml element may carry a bookmark attribute. A positive
                                // integer there becomes the Tag and shows the bookmark; zero,
                                // negative or non-numeric values leave it hidden with Tag 0.
                                if (xmlread.Name == "xml")
                                {
                                    bool bxml = xmlread.MoveToFirstAttribute();
                                    while (bxml)
                                    {
                                        if (xmlread.Name == "bookmark")
                                        {
                                            if (App.IsInt(xmlread.Value))
                                            {
                                                int imark;
                                                imark = System.Convert.ToInt32(xmlread.Value);
                                                if (imark > 0)
                                                {
                                                    imgBookMark.Tag = imark;
                                                    imgBookMark.Visibility = Visibility.Visible;
                                                }
                                            }
                                            break;
                                        }
                                        bxml = xmlread.MoveToNextAttribute();
                                    }
                                }
                                else
                                while (xmlread.Name == "page" || xmlread.Name == "pages")
                                {
                                    if (xmlread.Name == "pages")
                                    {
                                        bool bsub = xmlread.MoveToFirstAttribute();
                                        while (bsub)
                                        {
                                            // Each non-blank character of the chars attribute
                                            // becomes its own character page of type 17. The ASCII
                                            // space, the full-width space, CR and LF are skipped.
                                            if (xmlread.Name == "chars")
                                            {
                                                string c;
                                                c = xmlread.Value;
                                                for (int i = 0; i < c.Length; i++)
                                                {
                                                    if (c[i] != ' ' && c[i] != '　' && 
                                                        c[i] != '\r' && c[i] != '\n')
                                                    {
                                                        LivePage_Char cx;
                                                        cx = new LivePage_Char(c[i]);
                                                        cx.Page_PlayEnded += new RoutedEventHandler(Page_PlayEnded);
                                                        cx.goto_char += new EventHandler(GotoPage_Char);
                                                        // PageIndex is the list position before Add. PageNum
                                                        // continues the same running count that typed pages
                                                        // use, so page numbers stay consecutive across both
                                                        // kinds.
                                                        cx.PageIndex = pages.Count;
                                                        nPgCnt++;
                                                        cx.PageNum = Convert.ToString(nPgCnt);
                                                        cx.PageType = 17;
                                                        pages.Add(cx);
                                                    }
                                                }
                                                break;
                                            }
                                            bsub = xmlread.MoveToNextAttribute();
                                        }
                                    }
                                    else
                                    if (xmlread.Name == "page")
                                    {
                                        IPage p = CreatePage(xmlread);
                                        if (p != null)
                                        {
                                            p.PageIndex = pages.Count;
                                            // Only types 16 and above get a page number. The cover
                                            // (1) and the list (2) stay unnumbered, so the first
                                            // numbered page is 1.
                                            if (p.PageType >= 16)
                                            {
                                                nPgCnt++;
                                                p.PageNum = nPgCnt.ToString();
                                            }
                                            pages.Add(p);
                                        }
                                        // Create may have read past its own element onto the next
                                        // one. Continuing re-tests that element's name here,
                                        // instead of letting the outer Read step over it.
                                        if (xmlread.NodeType == XmlNodeType.Element) continue;
                                    }
                                    break;
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    xmlread.Close();
                    // SetData is called only after a successful parse. Restoring the saved sheet
                    // index keeps the reader on the sheet they had open before a reload.
                    animbook.SetData(this);
                    animbook.CurrentSheetIndex = nLastSheetIndex;
                }
                str.Close();
            }
            ShowToolBar(true);
        }
        /// <summary>
        /// 设置图书封面图片
        /// </summary>
        public void SetBookCover(ImageSource imgSource)
        {
            pages.Clear();
            pgCover = new LivePage_Cover();
            pages.Add(pgCover);
            pgCover.SetImage(imgSource);
            animbook.SetData(this);
        }
        string strForelName;
        /// <summary>
        /// Loads forel{name}_l.png and forel{name}_r.png; for example, name 03 loads forel03_l.png.
        /// Nothing happens when the name is unchanged or when the HTTP and local base URLs are
        /// equal.
        /// </summary>
        public void SetBookForel(string forelName)
        {
            if (forelName != strForelName && App.HttpUrl != App.LocalUrl)
            {
                strForelName = forelName;
                forelLeft.Source = new BitmapImage(new Uri(App.LocalUrl + 
                    @"/books/forel" + strForelName+"_l.png"));
                forelRight.Source = new BitmapImage(new Uri(App.LocalUrl +
                    @"/books/forel" + strForelName + "_r.png"));
            }
        }
        /// <summary>
        /// Entry point for showing a book. It binds this control as animbook's data source, stores
        /// the name used by later requests, and starts the opening animation, whose completion
        /// requests the data.
        /// </summary>
        public void CreateBook(string bookname)
        {
            animbook.SetData(this);
            strBookName = bookname;
            OpenBook();
        }
        /// <summary>
        /// Resets the reading-time clock and the static visited-character string, then makes the
        /// control visible. Both desktop halves rotate to face front while sliding 20 px back to
        /// rest over 2.5 s, and Open_Completed runs when all four animations end.
        /// </summary>
        private void OpenBook()
        {
            BookOpeningTime = DateTime.Now;
            this.Visibility = Visibility.Visible;
            LivePage_Char.s_strVisited = "";
            Storyboard storyboard = new Storyboard();
            storyboard.Completed += new EventHandler(Open_Completed);

            DoubleAnimation da_desktop;
            da_desktop = new DoubleAnimation();
            da_desktop.EasingFunction = AnimationFunction;
            da_desktop.Duration = TimeSpan.FromSeconds(2.5d);
            Storyboard.SetTarget(da_desktop, desktop.Projection);
            Storyboard.SetTargetProperty(da_desktop, new PropertyPath(PlaneProjection.RotationYProperty));
            da_desktop.To = 0d;

            DoubleAnimation da_desktop2;
            da_desktop2 = new DoubleAnimation();
            da_desktop2.EasingFunction = AnimationFunction;
            da_desktop2.Duration = TimeSpan.FromSeconds(2.5d);
            Storyboard.SetTarget(da_desktop2, desktop2.Projection);
            Storyboard.SetTargetProperty(da_desktop2, new PropertyPath(PlaneProjection.RotationYProperty));
            da_desktop2.To = 0d;

            DoubleAnimation da_desktop_margin;
            da_desktop_margin = new DoubleAnimation();
            da_desktop_margin.EasingFunction = AnimationFunction;
            da_desktop_margin.Duration = TimeSpan.FromSeconds(2.5d);
            Storyboard.SetTarget(da_desktop_margin, desktop.RenderTransform);
            Storyboard.SetTargetProperty(da_desktop_margin, new PropertyPath(TranslateTransform.XProperty));
            da_desktop_margin.From = 20d;
            da_desktop_margin.To = 0d;

            DoubleAnimation da_desktop2_margin;
            da_desktop2_margin = new DoubleAnimation();
            da_desktop2_margin.EasingFunction = AnimationFunction;
            da_desktop2_margin.Duration = TimeSpan.FromSeconds(2.5d);
            Storyboard.SetTarget(da_desktop2_margin, desktop2.RenderTransform);
            Storyboard.SetTargetProperty(da_desktop2_margin, new PropertyPath(TranslateTransform.XProperty));
            da_desktop2_margin.From = 20d;
            da_desktop2_margin.To = 0d;


            storyboard.Children.Add(da_desktop);
            storyboard.Children.Add(da_desktop2);
            storyboard.Children.Add(da_desktop_margin);
            storyboard.Children.Add(da_desktop2_margin);
            storyboard.Begin();
        }
        /// <summary>
        /// Slides the toolbar stack to X 0 to show it or to X -50 to hide it, over one second.
        /// stkToolBar's RenderTransform must be a TranslateTransform for the target to resolve.
        /// </summary>
        private void ShowToolBar(bool bshow)
        {
            Storyboard storyboard = new Storyboard();
            DoubleAnimation da;
            da = new DoubleAnimation();
            da.EasingFunction = AnimationFunction;
            da.Duration = TimeSpan.FromSeconds(1.0d);
            Storyboard.SetTarget(da, stkToolBar.RenderTransform);
            Storyboard.SetTargetProperty(da, new PropertyPath(TranslateTransform.XProperty));

            if (bshow) da.To = 0d; else da.To = -50d;
            storyboard.Children.Add(da);
            storyboard.Begin();
        }
        /// <summary>
        /// Shows the page-stack edge images beside the spread; books with fewer than 10 entries
        /// never show them. The left edge hides on the first two positions, and the right edge
        /// hides when rightpage is -1 or within the last two positions. Both edges shift left by 11
        /// * leftpage / count px, so left page 50 of 100 entries shifts them 5 px.
        /// </summary>
        private void InvalidateLayer(int leftpage, int rightpage)
        {
            int total;
            total = pages.Count;
            if (leftpage <= 2 || total < 10)
            {
                layerLeft.Visibility = Visibility.Collapsed;
            }
            else
                layerLeft.Visibility = Visibility.Visible;
            if (rightpage == -1 || rightpage >= total - 1 || total < 10)
            {
                layerRight.Visibility = Visibility.Collapsed;
            }
            else
                layerRight.Visibility = Visibility.Visible;

            if (total >= 10) 
            {
                int ix = 11 * leftpage / pages.Count;
                Canvas.SetLeft(layerLeft, -ix);
                Canvas.SetLeft(layerRight,-ix);
            }
        }

        /// <summary>
        /// Fills the related-story control from the reply. Each rs element's title, sid and pcnt
        /// become one entry, and the control is shown only when the reply had no error and was not
        /// empty. It is cleared first, so a failed request leaves it empty.
        /// </summary>
        private void RelStory_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            ctlStory.Clear();
            if (e.Error == null && e.Result.Length > 0)
            {
                XmlReader xmlread = XmlReader.Create(e.Result);
                while (xmlread.Read())
                {
                    switch (xmlread.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (xmlread.Name == "rs")
                            {
                                bool brs = xmlread.MoveToFirstAttribute();
                                string s = "";
                                string sid = "";
                                string pcnt = "";
                                string p = "";
                                while (brs)
                                {
                                    if (xmlread.Name == "title")
                                    {
                                        s = xmlread.Value;
                                    }
                                    else if (xmlread.Name == "sid")
                                    {
                                        sid = xmlread.Value;
                                    }
                                    else if (xmlread.Name == "pcnt")
                                    {
                                        pcnt = xmlread.Value;
                                    }
                                    else if (xmlread.Name == "pg")
                                    {
                                        p = xmlread.Value;
                                    }
                                    brs = xmlread.MoveToNextAttribute();
                                }
                                ctlStory.AddStory(s, sid, pcnt);
                            }
                            break;
                        default:
                            break;
                    }
                }
                ctlStory.Visibility = Visibility.Visible; 
            }
        }
        /// <summary>
        /// cvsChar is the character page inside the floating pane bdXChar. OnViewNewChar changes
        /// its character and rebuilds it.
        /// </summary>
        LivePage_Char cvsChar;
        /// <summary>
        /// Runs after each completed turn with the 1-based positions of the open spread. It records
        /// reading time and visited characters and places the bookmark. It then continues
        /// auto-play, or continues a pending GotoPage turn and returns early, or, once the turn is
        /// settled, restarts the story timer and decides whether the new-text button shows.
        /// </summary>
        private void Book_PageTurned(int leftPageIndex, int rightPageIndex)
        {
            BookAct(false, null);
            // The spread just left counts as visited only if it stayed open for more than 4
            // seconds and both of its positions were real pages. A spread flipped past in 1.5 s is
            // not recorded.
            if (Environment.TickCount - nLastTickCount > 4000
                && nLastLeftPage > 0 && nLastRightPage > 0
                && nLastLeftPage <= pages.Count && nLastRightPage <= pages.Count)
            {
                if (pages[nLastLeftPage - 1].GetType() == typeof(LivePage_Char))
                {
                    LivePage_Char lp;
                    lp = (LivePage_Char)pages[nLastLeftPage - 1];
                    LivePage_Char.UpdateVisitedInfo(lp.cXChar);
                }
                if (pages[nLastRightPage - 1].GetType() == typeof(LivePage_Char))
                {
                    LivePage_Char lp;
                    lp = (LivePage_Char)pages[nLastRightPage - 1];
                    LivePage_Char.UpdateVisitedInfo(lp.cXChar);
                }
            }
            nLastLeftPage = leftPageIndex;
            nLastRightPage = rightPageIndex;
            nLastTickCount = Environment.TickCount;
            InvalidateLayer(leftPageIndex, rightPageIndex);

            // Tag may hold an int or the string 0 that Close_Completed stores. Reading it through
            // ToString and App.IsInt handles both forms.
            if (imgBookMark.Tag != null && App.IsInt(imgBookMark.Tag.ToString()))
            {
                int nmark;
                nmark = Convert.ToInt32(imgBookMark.Tag.ToString());
                if (nmark > 0)
                {
                    // When the marked position is on the open spread, the bookmark hides.
                    // Otherwise it gets a lower Z index than animbook. It stays at X 0 when the
                    // mark lies at or after the left page, and moves left by its own width plus 4
                    // px when the mark lies before the spread.
                    if (nmark >= leftPageIndex && nmark <= rightPageIndex)
                    {
                        imgBookMark.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        imgBookMark.Visibility = Visibility.Visible;
                        Canvas.SetZIndex(imgBookMark, 5);
                        Canvas.SetZIndex(animbook, 6);
                    }
                    if (nmark >= leftPageIndex)
                    {
                        TranslateTransform tft;
                        tft = (TranslateTransform)imgBookMark.RenderTransform;
                        tft.X = 0;
                    }
                    else
                    {
                        TranslateTransform tft;
                        tft = (TranslateTransform)imgBookMark.RenderTransform;
                        tft.X = -imgBookMark.ActualWidth - 4;
                    }
                }
            }

            // During auto-play the new left page starts playing. In the story book, if the new
            // left page's PageId prefix (its first four characters) differs from the previous
            // spread's right page, a new story begins. Playback then waits 2 s and is skipped if
            // play was stopped meanwhile.
            if (bPlaying)
            {
                int nPause = 0;
                if (strBookName == "story")
                {
                    if (animbook.CurrentSheetIndex * 2 - 2 > 0 &&
                        pages[animbook.CurrentSheetIndex * 2 - 2].GetType() == typeof(LivePage_3CP) &&
                        pages[animbook.CurrentSheetIndex * 2 - 1].GetType() == typeof(LivePage_3CP))
                    {
                        LivePage_3CP lp1 = (LivePage_3CP)pages[animbook.CurrentSheetIndex * 2 - 2];
                        LivePage_3CP lp2 = (LivePage_3CP)pages[animbook.CurrentSheetIndex * 2 - 1];
                        if (lp1.PageId.Substring(0, 4) != lp2.PageId.Substring(0, 4))
                            nPause = 2000;
                    }
                }
                IPage page = pages[animbook.CurrentSheetIndex * 2 - 1];
                if (nPause > 0) App.After(nPause, delegate { if (bPlaying) page.PlayPage(); });
                else page.PlayPage();
            }
            else if(GotoPage != -2)
            {
                // CloseBook sets -1. Each turn back calls CloseBook again, which either turns once
                // more or, on the cover, runs the closing animation.
                if (GotoPage == -1)
                {
                    GotoPage = -2;
                    CloseBook();
                    return;
                }
                // Each further turn takes 1200 - 800 * (nt - 1) / nt ms, where nt is the distance
                // from the left entry to the target. That is 1200 ms when adjacent and 560 ms at
                // distance 5, approaching 400 ms over long runs.
                int nt;
                nt = Math.Abs(animbook.CurrentSheetIndex * 2 - 1 - GotoPage);
                if (nt == 0) nt = 1;
                // The book turns back while the target lies before the left entry and forward
                // while it lies after the right entry. Otherwise the target is open, and GotoPage
                // returns to idle.
                if (animbook.CurrentSheetIndex * 2 - 1 > GotoPage)
                {
                    animbook.AnimateToPreviousPage(1200 - 800 * (nt - 1) / nt);
                    return;
                }
                else if (animbook.CurrentSheetIndex * 2 < GotoPage)
                {
                    animbook.AnimateToNextPage(1200 - 800 * (nt - 1) / nt);
                    return;
                }
                else GotoPage = -2;
            }

            // From here on the spread is settled. The story counter restarts so that
            // DispatchMessage2 requests related stories for this spread, and any old story list is
            // hidden.
            int[] istemp = new int[2] { leftPageIndex, rightPageIndex };
            nToGetStory = 0;
            ctlStory.Visibility = Visibility.Collapsed;

            // New-text mode, set by NewText_MouseLeftButtonDown, lasts until the next settled
            // turn, when its icon returns to normal.
            if (App.bToNewChar)
            {
                App.bToNewChar = false;
                ctlNewText.Source = imgNewChars[0];
            }

            // The new-text button shows when either open page is a poem page, or a story-text page
            // whose PageName is neither story nor lunyu and whose PageId is not 9999.
            bool bnewtext = false;
            LivePage_3CP lp3cp;
            for (int ix = 0; ix < 2; ix++)
            {
                if (istemp[ix] > 0 && istemp[ix] <= pages.Count)
                {
                    if (pages[istemp[ix] - 1].GetType() == typeof(LivePage_3CP))
                    {
                        lp3cp = (LivePage_3CP)pages[istemp[ix] - 1];
                        if (lp3cp.PageName != "story" &&
                            lp3cp.PageName != "lunyu" && lp3cp.PageId != "9999")
                        {
                            bnewtext = true;
                            break;
                        }
                    }
                    if (pages[istemp[ix] - 1].GetType() == typeof(LivePage_Poem))
                    {
                        bnewtext = true;
                        break;
                    }
                }
            }
            if (bnewtext)
            {
                ctlNewText.Visibility = Visibility.Visible;
             }
            else
            {
                ctlNewText.Visibility = Visibility.Collapsed;
            }
        }
        int nLastTickCount;
        int nLastLeftPage;
        int nLastRightPage;
        DateTime BookOpeningTime;
        /// <summary>
        /// Reports reading time to the server. sender must be a boxed bool; true lowers the
        /// threshold from 5 to 2 minutes. Once the threshold is reached, the whole minutes (capped
        /// at 10) are sent and the clock restarts; for example, 7.5 minutes sends 7 and 14 minutes
        /// sends 10.
        /// </summary>
        private void BookAct(object sender, EventArgs e)
        {
            int ny=5;
            if ((bool)sender) ny = 2;
            TimeSpan ts = DateTime.Now - BookOpeningTime;
            if(ts.TotalMinutes >= ny)
            {
                if (ts.TotalMinutes > 10) ny = 10; else ny = (int)ts.TotalMinutes;
                // The request is sent without a completion handler, so no reply is read.
                WebClient wc = new WebClient();
                wc.OpenReadAsync(new Uri(App.HttpUrl +
                @"/asisvc/butterfly.srf?uid=" + App.UserId + "&func=time_" + strBookName + "&data=" + ny.ToString()));
                BookOpeningTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Runs before closing. The literacy book passes a zero character to UpdateVisitedInfo, and
        /// reading time is then reported with the 2-minute threshold.
        /// </summary>
        public void SaveUserInfo()
        {
            if (strBookName == "literacy")
                LivePage_Char.UpdateVisitedInfo((char)0);
            BookAct(true, null);
        }
        /// <summary>
        /// Closes in two phases. Away from the cover, it caps the sheet at 3, sets GotoPage to -1
        /// and turns back once; Book_PageTurned calls it again after each turn until sheet 0, and
        /// from sheet 3 those turns take 200, 300 and 600 ms. On the cover it saves, raises
        /// Book_CloseBegin, hides the toolbar and swings the desktop halves away over 2.5 s.
        /// </summary>
        private void CloseBook()
        {
            if (animbook.CurrentSheetIndex > 0)
            {
                if (animbook.CurrentSheetIndex > 3) animbook.CurrentSheetIndex = 3;
                GotoPage = -1;
                animbook.AnimateToPreviousPage(600 - 600 * (animbook.CurrentSheetIndex - 1) / animbook.CurrentSheetIndex);
            }
            else
            {
                SaveUserInfo();

                if (Book_CloseBegin != null) Book_CloseBegin(this, null);
                ShowToolBar(false);
                Storyboard storyboard = new Storyboard();
                storyboard.Completed += new EventHandler(Close_Completed);

                DoubleAnimation da_desktop;
                da_desktop = new DoubleAnimation();
                da_desktop.EasingFunction = AnimationFunction;
                da_desktop.Duration = TimeSpan.FromSeconds(2.5d);
                Storyboard.SetTarget(da_desktop, desktop.Projection);
                Storyboard.SetTargetProperty(da_desktop, new PropertyPath(PlaneProjection.RotationYProperty));
                da_desktop.To = -79.0d;

                DoubleAnimation da_desktop2;
                da_desktop2 = new DoubleAnimation();
                da_desktop2.EasingFunction = AnimationFunction;
                da_desktop2.Duration = TimeSpan.FromSeconds(2.5d);
                Storyboard.SetTarget(da_desktop2, desktop2.Projection);
                Storyboard.SetTargetProperty(da_desktop2, new PropertyPath(PlaneProjection.RotationYProperty));
                da_desktop2.To = 90d;

                DoubleAnimation da_desktop_margin;
                da_desktop_margin = new DoubleAnimation();
                da_desktop_margin.EasingFunction = AnimationFunction;
                da_desktop_margin.Duration = TimeSpan.FromSeconds(2.5d);
                Storyboard.SetTarget(da_desktop_margin, desktop.RenderTransform);
                Storyboard.SetTargetProperty(da_desktop_margin, new PropertyPath(TranslateTransform.XProperty));
                da_desktop_margin.From = 0d;
                da_desktop_margin.To = 20d;

                DoubleAnimation da_desktop2_margin;
                da_desktop2_margin = new DoubleAnimation();
                da_desktop2_margin.EasingFunction = AnimationFunction;
                da_desktop2_margin.Duration = TimeSpan.FromSeconds(2.5d);
                Storyboard.SetTarget(da_desktop2_margin, desktop2.RenderTransform);
                Storyboard.SetTargetProperty(da_desktop2_margin, new PropertyPath(TranslateTransform.XProperty));
                da_desktop2_margin.From = 0d;
                da_desktop2_margin.To = 20d;


                storyboard.Children.Add(da_desktop);
                storyboard.Children.Add(da_desktop2);
                storyboard.Children.Add(da_desktop_margin);
                storyboard.Children.Add(da_desktop2_margin);
                storyboard.Begin();
            }
        }
        
        /// <summary>
        /// Raises Book_OpenCompleted and requests the book. The literacy book starts with data 1
        /// when nothing was chosen, poem always sends empty data, and other books send strData
        /// unchanged.
        /// </summary>
        public void Open_Completed(object sender, EventArgs e)
        {
            if (Book_OpenCompleted != null) Book_OpenCompleted(this, null);
            if (strBookName == "literacy")
            {
                if(strData.Length == 0) strData = "1";
            }
            else if (strBookName == "poem")
            {
                strData = "";
            }
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(Book_ReadCompleted);
            wc.OpenReadAsync(new Uri(App.HttpUrl +
                @"/asisvc/butterfly.srf?uid=" + App.UserId + "&func=" + strBookName + "&data=" + strData));
        }
        /// <summary>
        /// Releases the page images and empties the list. The bookmark tag is set to the string 0
        /// and the control is hidden before MainPage is asked to close the book.
        /// </summary>
        private void Close_Completed(object sender, EventArgs e)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].ClearImage();
            }
            pages.Clear();
            imgBookMark.Tag = "0";
            imgBookMark.Visibility = Visibility.Collapsed;

            this.Visibility = Visibility.Collapsed;

            GetMainPage().CloseBook();

        }
        /// <summary>
        /// 0 when no test transition is running, 1 while the test view scales in, and 2 while it
        /// scales out. ShowTestWindow ignores calls while the value is not zero.
        /// </summary>
        private int nShowTestActive;
        /// <summary>
        /// Finishes a transition. After showing, the book halves and the toolbar are collapsed
        /// under the test view; after closing, the test view itself is collapsed.
        /// </summary>
        private void ShowTest_Completed(object sender, EventArgs e)
        {
            switch (nShowTestActive)
            {
                case 1://show
                    desktop.Visibility = Visibility.Collapsed;
                    desktop2.Visibility = Visibility.Collapsed;
                    cvsToolBar.Visibility = Visibility.Collapsed;
                    break;
                case 2://close
                    lvTest.Visibility = Visibility.Collapsed;
                    break;
                default:
                    break;
            }
            nShowTestActive = 0;
        }
        /// <summary>
        /// Cross-fades between the book and the test view over 2 s. The test view scales and fades
        /// from nFrom to nTo while both desktop halves and the toolbar fade the opposite way. When
        /// closing, the book parts are made visible first so that they can fade in.
        /// </summary>
        private void ShowTestWindow(bool bshow)
        {
            if (nShowTestActive != 0) return;
            double nFrom, nTo;
            if (bshow)
            {
                lvTest.Visibility = Visibility.Visible;
                nFrom = 0d;
                nTo = 1d;
                nShowTestActive = 1;
            }
            else
            {
                desktop.Visibility = Visibility.Visible;
                desktop2.Visibility = Visibility.Visible;
                cvsToolBar.Visibility = Visibility.Visible;
                nFrom = 1d;
                nTo = 0d;
                nShowTestActive = 2;
            }
                Canvas.SetZIndex(lvTest, 61);
            Storyboard storyboard = new Storyboard();
            storyboard.Completed += new EventHandler(ShowTest_Completed);

            DoubleAnimation da_lvTest;
            da_lvTest = new DoubleAnimation();
            da_lvTest.EasingFunction = AnimationFunction;
            da_lvTest.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_lvTest, lvTest.RenderTransform);
            Storyboard.SetTargetProperty(da_lvTest, new PropertyPath(ScaleTransform.ScaleXProperty));
            da_lvTest.From = nFrom;
            da_lvTest.To = nTo;

            DoubleAnimation da_lvTest2;
            da_lvTest2 = new DoubleAnimation();
            da_lvTest2.EasingFunction = AnimationFunction;
            da_lvTest2.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_lvTest2, lvTest.RenderTransform);
            Storyboard.SetTargetProperty(da_lvTest2, new PropertyPath(ScaleTransform.ScaleYProperty));
            da_lvTest2.From = nFrom;
            da_lvTest2.To = nTo;

            DoubleAnimation da_lvTest3;
            da_lvTest3 = new DoubleAnimation();
            da_lvTest3.EasingFunction = AnimationFunction;
            da_lvTest3.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_lvTest3, lvTest);
            Storyboard.SetTargetProperty(da_lvTest3, new PropertyPath(UIElement.OpacityProperty));
            da_lvTest3.From = nFrom;
            da_lvTest3.To = nTo;

            DoubleAnimation da_desktop;
            da_desktop = new DoubleAnimation();
            da_desktop.EasingFunction = AnimationFunction;
            da_desktop.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_desktop, desktop);
            Storyboard.SetTargetProperty(da_desktop, new PropertyPath(UIElement.OpacityProperty));
            da_desktop.From = nTo;
            da_desktop.To = nFrom;

            DoubleAnimation da_desktop2;
            da_desktop2 = new DoubleAnimation();
            da_desktop2.EasingFunction = AnimationFunction;
            da_desktop2.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_desktop2, desktop2);
            Storyboard.SetTargetProperty(da_desktop2, new PropertyPath(UIElement.OpacityProperty));
            da_desktop2.From = nTo;
            da_desktop2.To = nFrom;

            DoubleAnimation da_de;
            da_de = new DoubleAnimation();
            da_de.EasingFunction = AnimationFunction;
            da_de.Duration = TimeSpan.FromSeconds(2.0d);
            Storyboard.SetTarget(da_de, cvsToolBar);
            Storyboard.SetTargetProperty(da_de, new PropertyPath(UIElement.OpacityProperty));
            da_de.From = nTo;
            da_de.To = nFrom;

            storyboard.Children.Add(da_lvTest);
            storyboard.Children.Add(da_lvTest2);
            storyboard.Children.Add(da_lvTest3);
            storyboard.Children.Add(da_desktop);
            storyboard.Children.Add(da_desktop2);
            storyboard.Children.Add(da_de);
            storyboard.Begin();
        }
        /// <summary>
        /// Handles list-page commands. Bit 0x10 queues a jump to page number id, and bit 0x40 opens
        /// the test view for id unless it is already visible. 0x10 is tested first, so a style of
        /// 0x50 only jumps, and an empty id queues nothing.
        /// </summary>
        private void ListCmd(object sender, string id, int style)
        {
            if ((style & 0x10) != 0)
            {
                if (id.Length > 0)
                {
                    strData = id;
                    nMessage = 1;
                    dispTimer.Start();
                }
            }
            else if ((style & 0x40) != 0)//检测
            {
                if (lvTest.Visibility != Visibility.Visible)
                {
                    lvTest.Create(id);
                    ShowTestWindow(true);
                }
            }
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            cvsInput.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Confirms the jump dialog. In the story book, numeric input of exactly four digits looks
        /// for the story-text page whose PageId is that text plus _01 and jumps to its page number;
        /// a code with no match does nothing. Other numbers of at least 1 jump to that page number.
        /// In the literacy book, a single non-numeric character goes to that character's page.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            cvsInput.Visibility = Visibility.Collapsed;
            if (App.IsInt(ctlText.Text))
            {
                if (ctlText.Text.Length == 4 && strBookName == "story")
                {
                    for (int i = 0, m = pages.Count; i < m; i++)
                    {
                        if (pages[i].GetType() == typeof(LivePage_3CP))
                        {
                            LivePage_3CP lp = (LivePage_3CP)pages[i];
                            if (lp.PageId == ctlText.Text+"_01")
                            {
                                strData = lp.PageNum;
                                nMessage = 1;
                                dispTimer.Start();
                                break;
                            }
                        }
                    }

                }
                else
                {
                    int nt;
                    nt = Convert.ToInt32(ctlText.Text);
                    if (nt >= 1)
                    {
                        strData = ctlText.Text;
                        nMessage = 1;
                        dispTimer.Start();
                    }
                }
            }
            else if (strBookName == "literacy" && ctlText.Text.Length == 1 )
            {
                GotoPage_Char(ctlText.Text[0], null);
            }
        }
        /// <summary>
        /// sender is the boxed target char. The current sheet is saved as a bookmark first. Every
        /// character page is checked, and because there is no break the last match's page number is
        /// queued. With no match, a new character page is appended and the jump goes there.
        /// </summary>
        private void GotoPage_Char(object sender, EventArgs e)
        {
            InsertBookMark(false);
            char c;
            c = (char)sender;
            bool bf = false;
            for (int i = 0, m = pages.Count; i < m; i++)
            {
                if (pages[i].GetType() == typeof(LivePage_Char))
                {
                    LivePage_Char lp = (LivePage_Char)pages[i];
                    if (lp.cXChar == c)
                    {
                        strData = lp.PageNum;
                        bf = true;

                        nMessage = 1;
                        dispTimer.Start();
                    }
                }
            }
            if (!bf)
            {
                LivePage_Char cx;
                cx = new LivePage_Char(c);
                cx.Page_PlayEnded += new RoutedEventHandler(Page_PlayEnded);
                cx.goto_char += new EventHandler(GotoPage_Char);
                cx.PageIndex = pages.Count;
                int nt;
                // The new page number continues from the last entry's PageNum, so 120 gives 121.
                // pages must not be empty here.
                nt = Convert.ToInt32(pages[pages.Count - 1].PageNum);
                cx.PageNum =  (nt + 1).ToString();
                cx.PageType = 17;
                pages.Add(cx);
                strData = cx.PageNum;

                nMessage = 1;
                dispTimer.Start();
            }
        }
        private void OnTest_Close(object sender, EventArgs e)
        {
            ShowTestWindow(false);
        }
        /// <summary>
        /// Walks up the visual tree to the first ancestor whose type is exactly MainPage.
        /// Subclasses do not match, and null is returned when no such ancestor is found.
        /// </summary>
        public MainPage GetMainPage()
        {
            DependencyObject dep = VisualTreeHelper.GetParent(this);
            while (dep != null && !(dep.GetType() == typeof(MainPage)))
            {
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (dep == null) return null;
            else
                return (MainPage)dep;
        }
        /// <summary>
        /// Runs on Loaded. Each toolbar Image child gets btn0N.png, where N is its child index plus
        /// 1, so child 5 (the play button) starts with btn06.png, the same file as btnPlays[1].
        /// ImageLoad_Failed rebuilds names the same way. The page-turn, key and story-control
        /// handlers are also attached here.
        /// </summary>
        private void OnBookLoaded(object sender, RoutedEventArgs e)
        {
            for (int ix = 0, m = stkToolBar.Children.Count; ix < m; ix++)
            {
                if (stkToolBar.Children[ix].GetType() == typeof(Image))
                {
                    Image img;
                    img = (Image)stkToolBar.Children[ix];
                    BitmapImage bi = new BitmapImage(new Uri(App.LocalUrl + "/books/btn0" + (ix + 1).ToString() + ".png"));
                    bi.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageLoad_Failed);
                    img.Source = bi;
                }
            }

            Canvas.SetZIndex(desktop, 0);
            Canvas.SetZIndex(desktop2, 1);
            animbook.OnPageTurned += new SLSolrerexControls.PageTurnedEventHandler(Book_PageTurned);
            animbook.OnPageTurning += new EventHandler(Book_PageTurning);

            ctlText.KeyDown += new KeyEventHandler(TextCtrl_Enter);
            ctlStory.Goto_Story += new EventHandler(OnGoto_Story);
            ctlStory.I_Active += new EventHandler(RelButton_Active);
        }
        /// <summary>
        /// Enter confirms the jump dialog and Escape cancels it; other keys are not handled here.
        /// </summary>
        private void TextCtrl_Enter(object sender, KeyEventArgs e)
        {
            if (e != null)
            {
                if (e.Key == Key.Enter)
                    OKButton_Click(this, null);
                else if (e.Key == Key.Escape)
                    CancelButton_Click(this, null);
            }
        }
        /// <summary>
        /// Hovering over a toolbar image slides it 50 px left, and leaving puts it back at 0.
        /// </summary>
        private void Menu_MouseEnger(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img;
                img = (Image)sender;
                TranslateTransform tt = (TranslateTransform)img.RenderTransform;
                if (tt != null) tt.X = -50;
            }
        }
        private void Menu_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img;
                img = (Image)sender;
                TranslateTransform tt = (TranslateTransform)img.RenderTransform;
                if (tt != null)
                    tt.X = 0;
            }

        }
        /// <summary>
        /// Dispatches toolbar clicks on the Tag string of the clicked image. Every command except
        /// exit first reports reading time through BookAct. The play button is always stkToolBar
        /// child 5; its Tag alternates between the play and stop strings together with the btnPlays
        /// image.
        /// </summary>
        private void Menu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img;
                img = (Image)sender;
                string s;
                s = (string)img.Tag;
                // Exit clears strData, so the next book other than literacy or poem is requested
                // with empty data. It also stops play, resets the play button, hides every overlay
                // and then closes the book.
                if (s == "退出")
                {
                    strData = "";
                    if (bPlaying) bPlaying = false;
                    if (stkToolBar.Children[5].GetType() == typeof(Image))
                    {
                        Image img6 = (Image)stkToolBar.Children[5];
                        if ((string)img6.Tag == "停止")
                        {
                            img6.Source = btnPlays[1];
                            img6.Tag = "播放";
                        }
                    }
                    ctlStory.Visibility = Visibility.Collapsed;

                    ctlNewText.Visibility = Visibility.Collapsed;

                    if (bdXChar.Visibility == Visibility.Visible)
                        bdXChar.Visibility = Visibility.Collapsed;
                    CloseBook();
                }
                else
                {
                    BookAct(false, null);
                    // Contents sets GotoPage to 1, which targets list entry 1. Beyond sheet 1, the
                    // sheet is capped at 3, so at most two turns back remain. From the cover, one
                    // 800 ms forward turn reaches it, and on sheet 1 nothing happens.
                    if (s == "目录页")
                    {
                        if (bPlaying) bPlaying = false;
                        if (animbook.CurrentSheetIndex > 1)
                        {
                            if (animbook.CurrentSheetIndex > 3) animbook.CurrentSheetIndex = 3;
                            GotoPage = 1;
                            animbook.AnimateToPreviousPage(800 - 800 * (animbook.CurrentSheetIndex - 1) / animbook.CurrentSheetIndex);
                        }
                        else if (animbook.CurrentSheetIndex == 0)
                        {
                            GotoPage = 1;
                            animbook.AnimateToNextPage(800);
                        }
                    }
                    else if (s == "播放")
                    {
                        if (App.bToNewChar) App.bToNewChar = false;
                        img.Source = btnPlays[0];
                        img.Tag = "停止";
                        bPlaying = true;
                        if (animbook.CurrentSheetIndex == 0)
                            pages[0].PlayPage();
                        else
                        {
                            if (animbook.CurrentSheetIndex * 2 < pages.Count &&
                                pages[animbook.CurrentSheetIndex * 2].GetType() == typeof(LivePage_3CP))
                            {
                                LivePage_3CP lp = (LivePage_3CP)pages[animbook.CurrentSheetIndex * 2];
                                if (lp != null && lp.PageName == "story" &&
                                    lp.PageId.Substring(4) == "_01")
                                {
                                    if (pages[animbook.CurrentSheetIndex * 2 - 1].GetType() != typeof(LivePage_3CP) ||
                                        ((LivePage_3CP)pages[animbook.CurrentSheetIndex * 2 - 1]).PageId.Substring(4) != "_01")
                                    {
                                        pages[animbook.CurrentSheetIndex * 2].PlayPage();
                                        return;
                                    }
                                }
                            }
                            pages[animbook.CurrentSheetIndex * 2 - 1].PlayPage();
                        }
                    }
                    else if (s == "停止")
                    {
                        img.Source = btnPlays[1];
                        img.Tag = "播放";
                        bPlaying = false;
                        int nt;
                        nt = animbook.CurrentSheetIndex * 2 - 1;
                        if (nt > 0 && nt < pages.Count)
                            pages[nt].Stop();
                        nt = animbook.CurrentSheetIndex * 2;
                        if (nt > 0 && nt < pages.Count)
                            pages[nt].Stop();
                    }
                    else if (s == "上一页")
                    {
                        if (animbook.CurrentSheetIndex == 1)
                        {
                            InvalidateLayer(-1, 0);
                        }
                        animbook.AnimateToPreviousPage(400);
                        // A manual turn ends auto-play: if the play button is in its stop state,
                        // it returns to play and bPlaying is cleared.
                        img = (Image)stkToolBar.Children[5];
                        if ((string)img.Tag == "停止")
                        {
                            bPlaying = false;
                            img.Source = btnPlays[1];
                            img.Tag = "播放";
                        }
                        ctlStory.cvsStory.Visibility = Visibility.Collapsed;
                        bdXChar.Visibility = Visibility.Collapsed;
                    }
                    else if (s == "下一页")
                    {
                        animbook.AnimateToNextPage(400);
                        img = (Image)stkToolBar.Children[5];
                        if ((string)img.Tag == "停止")
                        {
                            bPlaying = false;
                            img.Source = btnPlays[1];
                            img.Tag = "播放";
                        }
                        ctlStory.cvsStory.Visibility = Visibility.Collapsed;
                        bdXChar.Visibility = Visibility.Collapsed;
                    }
                    else if (s == "全屏")
                    {
                        img.Tag = "窗口";
                        Application.Current.Host.Content.IsFullScreen = true;

                    }
                    else if (s == "窗口")
                    {
                        img.Tag = "全屏";
                        Application.Current.Host.Content.IsFullScreen = false;
                    }
                    else if (s == "设置")
                    {
                        // A 16-character user id is shown as four groups separated by dashes. The
                        // inserts run at 12, then 8, then 4, working from the right so earlier
                        // positions do not shift; for example, 1111222233334444 becomes
                        // 1111-2222-3333-4444.
                        string s_uid;
                        s_uid = App.UserId;
                        if (s_uid.Length == 16)
                        {
                            s_uid = s_uid.Insert(12, "-");
                            s_uid = s_uid.Insert(8, "-");
                            s_uid = s_uid.Insert(4, "-");
                        }
                        // With no user id, every field shows the placeholder text and the name
                        // becomes read-only. The full-screen check box is offered only when the
                        // local and HTTP base URLs match.
                        if (App.UserId.Length > 0)
                        {
                            txtActTime.Text = App.ActTime;
                            txtUserId.Text = s_uid;
                            txtUserName.Text = App.UserName;
                        }
                        else
                        {
                            txtActTime.Text = "无";
                            txtUserId.Text = "无";
                            txtUserName.Text = "无";
                            txtUserName.IsReadOnly = true;
                        }
                        if (App.LocalUrl == App.HttpUrl)
                            chkFS.Visibility = Visibility.Visible;
                        else
                            chkFS.Visibility = Visibility.Collapsed;
                        chkFS.IsChecked = Application.Current.Host.Content.IsFullScreen;
                        cvsSetting.Visibility = Visibility.Visible;
                        Canvas.SetZIndex(cvsSetting, 2000);
                    }
                    else if (s == "书签")
                    {
                        if (animbook.CurrentSheetIndex > 0)
                        {
                            InsertBookMark(true);
                        }
                    }
                    else if (s == "跳转")
                    {
                        ctlText.Text = "";
                        ctlStatic.Text = "跳转到:";
                        cvsInput.Visibility = Visibility.Visible;
                        ctlText.Focus();
                        Canvas.SetZIndex(cvsInput, 2000);
                    }
                }
 
            }
        }
        /// <summary>
        /// Stores the bookmark as twice the current sheet index: sheet 7 gives 14, which
        /// BookMark_MouseLeftButtonDown turns back into sheet 7. With delifexist set, an existing
        /// mark of 13 or 14 on sheet 7 is cleared to 0 instead. The value is sent to the server and
        /// kept in Tag, and a non-zero mark is placed above the book.
        /// </summary>
        private void InsertBookMark(bool delifexist)
        {
            int nmark;
            nmark = animbook.CurrentSheetIndex * 2;
            int nt;
            if (delifexist)
            {
                if (App.IsInt(imgBookMark.Tag.ToString()))
                {
                    nt = Convert.ToInt32(imgBookMark.Tag.ToString());
                    if (nt >= animbook.CurrentSheetIndex * 2 - 1 &&
                        nt <= animbook.CurrentSheetIndex * 2)
                    {
                        nmark = 0;
                    }
                }
            }
            WebClient wc = new WebClient();
            wc.OpenReadAsync(new Uri(@"/asisvc/butterfly.srf?uid=" + App.UserId + "&func=bookmark&data=" + strBookName + "_" + nmark, UriKind.Relative));
            imgBookMark.Tag = nmark;
            if (nmark == 0)
            {
                imgBookMark.Visibility = Visibility.Collapsed;
            }
            else
            {
                imgBookMark.Visibility = Visibility.Visible;
                Canvas.SetZIndex(animbook, 5);
                Canvas.SetZIndex(imgBookMark, 6);
            }
        }
        /// <summary>
        /// Continues auto-play when a page finishes. If the finished page is the open left page and
        /// a right page exists, the right page plays, after a 2 s pause in the story book when it
        /// starts a different story. Otherwise, if entry 2s+1 exists, the book turns in 500 ms and
        /// Book_PageTurned plays the new left page. At the end of the book, play stops and the
        /// button resets.
        /// </summary>
        private void Page_PlayEnded(object sender, RoutedEventArgs e)
        {
            if (bPlaying)
            {
                if (animbook.CurrentSheetIndex > 0 && sender.Equals(pages[animbook.CurrentSheetIndex * 2 - 1]) &&
                    animbook.CurrentSheetIndex * 2 < pages.Count)
                {
                    if (strBookName == "story")
                    {
                        if (sender.GetType() == typeof(LivePage_3CP) &&
                            pages[animbook.CurrentSheetIndex * 2].GetType() == typeof(LivePage_3CP))
                        {
                            LivePage_3CP lp1 = (LivePage_3CP)sender;
                            LivePage_3CP lp2 = (LivePage_3CP)pages[animbook.CurrentSheetIndex * 2];
                            if (lp1.PageId.Substring(0, 4) != lp2.PageId.Substring(0, 4))
                            {
                                App.After(2000, delegate { if (bPlaying) lp2.PlayPage(); });
                                return;
                            }
                        }
                    }
                    pages[animbook.CurrentSheetIndex * 2].PlayPage();
                }
                else if (animbook.CurrentSheetIndex * 2 + 1 < pages.Count)
                    animbook.AnimateToNextPage(500);
                else
                {
                    bPlaying = false;
                    Image img6 = (Image)stkToolBar.Children[5];
                    if (img6 != null)
                    {
                        img6.Source = btnPlays[1];
                        img6.Tag = "播放";
                    }
                }
            }
        }
        /// <summary>
        /// Hover effect: on enter the bookmark slides to Y 0 at full opacity, and on leave it
        /// returns to Y 12 at half opacity, over 0.5 s.
        /// </summary>
        private void ShowBookMark(bool bshow)
        {
            Storyboard storyboard = new Storyboard();
            DoubleAnimation da;
            da = new DoubleAnimation();
            da.EasingFunction = AnimationFunction;
            da.Duration = TimeSpan.FromSeconds(0.5d);
            Storyboard.SetTarget(da, imgBookMark.RenderTransform);
            Storyboard.SetTargetProperty(da, new PropertyPath(TranslateTransform.YProperty));
            if (bshow) da.To = 0d; else da.To = 12d;

            DoubleAnimation da2;
            da2 = new DoubleAnimation();
            da2.EasingFunction = AnimationFunction;
            da2.Duration = TimeSpan.FromSeconds(0.5d);
            Storyboard.SetTarget(da2, imgBookMark);
            Storyboard.SetTargetProperty(da2, new PropertyPath(UIElement.OpacityProperty));
            if (bshow) da2.To = 1d; else da2.To = 0.5d;
            storyboard.Children.Add(da);
            storyboard.Children.Add(da2);
            storyboard.Begin();
        }
        private void BookMark_MouseEnter(object sender, MouseEventArgs e)
        {
            ShowBookMark(true);
        }

        private void BookMark_MouseLeave(object sender, MouseEventArgs e)
        {
            ShowBookMark(false);
        }

        /// <summary>
        /// Opens the marked sheet by setting CurrentSheetIndex to the mark divided by 2 instead of
        /// turning pages. A mark of 0 opens the cover.
        /// </summary>
        private void BookMark_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (App.IsInt(imgBookMark.Tag.ToString()) )
            {
                int nMark;
                nMark = Convert.ToInt32(imgBookMark.Tag);
                animbook.CurrentSheetIndex = nMark / 2;
            }
        }

        /// <summary>
        /// Sends a changed user name as decimal UTF-16 code units joined by semicolons, so AB is
        /// sent as 65;66. App.UserName is updated before the request. An unchanged name sends
        /// nothing.
        /// </summary>
        private void cvsSetting_OK(object sender, RoutedEventArgs e)
        {
            cvsSetting.Visibility = Visibility.Collapsed;
            if (txtUserName.Text != App.UserName)
            {
                App.UserName = txtUserName.Text;
                string sc="";
                for (int i = 0; i < txtUserName.Text.Length; i++)
                {
                    if (sc.Length != 0) sc += ";";
                    sc += ((int)txtUserName.Text[i]).ToString();
                }
                WebClient wc = new WebClient();
                wc.OpenReadAsync(new Uri(@"/asisvc/butterfly.srf?uid=" + App.UserId + "&func=username&data=" + sc, UriKind.Relative));
            }
        }

        private void cvsSetting_Cancel(object sender, RoutedEventArgs e)
        {
            cvsSetting.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the advice page with the user id in a new 360 by 240 browser window through the
        /// HTML bridge.
        /// </summary>
        private void cvsSetting_Advice(object sender, RoutedEventArgs e)
        {
            HtmlPage.Window.Navigate(new Uri(App.HttpUrl +
                @"/asisvc/bfadvice.srf?id=" + App.UserId, UriKind.Absolute),
                "_blank", "status=0,resizable=0,height=240,width=360");
        }

        /// <summary>
        /// Checked turns full screen on; unchecked or indeterminate turns it off.
        /// </summary>
        private void FullScreen_Click(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(CheckBox))
            {
                CheckBox chk;
                chk = (CheckBox)sender;
                if (chk.IsChecked.HasValue && chk.IsChecked.Value)
                    Application.Current.Host.Content.IsFullScreen = true;
                else
                    Application.Current.Host.Content.IsFullScreen = false;
            }
        }
        /// <summary>
        /// sender is a four-character story code, optionally followed by ; and a page count, as in
        /// 1234;3. If a story page with that code is loaded, its page number is queued. Otherwise,
        /// count story-text pages with ids 1234_01 to 1234_03 are appended and the jump goes to the
        /// first of them. The current sheet is bookmarked first.
        /// </summary>
        private void OnGoto_Story(object sender, EventArgs e)
        {
            string s = (string)sender;
            int i;
            i = s.IndexOf(';');
            int j = -1;
            string s4;
            // A ; at position 0 is not treated as a separator, so the whole string then fails the
            // length check.
            if (i > 0)
            {
                s4 = s.Substring(i + 1);
                if (App.IsInt(s4)) j = Convert.ToInt32(s4);
                s = s.Substring(0, i);
            }
            // Codes that are not four characters long, and books with fewer than two entries, are
            // ignored.
            if (s.Length != 4 || pages.Count < 2) return;
            InsertBookMark(false);
            for (int ix = 0, m = pages.Count; ix < m; ix++)
            {
                if (pages[ix].GetType() == typeof(LivePage_3CP))
                {
                    LivePage_3CP lp = (LivePage_3CP)pages[ix];
                    if (lp.PageId.Length >= 4 && lp.PageId.Substring(0, 4) == s && lp.PageName == "story")
                    {
                        strData = lp.PageNum;
                        nMessage = 1;
                        dispTimer.Start();
                        return;
                    }
                }
            }
            int nt = 0;

            // Numbering continues from the last entry's PageNum when that is an integer, and from
            // 0 otherwise.
            if (App.IsInt(pages[pages.Count - 1].PageNum))
                nt = Convert.ToInt32(pages[pages.Count - 1].PageNum);
            for (int ix = 1; ix <= j; ix++)
            {
                LivePage_3CP lp3cp = new LivePage_3CP();
                lp3cp.PageType = 33;
                lp3cp.PageIndex = pages.Count;
                lp3cp.Page_PlayEnded += new RoutedEventHandler(Page_PlayEnded);
                nt++;
                lp3cp.PageNum = nt.ToString(); 
                lp3cp.CreateEx("story", "故事", s+"_"+ix.ToString("D2"));
                pages.Add(lp3cp);
            }
            // Example: with a last PageNum of 40 and a count of 3, pages 41, 42 and 43 are added,
            // and 43 - 3 + 1 = 41 is queued, which is the first page of the story.
            strData = (nt - j + 1).ToString();
            nMessage = 1;
            dispTimer.Start();
        }

        /// <summary>
        /// At the start of any turn, a play button in its stop state returns to play and bPlaying
        /// is cleared. The story list and the character pane are also hidden; the pages themselves
        /// are not told to stop here.
        /// </summary>
        private void Book_PageTurning(object sender, EventArgs e)
        {
            Image img6 = (Image)stkToolBar.Children[5];
            if ((string)img6.Tag == "停止")
            {
                bPlaying = false;
                img6.Source = btnPlays[1];
                img6.Tag = "播放";
            }
            ctlStory.cvsStory.Visibility = Visibility.Collapsed;
            bdXChar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When the story control signals activity, the floating character pane is closed.
        /// </summary>
        private void RelButton_Active(object sender, EventArgs e)
        {
            if (bdXChar.Visibility == Visibility.Visible)
            {
                bdXChar.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// The character comes from sender's string form. Only its first character is used, and an
        /// empty string does nothing. The story list is hidden, the new-text icon returns to
        /// normal, and the pane is rebuilt for that character and faded in from 0 over 0.5 s.
        /// </summary>
        private void OnViewNewChar(object sender, EventArgs e)
        {
            string s;
            s = sender.ToString();
            if (s.Length <= 0) return;
            if(ctlStory.cvsStory.Visibility == Visibility.Visible)
                ctlStory.cvsStory.Visibility = Visibility.Collapsed;
            ctlNewText.Source = imgNewChars[0];
            cvsChar.cXChar = s[0];
            cvsChar.ReCreate();
            bdXChar.Opacity = 0;
            bdXChar.Visibility = Visibility.Visible;

            Storyboard storyboard = new Storyboard();
            DoubleAnimation da;
            da = new DoubleAnimation();
            da.EasingFunction = AnimationFunction;
            da.Duration = TimeSpan.FromSeconds(0.5d);
            Storyboard.SetTarget(da, bdXChar);
            Storyboard.SetTargetProperty(da, new PropertyPath(UIElement.OpacityProperty));
            da.From = 0d;
            da.To = 1d;
            storyboard.Children.Add(da);
            storyboard.Begin();

        }
        BitmapImage[] imgNewChars;
        /// <summary>
        /// Toggles the app-wide new-text mode, swaps the icon to match, and closes the character
        /// pane and the story list. The next settled turn in Book_PageTurned turns the mode off
        /// again, and so does starting play.
        /// </summary>
        private void NewText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.bToNewChar = !App.bToNewChar;
            if(App.bToNewChar)
                ctlNewText.Source = imgNewChars[1];
            else
                ctlNewText.Source = imgNewChars[0];
            if (bdXChar.Visibility == Visibility.Visible)
                bdXChar.Visibility = Visibility.Collapsed;
            if (ctlStory.cvsStory.Visibility == Visibility.Visible)
                ctlStory.cvsStory.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hovering raises the new-text button to 0.8 opacity; leaving returns it to 0.5.
        /// </summary>
        private void NewText_MouseEnter(object sender, MouseEventArgs e)
        {
            ctlNewText.Opacity = 0.8;
        }

        private void NewText_MouseLeave(object sender, MouseEventArgs e)
        {
            ctlNewText.Opacity = 0.5;
        }
    }
}
