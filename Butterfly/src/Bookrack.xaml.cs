/*
 * Shows server-listed book covers as an animated carousel. The focused cover faces front in the
 * middle, and the other covers recede to either side, turned, pushed back and faded according to
 * their distance from it. CreateBookrack starts an HTTP request for an XML list.
 * Bookrack_ReadCompleted fills both the item list and the canvas with BookCover elements, picks
 * the focused index and starts a timer. The timer waits until every cover is ready, or gives up
 * after a tick cap, and then runs ArrangeBookCover. Choosing the focused cover opens it and hands
 * it to the enclosing MainPage, choosing any other cover refocuses the carousel, and bCanArrange
 * blocks refocusing between OpenBook and CloseBook.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.IO;
using System.Net;


namespace Butterfly
{
    public partial class Bookrack : UserControl
    {
        /// <summary>
        /// Ordered list of the BookCover elements; an item's position here is its carousel index,
        /// and the same covers are also added to brCanvs's children.
        /// </summary>
        ItemsControl books = null;
        /// <summary>
        /// Index of the cover facing front; every distance in ArrangeBookCover is measured from it.
        /// </summary>
        private int FocusedItemIndex;
        /// <summary>
        /// Set when OpenBook starts; SB_OpenCompleted acts only if focus still equals it when the
        /// animation ends.
        /// </summary>
        private int OpeningItemIndex;
        private Double ItemWidth;
        private Double ItemHeight;
        /// <summary>
        /// Opacity lost per step of distance from the focused cover; the constructor sets the value
        /// actually used.
        /// </summary>
        private Double ItemFading = 0.2;
        /// <summary>
        /// Covers more than this many steps from the focused one are faded fully to 0.
        /// </summary>
        private int ItemVisibility = 3;
        /// <summary>
        /// The two Distance fields are GlobalOffsetZ targets (focused forward, unfocused negated to
        /// push back), the two Offset fields are X translations, and the two Angle fields are
        /// RotationY targets in degrees.
        /// </summary>
        private Double FocusedItemDistance;
        private Double UnfocusedItemDistance;
        private Double FocusedItemOffset;
        private Double UnfocusedItemOffset;
        private Double FocusedItemAngle;
        private Double UnfocusedItemAngle;
        private IEasingFunction AnimationFunction;
        private TimeSpan AnimationDuration;
        private System.Windows.Threading.DispatcherTimer dispTimer;
        /// <summary>
        /// Counts timer ticks during the readiness wait and is reset before each wait.
        /// </summary>
        private int TickCount;
        /// <summary>
        /// False from OpenBook (non cards/games covers) until CloseBook; SelectBookCover ignores
        /// selections while it is false.
        /// </summary>
        private bool bCanArrange;

        public Bookrack()
        {
            InitializeComponent();

            bCanArrange = true;
            OpeningItemIndex = 0;
            FocusedItemIndex = 0;

            // Cover size in pixels, used for centering in ArrangeBookCover and for the scale
            // centers in OpenBook and CloseBook.
            ItemWidth = 200;
            ItemHeight = 500;
            ItemFading = 0.18;
            ItemVisibility = 4; // display circles.

            FocusedItemDistance = 150; // distance of focused item 
            UnfocusedItemDistance = 100; // distance of unfocused item. 
            FocusedItemOffset = 180; // horizontal offset of the focused item
            UnfocusedItemOffset = 38; // horizontal offset of the unfocused item
            FocusedItemAngle = 0; // angle of the focused item. every book is toward front.
            UnfocusedItemAngle = 50; // angle of the unfocused item
            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
            AnimationDuration = TimeSpan.FromSeconds(1.0);
            books = new ItemsControl();

            TickCount = 0;
            dispTimer = new System.Windows.Threading.DispatcherTimer();
            // Polls every 100 ms; with the 80-tick cap in Timer_DispatchMessage, the wait lasts at
            // most 81 ticks, about 8.1 seconds.
            dispTimer.Interval = new TimeSpan(0,0,0,0,100);
            // The timer is not started here; Bookrack_ReadCompleted starts it once covers exist.
            dispTimer.Tick += new EventHandler(Timer_DispatchMessage);
        }

        /// <summary>
        /// Ends the load wait when every cover reports Ready or the tick cap is passed, then swaps
        /// the progress indicator for the canvas and lays out the covers. With zero covers,
        /// bPageReady stays true, so the first tick ends the wait and nothing is arranged.
        /// </summary>
        private void Timer_DispatchMessage(object sender, EventArgs e)
        {
            bool bPageReady = true;
            int nSize = books.Items.Count;

            for (int nIndex = 0; nIndex<nSize; nIndex++)
            {
                BookCover page = (BookCover)books.Items[nIndex];
                if (!page.Ready)
                {
                    bPageReady = false;
                    break;
                }
            }

            TickCount++;

            if (TickCount>80 || bPageReady)
            {
                dispTimer.Stop();
                loadProgress.Visibility = System.Windows.Visibility.Collapsed;
                brCanvs.Visibility = System.Windows.Visibility.Visible;
                // Width or Height is NaN until Bookrack_sized has set them, so a default 800x480
                // layout area is used in that case.
                if (Double.IsNaN(brCanvs.Width) || Double.IsNaN(brCanvs.Height))
                    ArrangeBookCover(new Size(800, 480));
                else
                    ArrangeBookCover(new Size(brCanvs.Width, brCanvs.Height));
            }
        }

        /// <summary>
        /// Parses the downloaded list into covers. On a download error or an empty stream, nothing
        /// is added and the timer is never started.
        /// </summary>
        private void Bookrack_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                System.IO.Stream sm = e.Result;
                if (sm.Length>0)
                {
                    XmlReader rd = XmlReader.Create(sm);
                    int nFocusedIndex = -1;
                    while (rd.Read())
                    {
                        if (rd.NodeType != XmlNodeType.Element)
                            continue;

                        // Attributes un, at and id of an xml element are copied into App's static
                        // properties; other attributes are ignored.
                        if (rd.Name == "xml")
                        {
                            Boolean bAttr = rd.MoveToFirstAttribute();
                            while (bAttr)
                            {
                                if (rd.Name == "un")
                                {
                                    App.UserName = rd.Value; 
                                }
                                else if (rd.Name == "at")
                                {
                                    App.ActTime = rd.Value;
                                }
                                else if (rd.Name == "id")
                                {
                                    App.UserId = rd.Value;
                                }
                                
                                bAttr = rd.MoveToNextAttribute();
                            }
                        }
                        else if (rd.Name == "page") 
                        {
                            // Only pages read before a selection is found are checked. The
                            // attribute scan stops at the first sel attribute whatever its value,
                            // and a value of "1" records the index the next added cover will get;
                            // for example, after two covers have been added it records 2.
                            if (nFocusedIndex == -1)
                            {
                                Boolean bAttr = rd.MoveToFirstAttribute();
                                while (bAttr)
                                {
                                    if (rd.Name == "sel") // selected page
                                    {
                                        if (rd.Value == "1")
                                            nFocusedIndex = books.Items.Count;
                                        break;
                                    }

                                    bAttr = rd.MoveToNextAttribute();
                                }
                            }

                            // Create reads the page from the reader; only covers for which it
                            // returns true get an index and are added to both the list and the
                            // canvas.
                            BookCover nCover = new BookCover();
                            if (nCover.Create(rd))
                            {
                                nCover._Index = books.Items.Count;
                                books.Items.Add(nCover);
                                brCanvs.Children.Add(nCover);
                            }
                        }
                    }
                    rd.Close();

                    // Restarts the tick cap for this new wait.
                    TickCount = 0;
                    // The recorded selection is used only if it names an existing cover; otherwise
                    // focus falls to the middle, for example 7 covers give 3 and 0 covers give 0.
                    if (nFocusedIndex>=0 && nFocusedIndex<books.Items.Count)
                        FocusedItemIndex = nFocusedIndex;
                    else
                        FocusedItemIndex = books.Items.Count / 2;

                    dispTimer.Start();
                }
                sm.Close();
            }
        }

        /// <summary>
        /// The query is built from App.HttpUrl and App.UserId, and the response is handled by
        /// Bookrack_ReadCompleted.
        /// </summary>
        public void CreateBookrack()
        {
            WebClient wsrc = new WebClient();

            wsrc.OpenReadCompleted += new OpenReadCompletedEventHandler(Bookrack_ReadCompleted);
            wsrc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?&uid=" + App.UserId + "&func=bookrack"));
        }

        private void Bookrack_Loaded(object sender, RoutedEventArgs e)
        {
            // list the books and cards and games
            CreateBookrack();
        }

        /// <summary>
        /// Keeps the canvas the same size as the control, so later arrangements started from
        /// SelectBookCover use current dimensions, and re-lays out the covers immediately.
        /// </summary>
        private void Bookrack_sized(object sender, SizeChangedEventArgs e)
        {
            brCanvs.Width = e.NewSize.Width;
            brCanvs.Height = e.NewSize.Height;
            ArrangeBookCover(e.NewSize);
        }

        /// <summary>
        /// Builds and starts one storyboard per cover. Every cover is placed by Margin at the same
        /// centered spot, and its carousel position comes only from the animated
        /// TranslateTransform.X plus projection depth and rotation. Each storyboard is stored on
        /// its cover so SB_ArrangeCompleted can tell which one finished.
        /// </summary>
        protected void ArrangeBookCover(Size finalSize)
        {
            var width = ItemWidth;
            var height = ItemHeight;

            // For an 800x480 area and a 200x500 cover, middle is (300, -10), so the top margin
            // becomes 70 after the 80 offset.
            var middle = new Point((finalSize.Width - width) / 2, (finalSize.Height - height) / 2);

            for (int index = 0; index < books.Items.Count; index++)
            {
                FrameworkElement item = books.Items[index] as FrameworkElement;
                item.Width = width;
                item.Height = height;

                item.Margin = new Thickness(middle.X, middle.Y + 80/*offset for information view*/, 0, 0);

                var storyboard = new Storyboard();
                ((BookCover)item).myStoryboard = storyboard;
                storyboard.Completed += SB_ArrangeCompleted;

                var distance = index - FocusedItemIndex;
                var absDistance = Math.Abs(distance);
                // The focused cover gets z-index 0 and every other cover a negative value, so
                // nearer covers draw over farther ones.
                Canvas.SetZIndex(item, -absDistance);

                // OpenBook and CloseBook leave a ScaleTransform here, so a fresh
                // TranslateTransform is restored before animating; it starts at X 0.
                if (item.RenderTransform.GetType() != typeof(TranslateTransform))
                    item.RenderTransform = new TranslateTransform();
                var itemTransform = (TranslateTransform)item.RenderTransform;

                DoubleAnimation xAnimation = new DoubleAnimation
                {
                    EasingFunction = AnimationFunction,
                    Duration = AnimationDuration
                };
                Storyboard.SetTarget(xAnimation, itemTransform);
                Storyboard.SetTargetProperty(xAnimation, new PropertyPath(TranslateTransform.XProperty));
                // One step away moves by FocusedItemOffset per step; farther covers get
                // FocusedItemOffset once plus UnfocusedItemOffset per step. With 180 and 38,
                // distance 1 gives 180, distance 2 gives 256 and distance -3 gives -294.
                xAnimation.To = absDistance > 1 ? (distance < 0 ? -FocusedItemOffset : FocusedItemOffset) + distance * UnfocusedItemOffset : distance * FocusedItemOffset;

                // Depth and Y rotation are animated on the cover's Projection, cast here to
                // PlaneProjection.
                var itemProjection = (PlaneProjection)item.Projection;
                DoubleAnimation zTranslationAnimation = new DoubleAnimation
                {
                    EasingFunction = AnimationFunction,
                    Duration = AnimationDuration
                };
                Storyboard.SetTarget(zTranslationAnimation, itemProjection);
                Storyboard.SetTargetProperty(zTranslationAnimation, new PropertyPath(PlaneProjection.GlobalOffsetZProperty));

                DoubleAnimation yRotationAnimation = new DoubleAnimation
                {
                    EasingFunction = AnimationFunction,
                    Duration = AnimationDuration
                };
                Storyboard.SetTarget(yRotationAnimation, itemProjection);
                // Unfocused covers are pushed back to -100 and turned -50 degrees on the left or
                // 50 on the right; the focused cover comes forward to 150 and turns to 0.
                if (distance != 0)
                {
                    zTranslationAnimation.To = -1 * UnfocusedItemDistance;
                    Storyboard.SetTargetProperty(yRotationAnimation, new PropertyPath(PlaneProjection.RotationYProperty));
                    yRotationAnimation.To = distance < 0 ? -UnfocusedItemAngle : UnfocusedItemAngle;
                }
                else
                {
                    zTranslationAnimation.To = FocusedItemDistance;
                    Storyboard.SetTargetProperty(yRotationAnimation, new PropertyPath(PlaneProjection.RotationYProperty));
                    yRotationAnimation.To = FocusedItemAngle;
                }
                
                DoubleAnimation opacityAnimation = new DoubleAnimation
                {
                    EasingFunction = AnimationFunction,
                    Duration = AnimationDuration
                };
                Storyboard.SetTarget(opacityAnimation, item);
                Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(FrameworkElement.OpacityProperty));
                // With fading 0.18, distance 2 gives 0.64 and distance 4 gives 0.28, while
                // distance 5 exceeds the visibility of 4 and gives 0; Math.Max keeps the result
                // from going negative.
                if (absDistance > ItemVisibility)
                    opacityAnimation.To = 0;
                else
                    opacityAnimation.To = Math.Max(0, 1 - absDistance * ItemFading);

                storyboard.Children.Add(xAnimation);
                storyboard.Children.Add(zTranslationAnimation);
                storyboard.Children.Add(yRotationAnimation);
                storyboard.Children.Add(opacityAnimation);

                // Each cover's storyboard runs independently, and all of them use the same
                // duration and easing.
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Shows the information view only when the storyboard that finished belongs to the focused
        /// cover. Full screen is requested on every cover's completion.
        /// </summary>
        public void SB_ArrangeCompleted(object sender, EventArgs e)
        {
            Storyboard sb = (Storyboard)sender;
            int nSize = books.Items.Count;

            for (int nIndex = 0; nIndex<nSize; nIndex++)
            {
                BookCover page = (BookCover)books.Items[nIndex];
                // Only the storyboard most recently stored on a cover can match, so a completion
                // from an earlier arrangement matches no cover.
                if (page.myStoryboard == sb)
                {
                    if (FocusedItemIndex == nIndex)
                        page.ShowBookInfo();
                    break;
                }
            }
            Application.Current.Host.Content.IsFullScreen = true;
        }


        /// <summary>
        /// Runs after the zoom in OpenBook or after the rack fade-out for cards and games. It does
        /// nothing if focus has moved since opening started. Zoomed covers are collapsed before
        /// MainPage opens the book by name.
        /// </summary>
        public void SB_OpenCompleted(object sender, EventArgs e)
        {
            if (OpeningItemIndex == FocusedItemIndex)
            {
                BookCover page = (BookCover)books.Items[FocusedItemIndex];
                if ((page.BookName != "cards") && (page.BookName != "games"))
                    page.Visibility = System.Windows.Visibility.Collapsed;

                MainPage mpg = GetMainPage();
                mpg.OpenBook(page.BookName);
            }           
        }

        /// <summary>
        /// Forces a garbage collection once the closing animation has finished.
        /// </summary>
        public void SB_CloseCompleted(object sender, EventArgs e)
        {
            System.GC.Collect();
        }

        /// <summary>
        /// Selecting the focused cover opens it. Selecting any other cover hides the old focus's
        /// information view, moves focus there and re-animates every cover.
        /// </summary>
        public void SelectBookCover(int nIndex)
        {
            if (!bCanArrange)
                return;

            if (FocusedItemIndex == nIndex)
            {
                OpenBook();
            }
            else
            {
                BookCover nCover = (BookCover)books.Items[FocusedItemIndex];
                nCover.HideBookInfo();
                FocusedItemIndex = nIndex;
                ArrangeBookCover(new Size(brCanvs.Width, brCanvs.Height));
            }
        }

        /// <summary>
        /// Shared completion for ShowBookrack fades: after a fade-out (opacity near 0) the control
        /// is collapsed, and after a fade-in it stays visible.
        /// </summary>
        private void Show_OpenCompleted(object sender, EventArgs e)
        {
            if (this.Opacity<0.1) // hide the bookrack
                this.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Fades the whole control to 1 or 0 over 2 seconds. It is made Visible first so a fade-in
        /// can be seen. With bopenbook set, SB_OpenCompleted runs on completion, and it is attached
        /// before Show_OpenCompleted.
        /// </summary>
        public void ShowBookrack(bool bshow, bool bopenbook)
        {
            this.Visibility = System.Windows.Visibility.Visible;
            var storyboard = new Storyboard();
            if (bopenbook) 
                storyboard.Completed += SB_OpenCompleted;
            storyboard.Completed += Show_OpenCompleted;

            DoubleAnimation opacityAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            
            Storyboard.SetTarget(opacityAnimation, this);
            Storyboard.SetTargetProperty(opacityAnimation, new PropertyPath(FrameworkElement.OpacityProperty));
            if (bshow)
                opacityAnimation.To = 1.0;
            else
                opacityAnimation.To = 0;

            storyboard.Children.Add(opacityAnimation);
            storyboard.Begin();
        }

        /// <summary>
        /// Cards and games fade the whole rack out and open from SB_OpenCompleted. Any other cover
        /// locks arrangement, tells MainPage to begin opening with ForelName, then scales the cover
        /// to 2.2 while turning it.
        /// </summary>
        public void OpenBook()
        {
            var item = (BookCover)books.Items[FocusedItemIndex];
            OpeningItemIndex = FocusedItemIndex;
            if ((item.BookName == "cards") || (item.BookName == "games"))
            {
                ShowBookrack(false, true);
                return;
            }

            bCanArrange = false;
            var storyboard = new Storyboard();
            storyboard.Completed += SB_OpenCompleted;

            var mpg = GetMainPage();
            mpg.BeginningOpenBook(item.ForelName);

//  make the animation effect and body bound
            Point middle = new Point(brCanvs.Width / 2, brCanvs.Height / 2);
            
            // Replacing the TranslateTransform drops the X offset, which for the focused cover is
            // 0 after arrangement, so the cover stays in place.
            item.RenderTransform = new ScaleTransform();
            var itemTransform = (ScaleTransform)item.RenderTransform;
            itemTransform.CenterX = ItemWidth/2;
            // Scaling is centered horizontally and at one 5.5th of the height, about 91 px for a
            // 500 px cover.
            itemTransform.CenterY = ItemHeight / 5.5;

            DoubleAnimation xAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };      
            Storyboard.SetTarget(xAnimation, itemTransform);
            Storyboard.SetTargetProperty(xAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));
            xAnimation.To = 2.2;

            DoubleAnimation yAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            Storyboard.SetTarget(yAnimation, itemTransform);
            Storyboard.SetTargetProperty(yAnimation, new PropertyPath(ScaleTransform.ScaleYProperty));
            yAnimation.To = 2.2;

            var projection = (PlaneProjection)item.Projection;
            DoubleAnimation yRotationAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            Storyboard.SetTarget(yRotationAnimation, projection);
            Storyboard.SetTargetProperty(yRotationAnimation, new PropertyPath(PlaneProjection.RotationYProperty));
            // This animation turns the cover about Y to 89.9 degrees, nearly
            // edge-on, while it scales up.
            yRotationAnimation.To = 89.9;
            
            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Children.Add(yRotationAnimation);

            storyboard.Begin();
        }

        /// <summary>
        /// Reverses OpenBook. The cover is made visible again, then scaled back to 1 and turned
        /// back to 0 over 2 seconds. An existing ScaleTransform is reused so the animation starts
        /// from the current zoom; otherwise one is created with the same center.
        /// </summary>
        public void CloseBook()
        {
            var storyboard = new Storyboard();
            storyboard.Completed += SB_CloseCompleted;

            BookCover item = (BookCover)books.Items[FocusedItemIndex];
            item.Visibility = Visibility.Visible;

            Point middle = new Point(brCanvs.Width / 2, brCanvs.Height / 2);

            ScaleTransform itemTransform = null;

            if (item.RenderTransform.GetType() != typeof(ScaleTransform))
            {
                item.RenderTransform = new ScaleTransform();
                itemTransform = (ScaleTransform)item.RenderTransform;
                itemTransform.CenterX = ItemWidth / 2;
                itemTransform.CenterY = ItemHeight / 5.5;
            }
            else
            {
                itemTransform = (ScaleTransform)item.RenderTransform;
            }

            DoubleAnimation xAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            Storyboard.SetTarget(xAnimation, itemTransform);
            Storyboard.SetTargetProperty(xAnimation, new PropertyPath(ScaleTransform.ScaleXProperty));
            xAnimation.To = 1.0;

            DoubleAnimation yAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            Storyboard.SetTarget(yAnimation, itemTransform);
            Storyboard.SetTargetProperty(yAnimation, new PropertyPath(ScaleTransform.ScaleYProperty));
            yAnimation.To = 1.0;

            var projection = (PlaneProjection)item.Projection;
            DoubleAnimation yRotationAnimation = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2.0)
            };
            Storyboard.SetTarget(yRotationAnimation, projection);
            Storyboard.SetTargetProperty(yRotationAnimation, new PropertyPath(PlaneProjection.RotationYProperty));
            yRotationAnimation.To = 0;

            storyboard.Children.Add(xAnimation);
            storyboard.Children.Add(yAnimation);
            storyboard.Children.Add(yRotationAnimation);

            storyboard.Begin();
            // Arrangement is unlocked as soon as the animation starts, not when it completes, so
            // selections are accepted during the closing animation.
            bCanArrange = true;
        }

        /// <summary>
        /// Walks up the visual tree to the first ancestor whose exact type is MainPage, and returns
        /// null if there is none.
        /// </summary>
        MainPage GetMainPage()
        {
            DependencyObject obj = VisualTreeHelper.GetParent(this);
            while (obj!=null && obj.GetType()!=typeof(MainPage))
                obj = VisualTreeHelper.GetParent(obj);
            if (obj==null)
                return null;
            else
                return (MainPage)obj;
        }

        /// <summary>
        /// Returns the image of the focused cover, which requires at least one cover to have been
        /// loaded.
        /// </summary>
        public ImageSource GetBookCover()
        {
            BookCover book = (BookCover)books.Items[FocusedItemIndex];
            return book.GetImageSource();
        }
    }
}
