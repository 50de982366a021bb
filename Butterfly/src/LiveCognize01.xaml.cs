/*
 * Shows a menu of category tiles and swaps that menu for an exercise control when a tile is
 * clicked. Each tile is a Canvas inside cvsSortContain, and its first child Image gets a numbered
 * picture. Mouse enter and leave only set cvsCurrentSort and nCurrentSortKey. A 125 ms
 * DispatcherTimer, started in Loaded, reads those two fields to step the hovered tile's image
 * sideways. An exit while an exercise is showing returns to the menu, and only an exit from the
 * menu raises Test_Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Windows.Threading;



namespace Butterfly
{
    public partial class LiveCognize01 : UserControl
    {
        /// <summary>
        /// Every instance shares this field, so the background picture is created only once and
        /// later controls reuse it.
        /// </summary>
        private static BitmapImage s_imgLCBk0 = null;

        /// <summary>
        /// Backing delegate for Test_Close; OnExitTest2 raises it only while the menu, not an
        /// exercise, is showing.
        /// </summary>
        private EventHandler mTestClose;
        private DispatcherTimer dispTimer;
        private Canvas cvsCurrentSort;
        /// <summary>
        /// Hover frame step: 0 means the next tick returns the image to rest, 1 to 3 are frames
        /// still to show, and 4 means the run is finished and the image stays where it is.
        /// </summary>
        private int nCurrentSortKey;

        public event EventHandler Test_Close
        {
            add
            {
                mTestClose += value;
            }
            remove
            {
                mTestClose -= value;
            }
        }

        public LiveCognize01()
        {
            InitializeComponent();
            dispTimer = new DispatcherTimer();
            // At 125 ms per tick, the three hover frames take three ticks to play.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 125);
            dispTimer.Tick += DispatchMessage;
            cvsCurrentSort = null;
            nCurrentSortKey = 0;

            if (s_imgLCBk0 == null) s_imgLCBk0 = new BitmapImage(new Uri(App.LocalUrl + "/books/cognize/bg_cognize.jpg"));

            // Picture numbers follow the child's position in cvsSortContain, so index 0 gets
            // bg_sort01.png and index 2 gets bg_sort03.png. Children that are not a Canvas still
            // use up a number.
            for( int i=0; i<cvsSortContain.Children.Count; i++ )
                if(cvsSortContain.Children[i].GetType() == typeof(Canvas))
                {
                    Canvas cvsSort = (Canvas)cvsSortContain.Children[i];
                    if( cvsSort.Children.Count > 0 )
                        if( cvsSort.Children[0].GetType() == typeof(Image))
                        {
                            Image imgSortEx = (Image)cvsSort.Children[0];
                            imgSortEx.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/cognize/bg_sort0" + (i+1).ToString() + ".png"));
                        }
                }

        }

        /// <summary>
        /// With a key of 1 to 3, each tick moves the image to X = -96 × key and advances the key,
        /// so keys 1, 2 and 3 give offsets -96, -192 and -288. Key 4 then blocks further moves. Key
        /// 0 puts X back at 0 and drops cvsCurrentSort, so the ticks do nothing until another tile
        /// is entered. The image's RenderTransform is read as a TranslateTransform.
        /// </summary>
        void DispatchMessage(object sender, EventArgs e)
        {
            // Returns when no tile is hovered or when the last frame has already been shown.
            if (cvsCurrentSort == null || nCurrentSortKey == 4) return;
            if (cvsCurrentSort.Children.Count > 0 )
            {
                if (cvsCurrentSort.Children[0].GetType() == typeof(Image))
                {
                    Image imgSortEx = (Image)cvsCurrentSort.Children[0];
                    TranslateTransform xform = (TranslateTransform)imgSortEx.RenderTransform;
                    if (xform != null)
                    {
                        if (nCurrentSortKey == 0)
                        {
                            cvsCurrentSort = null;
                            xform.X = 0;
                        }
                        else
                        {
                            xform.X = -96 * nCurrentSortKey;
                            nCurrentSortKey++;
                        }
                    }
                }
            }
        }

        private void LCT_Exit(object sender, EventArgs e)
        {
            // Takes the same path as a click on the exit control, with null event arguments.
            OnExitTest2(this, null);
        }

        private void OnExitTest2(object sender, MouseButtonEventArgs e)
        {
            // While an exercise is showing, exit goes back to the menu instead of closing the
            // control.
            if (cvsContain.Visibility == Visibility.Visible)
            {
                cvsSortContain.Visibility = Visibility.Visible;
                cvsContain.Visibility = Visibility.Collapsed;

                if (cvsContain.Children.Count > 0)
                {
                   LiveCognize01_Type01 LC = (LiveCognize01_Type01) cvsContain.Children[0];
                   // The exercise runs its own teardown before it is removed from the tree.
                   LC.OnBeforeClose();

                }
                cvsContain.Children.Clear();
            }
            else
            {
                if (mTestClose != null)
                {
                    // The window closes and a later open builds a new one, so the hover timer
                    // stops here; Loaded starts it again.
                    dispTimer.Stop();
                    mTestClose(sender, e);
                }
            }
        }

        private void OnStart(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// If another tile is still tracked, forcing key 0 through DispatchMessage resets its image
        /// at once instead of waiting for a tick. The new tile then starts at frame 1.
        /// </summary>
        private void Sort_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                if (cvsCurrentSort != null)
                {
                    nCurrentSortKey = 0;
                    DispatchMessage(this, null);
                }
                cvsCurrentSort = (Canvas)sender;
                nCurrentSortKey = 1;
            }
        }

        private void Sort_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                // Sets only the reset flag; the next timer tick moves the image back and clears
                // cvsCurrentSort.
                nCurrentSortKey = 0;
            }
        }

        private void Sort_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                Canvas cvsSender = (Canvas)sender;
                // The tile's Tag text picks which exercise LiveCognize01_Type01 builds.
                string sTag = cvsSender.Tag.ToString();

                //hide sort image
                cvsSortContain.Visibility = Visibility.Collapsed;

                //show exercise
                LiveCognize01_Type01 LC = new LiveCognize01_Type01(sTag);
                // When the exercise raises Exit_Command, LCT_Exit passes it to OnExitTest2, which
                // brings the menu back.
                LC.Exit_Command += new EventHandler(LCT_Exit);
                cvsContain.Children.Clear();
                cvsContain.Children.Add(LC);

                cvsContain.Visibility = Visibility.Visible;
            }
        }

        private void LiveCognize01_Loaded(object sender, RoutedEventArgs e)
        {

            LayoutRoot.Background = new ImageBrush { ImageSource = s_imgLCBk0 };

            // The timer runs from here until OnExitTest2 stops it just before raising Test_Close.
            dispTimer.Start();
        }

    }
}
