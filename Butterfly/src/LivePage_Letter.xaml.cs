/*
 * Shows one letter page of an English book and plays its sounds through a single MediaElement that
 * all playback shares. Create reads the page id from the page XML, and that id builds every image
 * and mp3 path. PlayPage plays the letter clip, then the word clip, then raises Page_PlayEnded;
 * bPlayAll and bPlayLetter tell the shared end handler which of these steps has just finished.
 * Each clip is downloaded once and its stream is kept for later plays. Stop clears the whole-page
 * flag so that the pending steps do nothing.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Input;

namespace Butterfly
{
    public partial class LivePage_Letter : UserControl, IPage
    {
        private int nPageIndex;     //本页的页码
        private int nPageType;      //页面类型
        private string PageId;      //（电子）书本中本页的编号名
        private bool bPlayAll;      //是否播放整个页面，在播放结束后翻页
        /// <summary>
        /// Must be set before a clip starts, because ItemPlay_Ended reads it to tell a finished
        /// letter from a finished word.
        /// </summary>
        private bool bPlayLetter;   //是不是在播放字母
        private Stream streamLetter; //字母mp3流
        private Stream streamWord;   //单词mp3流
        private MediaElement mewav;
        /// <summary>
        /// Backing delegate of Page_PlayEnded; it is invoked only at the end of a whole-page play,
        /// never when a single clip is played alone.
        /// </summary>
        private RoutedEventHandler mWordPlayEnd;
              
        public LivePage_Letter()
        {
            InitializeComponent();

            mewav = new MediaElement();
            mewav.Volume = 0.8;
            // One handler serves both clips, since the letter and the word play through the same
            // element one after the other.
            mewav.MediaEnded += new RoutedEventHandler(ItemPlay_Ended);
            LayoutRoot.Children.Add(mewav);

            //先初始化成两个否，当在播放字母时，在字母播放事件里再调用单词的播放
            bPlayAll = false;
            bPlayLetter = false;
            mWordPlayEnd = null;
        }

        /// <summary>
        /// 播放结束事件，分别是在播放字母和播放单词时的结束事件。当在字母播放时，播放完字母时，
        /// 如果是在播放整页，就调用播放单词界面。而在播放单词时，则要来表示是在播放整页，所以调用
        /// 整页的播放完事件，用来通知LIveLetter，可以翻页了。
        /// </summary>
        void ItemPlay_Ended(object sender, RoutedEventArgs e)
        {
            if (bPlayLetter == true)
            {
                bPlayLetter = false;
                if (bPlayAll == true)
                {
                    // The flag is checked again when the delayed call runs, so a Stop during the
                    // 1000 wait keeps the word from starting.
                    App.After(1000, delegate { if (bPlayAll) PlayWord(); });
                }
            }
            else
            {
                //如果是在播放单词时，播完就完全停止播放
                if (bPlayAll == true)
                {
                    // Cleared first so the page sequence finishes only once, before listeners are
                    // told to turn the page.
                    bPlayAll = false;
                    if (mWordPlayEnd != null)
                    {
                        // Raised with a null argument after a 1500 wait given to App.After.
                        App.After(1500, delegate { mWordPlayEnd(this, null); });
                    }
                }
            }
        }

        /// <summary>
        /// 这个是播放整页结束播放单词时的事件处理
        /// </summary>
        public event RoutedEventHandler Page_PlayEnded
        {
            add { mWordPlayEnd += value; }
            remove { mWordPlayEnd -= value; }
        }

        /// <summary>
        /// 播放整页的命令，先播放字母mp3，播放完后，再调播放单词。
        /// 要设置bPlayAll，说明是要播放整页
        /// </summary>
        public void PlayPage()
        {
            // Set before PlayLetter so that the letter's end handler goes on to the word.
            bPlayAll = true;
            PlayLetter();
        }

        public void ClearImage()
        {
        }

        /// <summary>
        /// 停止播放，由于播放字母按了停止，记单词的播放就不要再开始了
        /// </summary>
        public void Stop()
        {
            // Clears the whole-page flag and stops the clip, so no word follows it and no page
            // turn is signalled.
            bPlayAll = false;
            mewav.Stop();
        }

        public string PageNum
        {
            get { return pgNum.Text; }
            set
            {
                // Alignment depends on PageIndex, so PageIndex should be set before this; for
                // example index 3 is odd and moves the number and header to the left, while an
                // even index keeps the layout's own alignment.
                pgNum.Text = value;

                //单数页，放在左边排
                if (this.PageIndex % 2 != 0)
                {
                    pgNum.HorizontalAlignment = HorizontalAlignment.Left;
                    pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }

        public int PageIndex
        {
            get { return nPageIndex; }
            set { nPageIndex = value; }
        }

        public int PageType
        {
            get { return nPageType; }
            set { nPageType = value; }
        }

        /// <summary>
        /// 解析每一页的配置文件，来设置每一个元件的内容
        /// </summary>
        public bool Create(System.Xml.XmlReader xmlread)
        {
            // Holds the name of the last element opened, so that a text node can be matched to its
            // tag.
            string sNoteType = "";
            bool bcontinue = false;

            //开始分析页配置文件
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case System.Xml.XmlNodeType.Element:
                        sNoteType = xmlread.Name;
                        break;
                    case System.Xml.XmlNodeType.Text:

                        if (sNoteType == "id")
                        {
                            // Every asset path comes from this id; for an id of p1 the lower
                            // stroke file is /books/english/p1_s_lower.png and the letter sound is
                            // /books/english/p1.mp3.
                            PageId = xmlread.Value;

                            //手写笔顺表
                            stkLower.StrokFile = "/books/english/" + PageId + "_s_lower.png";
                            stkUpper.StrokFile = "/books/english/" + PageId + "_s_upper.png";

                            //图片和单词
                            imgPic.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/english/" + PageId + "_Pic.jpg"));
                            imgWord.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/english/" + PageId + "_Word.png"));
                        }
    
                        break;

                    // Reading stops at the closing page tag, so that later content stays unread in
                    // the reader; any other end tag lets the loop go on.
                    case System.Xml.XmlNodeType.EndElement:
                        //如果是page结束符，就结束
                        if (xmlread.Name == "page")
                            bcontinue = true;
                        break;

                    case System.Xml.XmlNodeType.Attribute:
                        //暂时不用做任意
                        break;

                    default:
                        break;
                }//end of switch

                if (bcontinue == true)
                {
                    break;
                }
            }

            // Returns true whether or not an id was found.
            return true;
        }

        private void LivePage_Letter_Loaded(object sender, RoutedEventArgs e)
        {
            // Even indices, zero included, get a light off-white background; odd pages keep the
            // default one.
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
        }

        private void imgWord_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void MLB_ImageWord(object sender, MouseButtonEventArgs e)
        {
            // Clicking the word image plays only the word and leaves bPlayAll unchanged.
            PlayWord();
        }

        /// <summary>
        /// 下载单词的mp3，下载后缓冲
        /// </summary>
        void Word_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // The stream is kept so later plays skip the download. On error nothing plays and the
            // word counts as ended, so a whole-page play still signals the page turn.
            if (e.Error == null)
            {
                // Kept so that PlayWord can play it again without downloading.
                streamWord = e.Result;
                mewav.SetSource(e.Result);
                // Stopping before Play makes the clip start again from the beginning.
                mewav.Stop();
                mewav.Play();
            }
            else ItemPlay_Ended(this, null);
        }

        /// <summary>
        /// 播放单词
        /// </summary>
        private void PlayWord()
        {
            // Cleared first, so the end handler treats this clip as the word, which is the last
            // step of a whole-page play.
            bPlayLetter = false;

            // The first play downloads the word mp3 and plays it from Word_DownLoadCompleted;
            // later plays reuse the kept stream.
            if (streamWord == null)
            {
                WebClient wStream = new WebClient();
                wStream.OpenReadCompleted += new OpenReadCompletedEventHandler(Word_DownLoadCompleted);
                wStream.OpenReadAsync(new Uri(App.LocalUrl + "/books/english/" + PageId + "_word.mp3"));
            }
            else
            {
                mewav.SetSource(streamWord);
                mewav.Stop();
                mewav.Play();
            }
        }

        /// <summary>
        /// 下载字母的mp3，下载后缓冲
        /// </summary>
        void Letter_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // On error nothing plays and the letter counts as ended, so a whole-page play goes on.
            if (e.Error == null)
            {
                streamLetter = e.Result;
                mewav.SetSource(e.Result);
                mewav.Stop();
                mewav.Play();
            }
            else ItemPlay_Ended(this, null);
        }

        /// <summary>
        /// 播放字母。向服务器要求MP3，下载完成后播放
        /// </summary>
        private void PlayLetter()
        {
            // Set before the download begins, because the end handler may run from a failed
            // download before any audio plays.
            bPlayLetter = true;

            if (streamLetter == null)
            {
                WebClient wStream = new WebClient();
                wStream.OpenReadCompleted += new OpenReadCompletedEventHandler(Letter_DownLoadCompleted);
                wStream.OpenReadAsync(new Uri(App.LocalUrl + "/books/english/" + PageId + ".mp3"));
            }
            else
            {
                //如果是第二次播放，则直接播放，不用下载而了
                mewav.SetSource(streamLetter);
                mewav.Stop();
                mewav.Play();
            }
        }

        /// <summary>
        /// 这是播放小喇叭被点击后的处理
        /// </summary>
        private void Speaker_Play(object sender, MouseButtonEventArgs e)
        {
            // The speaker plays only the letter; the word follows only if a whole-page play is
            // running.
            PlayLetter();                                    
        }
    }
}
