/*
 * Shows one number page: a picture and a stroke image chosen by the page id, plus a speaker that
 * plays an mp3 for that id. Create reads the page's XML and must run before playback, since the id
 * builds every path. PlayPage and the speaker click both go through PlayNum, which downloads the
 * audio once and replays the kept stream after that. Only PlayPage sets the flag that lets the
 * audio's end be reported through Page_PlayEnded.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using System.Net;
using System.Xml;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Threading;



namespace Butterfly
{
    public partial class LivePage_Num : UserControl, IPage
    {
        int nPageIndex;
        int nPageType;

        string PageId;
        /// <summary>
        /// True only during a play started by PlayPage; NumPlay_Ended and Stop clear it, so speaker
        /// clicks never report the page end.
        /// </summary>
        bool bPlayAll;
        MediaElement mewav;
        /// <summary>
        /// Downloaded audio, null until the first successful download.
        /// </summary>
        Stream streamNum;

        public event RoutedEventHandler Page_PlayEnded;

        public LivePage_Num()
        {
            InitializeComponent();
            mewav = new MediaElement();
            mewav.Volume = 0.8;
            mewav.MediaEnded += new RoutedEventHandler(NumPlay_Ended);
            LayoutRoot.Children.Add(mewav);
            bPlayAll = false;
        }


        /// <summary>
        /// Only whole-song play reports the page end, 1.5 s after the audio ends.
        /// </summary>
        private void NumPlay_Ended(object sender, RoutedEventArgs e)
        {
            if (bPlayAll)
            {
                if (Page_PlayEnded != null)
                {
                    App.After(1500, delegate { Page_PlayEnded(this, null); });
                }
                bPlayAll = false;
            }
        }

        public void PlayPage() 
        {
            bPlayAll = true;
            PlayNum();
        }

        public void ClearImage() 
        {
        }
        public void Stop()
        {
            // Stop on the media element raises no MediaEnded, so clearing the flag here keeps a
            // later speaker play from reporting the page end.
            bPlayAll = false;
            mewav.Stop();
        }
        public String PageNum
        {
            get
            {
                return pgNum.Text;
            }
            set
            {
                pgNum.Text = value;
                // Odd page indexes put the number and header on the left; even ones keep the
                // markup alignment.
                if ((this.PageIndex % 2) != 0)
                {
                    pgNum.HorizontalAlignment = HorizontalAlignment.Left;
                    pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }
        public int PageIndex { get { return nPageIndex; } set { nPageIndex = value; } }
        public int PageType { get { return nPageType; } set { nPageType = value; } }
        /// <summary>
        /// Reads nodes until the closing page element and stops there, leaving the reader on it.
        /// The text of an id element sets PageId and both image paths; for example, id 7 gives
        /// /books/math/7_s.png and /books/math/7_Pic.jpg. Always returns true.
        /// </summary>
        public bool Create(XmlReader xmlread)
        {
            string Current = "";
            bool bReadExit = false;

            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element: // The node is an element.
                        Current = xmlread.Name;
                        break;
                    case XmlNodeType.Text:
                        {
                            if (Current == "id")
                            {
                                this.PageId = xmlread.Value;
                                stkNum.StrokFile = "/books/math/" + PageId + "_s.png";
                                imgPic.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/math/" + PageId + "_Pic.jpg"));
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page") bReadExit = true;

                        break;
                }

                if (bReadExit)
                {
                    break;
                }
            }
            return true;
        }
        private void LivePage_Num_Loaded(object sender, RoutedEventArgs e)
        {
            // Index 0 and every even index get the off-white background; odd pages keep the markup
            // background.
            if(nPageIndex == 0 || (nPageIndex%2) == 0)
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
        }
        /// <summary>
        /// The stream is kept so later plays skip the download; failed downloads leave it null and
        /// the next play tries again, and count as ended so a whole-page play goes on.
        /// </summary>
        private void Num_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                streamNum = e.Result;
                mewav.SetSource(e.Result);
                mewav.Stop();
                mewav.Play();
            }
            else NumPlay_Ended(this, null);
        }
        
        void PlayNum()
        {
            // The first play downloads PageId.mp3 from the local base URL, and
            // Num_DownLoadCompleted plays it when it arrives.
            if (streamNum == null)
            {
                WebClient WC = new WebClient();
                WC.OpenReadCompleted += new OpenReadCompletedEventHandler(Num_DownLoadCompleted);
                WC.OpenReadAsync(new Uri(App.LocalUrl + "/books/math/" + PageId + ".mp3", UriKind.Absolute));
            }
            else
            {
                mewav.SetSource(streamNum);
                // Stop before Play restarts the clip from the beginning, even if it was paused or
                // had ended.
                mewav.Stop();
                mewav.Play();
            }
        }

        #region 点击和移入移出效果
        private void Speaker_Play(object sender, MouseButtonEventArgs e)
        {
            PlayNum();
        }

        private void Speaker_Enter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img = (Image)sender;
                TranslateTransform tt = (TranslateTransform)img.RenderTransform;
                // Hover shifts the speaker image 32 units left; the null check covers an image
                // without a transform.
                if( tt != null) tt.X = -32;
            }
        }

        private void Speaker_Leave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img = (Image)sender;
                TranslateTransform tt = (TranslateTransform)img.RenderTransform;
                if( tt != null) tt.X = 0;
            }
        }
        #endregion


    }
}
