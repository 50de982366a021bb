/*
 * A vocabulary page showing a picture, an English word with its Chinese meaning, and an example
 * sentence with its translation, all filled in by Create from the book XML. The word and sentence
 * audio are downloaded from the local site on first use, kept as streams for replays, and played
 * through one MediaElement. PlayPage waits 1.2 s on dispTimer, plays the word, pauses, plays the
 * sentence, waits 1.2 s again and raises Page_PlayEnded. nPlayIndex, bPlayAll and nTimerMessage
 * carry that sequence between the timer, download and MediaEnded handlers. Clicks replay single
 * clips, and hovering fades the translations in and out.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml;
using System.IO;
using System.Net;
using System.Windows.Browser;
using System.Threading;
using System.Windows.Threading;

using System.Windows.Documents;


namespace Butterfly
{
    public partial class LivePage_Word : UserControl, IPage
    {
        //--------------------------------------------------------------------
        // 类成员
        //--------------------------------------------------------------------		
        IEasingFunction AnimationFunction;    // 动画类型
        int nPageIndex;         // 页面序号
        int nPageType;         // 页面类型: 0-普通页面，1-数学页面，2-手指页面  
        string PageId;
        /// <summary>
        /// These hold the downloaded audio for the sentence and the word; each stays null until its
        /// first successful download, after which plays reuse it.
        /// </summary>
        System.IO.Stream streamSentence;
        System.IO.Stream streamWord;
        MediaElement mewav;
        Storyboard _storyboard;
        /// <summary>
        /// This records which clip is playing: 0 for the word, 1 for the sentence, -1 for none.
        /// Sound_MediaEnded uses it to undo the right highlight and choose the next step.
        /// </summary>
        int nPlayIndex;
        /// <summary>
        /// This is true only during the automatic word-then-sentence run that PlayPage starts.
        /// </summary>
        bool bPlayAll;
        DispatcherTimer dispTimer;
        /// <summary>
        /// This decides what the next dispTimer tick does: 1 starts the automatic run, 0 raises
        /// Page_PlayEnded, and -1 does nothing.
        /// </summary>
        int nTimerMessage;

        // 页面播放完毕事件
        public event RoutedEventHandler Page_PlayEnded;

        //--------------------------------------------------------------------
        // 类构造函数
        //--------------------------------------------------------------------		
        public LivePage_Word()
        {
            InitializeComponent();

            _storyboard = new Storyboard();

            // 准备声音播放
            mewav = new MediaElement();
            mewav.Volume = 0.8;
            // One handler serves both clips and tells them apart through nPlayIndex.
            mewav.MediaEnded += new RoutedEventHandler(Sound_MediaEnded);

            AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            nPlayIndex = -1;
            LayoutRoot.Children.Add(mewav);

            // 播放页面
            bPlayAll = false;
            dispTimer = new DispatcherTimer();
            // The same 1.2 s delay applies before the automatic run starts and before the end
            // event is raised.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 1200);  // 1.2秒
            dispTimer.Tick += new EventHandler(DispatchMessage);
            nTimerMessage = -1;
        }

        // 处理延时消息
        void DispatchMessage(object sender, EventArgs e)
        {
            // The timer is stopped first, so each Start produces exactly one tick.
            dispTimer.Stop();

            // 是否为页面播放结束
            if (nTimerMessage == 0)
            {
                // Message 0 is queued only when a handler was attached, so this call has no null
                // check.
                Page_PlayEnded(this, null);
            }
            // 开始播放页面
            else if (nTimerMessage == 1)
            {
                // The automatic run starts from the word; bPlayAll tells Sound_MediaEnded to
                // continue to the sentence.
                bPlayAll = true;
                nPlayIndex = 0;
                PlayWord();
            }

            // The message is reset so that a later tick without a new message does nothing.
            nTimerMessage = -1;
        }

        // 声音播放结束
        void Sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Undoes the highlight of the clip that just ended (the red word or the red sentence
            // border). This also runs for single clicked clips, and with null args when a download
            // fails.
            if (nPlayIndex == 0)
            {
                tbEng.Foreground = new SolidColorBrush(Colors.Black);
            }
            else if (nPlayIndex == 1)
            {
                bdSEng.BorderBrush = null;
            }

            if (bPlayAll)
            {
                if (nPlayIndex == 0)
                {
                    // A one-second pause between the word and the sentence.
                    nPlayIndex = 1;
                    // The delegate checks bPlayAll again, so a Stop during the pause keeps the
                    // sentence from starting.
                    App.After(1000, delegate { if (bPlayAll) PlaySentence(); });
                }
                else if (nPlayIndex == 1)
                {
                    // This ends the run; the end event waits for the 1.2 s timer instead of being
                    // raised here.
                    bPlayAll = false;
                    nPlayIndex = -1;

                    // 播放页面事件
                    if (Page_PlayEnded != null)
                    {
                        nTimerMessage = 0;
                        dispTimer.Start();
                    }
                }
            }
        }

        //--------------------------------------------------------------------
        // 题目展示启动
        //--------------------------------------------------------------------
        public void PlayPage()
        {
            // Playback does not start here but on the tick 1.2 s later; ClearImage or Stop before
            // then cancels it.
            nTimerMessage = 1;    // 播放页面通知
            dispTimer.Start();
        }

        //--------------------------------------------------------------------
        // 清除当前立即图像
        //--------------------------------------------------------------------
        public void ClearImage()
        {
            // Cancels a pending start or end notification; audio already playing keeps going.
            dispTimer.Stop();
        }

        //--------------------------------------------------------------------
        // 声音播放停止
        //--------------------------------------------------------------------
        public void Stop()
        {
            // Clear bPlayAll before stopping the media. Any later MediaEnded handling then stays
            // in single-clip mode. A start still waiting on the timer is cancelled too.
            bPlayAll = false;
            mewav.Stop();
            dispTimer.Stop();
        }

        //--------------------------------------------------------------------
        // 页码字符
        //--------------------------------------------------------------------      
        public string PageNum
        {
            get
            {
                return pgNum.Text;
            }

            set
            {
                pgNum.Text = value;
                // Odd pages move the number and header to the left, and nothing moves them back,
                // so PageIndex must be set before PageNum for the alignment to match the page.
                if (PageIndex % 2 != 0)
                {
                    pgNum.HorizontalAlignment = HorizontalAlignment.Left;
                    pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }

        //--------------------------------------------------------------------
        public int PageIndex
        {
            get
            {
                return nPageIndex;
            }

            set
            {
                nPageIndex = value;
            }
        }

        //--------------------------------------------------------------------
        public int PageType
        {
            get
            {
                return nPageType;
            }

            set
            {
                nPageType = value;
            }
        }


        //--------------------------------------------------------------------
        // 创建页面
        //--------------------------------------------------------------------
        public bool Create(XmlReader xmlread)
        {
            // nodename keeps the name of the last opened element, and each text node is routed by
            // it.
            string nodename = "";
            bool bReadMark = false;
            string strEng = "";

            // Reading continues until the closing page tag, or to the reader's end if none comes;
            // the method returns true in every case.
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    // 读取标记名
                    case XmlNodeType.Element:
                        nodename = xmlread.Name;
                        break;

                    // 读取文本
                    case XmlNodeType.Text:
                        {
                            // 读取id
                            if (nodename == "id")
                            {
                                PageId = xmlread.Value;
                                // The id names the picture and also, in PlayWord and PlaySentence,
                                // the audio files, so it must be read before any playback.
                                imgPic.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/english/" + PageId + ".jpg"));
                            }

                            // 读取单词
                            else if (nodename == "eng")
                            {
                                // The word is kept for the seng branch below, so eng must come
                                // before seng in the XML for the highlight to work.
                                strEng = xmlread.Value;
                                tbEng.Text = strEng;
                            }

                            // 读取单词中文翻译
                            else if (nodename == "ch")
                            {
                                tbCh.Text = xmlread.Value;
                            }

                            // 读取句式
                            else if (nodename == "seng")
                            {
                                string strSEng = xmlread.Value;
                                if (strEng.Length == 0)
                                {
                                    tbSEng.Text = strSEng;
                                }
                                else
                                {
                                    int nStart = strSEng.IndexOf(strEng, StringComparison.OrdinalIgnoreCase);
                                    if (nStart == -1)
                                    {
                                        tbSEng.Text = strSEng;
                                    }
                                    else
                                    {
                                        Run s1 = new Run();
                                        s1.Text = strSEng.Substring(0, nStart);
                                        tbSEng.Inlines.Add(s1);

                                        Run s2 = new Run();
                                        s2.Text = strSEng.Substring(nStart, strEng.Length);
                                        s2.Foreground = new SolidColorBrush(Colors.Red);
                                        tbSEng.Inlines.Add(s2);

                                        Run s3 = new Run();
                                        s3.Text = strSEng.Substring(nStart + strEng.Length);
                                        tbSEng.Inlines.Add(s3);
                                    }
                                }
                            }

                            // 读取中文翻译
                            else if (nodename == "sch")
                            {
                                tbSCh.Text = xmlread.Value;
                            }
                         }
                        break;

                    // 读取页面结尾
                    case XmlNodeType.EndElement:
                        // Only the page's own end tag stops reading; the fields' end tags pass
                        // through.
                        if (xmlread.Name == "page")
                            bReadMark = true;
                        break;

                    default:
                        break;
                }

                // 完成读取
                if (bReadMark)
                    break;
            }
            return true;
        }

        //--------------------------------------------------------------------
        // 页面加载
        //--------------------------------------------------------------------
        private void LivePage_Word_Loaded(object sender, RoutedEventArgs e)
        {
            // 处理页面背景
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                // Even indices get the same near-white fill as on LivePage.
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
        }

        //--------------------------------------------------------------------
        // 鼠标点击
        //--------------------------------------------------------------------
        private void imgWord_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        //--------------------------------------------------------------------
        // 图片点击
        //--------------------------------------------------------------------
        private void MLB_ImageWord(object sender, MouseButtonEventArgs e)
        {
            // Clicking the picture plays the word alone and does not set bPlayAll.
            PlayWord();
        }

        //--------------------------------------------------------------------
        // 内存读取MP3完成
        //--------------------------------------------------------------------
        private void Word_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // Keep the downloaded stream so later plays use it instead of downloading again.
                // On error nothing plays and nPlayIndex keeps its old value; an automatic run
                // (which set it to 0) goes on as if the word had ended.
                streamWord = e.Result;
                mewav.SetSource(e.Result);
                mewav.Stop();
                mewav.Play();
                // Red marks the word while it plays, and Sound_MediaEnded turns it back to black.
                tbEng.Foreground = new SolidColorBrush(Colors.Red);
                nPlayIndex = 0;
            }
            else if (bPlayAll) Sound_MediaEnded(this, null);
        }

        //----------------------------------------------------------------
        void PlayWord()
        {
            // With no cached audio yet, the word is fetched asynchronously; playback, the red
            // colour and nPlayIndex = 0 then come from Word_DownLoadCompleted.
            if (streamWord == null)
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(Word_DownLoadCompleted);
                client.OpenReadAsync(new Uri(App.LocalUrl + "/books/english/" + PageId + "_w.mp3"));
            }
            else
            {
                // Replays reuse the stream kept from the first download.
                mewav.SetSource(streamWord);
                mewav.Stop();
                mewav.Play();
                tbEng.Foreground = new SolidColorBrush(Colors.Red);
                nPlayIndex = 0;
            }
        }

        //--------------------------------------------------------------------
        // 内存读取MP3完成
        //--------------------------------------------------------------------
        private void Sentence_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // On error the sentence counts as ended: its border goes and an automatic run ends.
            if (e.Error == null)
            {
                // The stream is cached for later plays, the same way as streamWord.
                streamSentence = e.Result;
                mewav.SetSource(e.Result);
                mewav.Stop();
                mewav.Play();
            }
            else Sound_MediaEnded(this, null);
        }

        //----------------------------------------------------
        // 播放英语句式
        //----------------------------------------------------
        void PlaySentence()
        {
            // The red border goes on at once, even while the audio is still downloading.
            // Sound_MediaEnded removes it when nPlayIndex is 1.
            bdSEng.BorderBrush = new SolidColorBrush(Colors.Red);
            nPlayIndex = 1;

            // The first play downloads PageId + "_s.mp3", and later plays reuse streamSentence.
            if (streamSentence == null)
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(Sentence_DownLoadCompleted);
                client.OpenReadAsync(new Uri(App.LocalUrl + "/books/english/" + PageId + "_s.mp3"));
            }
            else
            {
                mewav.SetSource(streamSentence);
                mewav.Stop();
                mewav.Play();
            }
        }


        //--------------------------------------------------------------------
        // 英语单词鼠标移动、产生动画
        //--------------------------------------------------------------------
        private void Eng_MouseEnter(object sender, MouseEventArgs e)
        {

            // Hovering the word fades in tbCh, and hovering the sentence fades in tbSCh.
            if (sender.Equals(tbEng))
            {
                ShowChinese(tbCh, true);
            }
            else if (sender.Equals(tbSEng))
            {
                ShowChinese(tbSCh, true);
            }
        }

        //--------------------------------------------------------------------
        // 英语单词鼠标离开动画
        //--------------------------------------------------------------------
        private void Eng_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.Equals(tbEng))
            {
                ShowChinese(tbCh, false);
            }
            else if (sender.Equals(tbSEng))
            {
                ShowChinese(tbSCh, false);
            }
        }
        //--------------------------------------------------------------------
        // 显示中文动画
        //--------------------------------------------------------------------
        private void ShowChinese(object sender, bool visible)
        {
            // Only TextBlocks are animated; any other target is ignored.
            if (sender.GetType() == typeof(TextBlock))
            {
                // One storyboard serves every fade; the running one is stopped and emptied, so a
                // new hover cancels any fade still in progress.
                _storyboard.Stop();
                _storyboard.Children.Clear();

                TextBlock t = (TextBlock)sender;

                // The fade-in takes 5 s and the fade-out 1 s, both eased out by the cubic ease set
                // in the constructor.
                DoubleAnimation da = new DoubleAnimation { 
                    EasingFunction = AnimationFunction, 
                    Duration = TimeSpan.FromSeconds(visible ? 5 : 1)
                };
                Storyboard.SetTarget(da, t);
                Storyboard.SetTargetProperty(da, new PropertyPath(TextBlock.OpacityProperty));
                if (visible)
                {
                    // Explicit From values make each fade jump to its start: leaving halfway
                    // through a fade-in snaps the opacity to 0.9, then fades it down to 0.
                    da.From = 0.0;
                    da.To = 0.9;
                }
                else
                {
                    da.From = 0.9;
                    da.To = 0.0;
                }

                _storyboard.Children.Add(da);
                _storyboard.Begin();
            }
        }

        //--------------------------------------------------------------------
        // 鼠标点击英语单词，发音播放
        //--------------------------------------------------------------------
        private void Eng_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks play one clip on demand, separate from the automatic run.
            if (sender.Equals(tbEng))
            {
                PlayWord();
            }
            else if (sender.Equals(tbSEng))
            {
                PlaySentence();

            }
        }
    }
}
