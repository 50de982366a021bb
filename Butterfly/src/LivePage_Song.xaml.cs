/*
 * Shows a song page: a lyrics layout downloaded as XAML and an mp3 downloaded on first play, with
 * each timed lyric line coloured character by character as it is sung. XAML_ReadCompleted turns
 * each line's Tag into a length and start times, held in parallel lists sorted by start, and
 * splits the line's text into one Run per character. Playback is either the whole song (bPlayAll)
 * or one clicked line (PlayingIndex set, bPlayAll false). A 100 ms timer reads the media position
 * to colour lines and to end a single line, and after the download a 500 ms one-shot timer starts
 * the requested play.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;

using System.Net;
using System.Xml;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Collections.Generic;




namespace Butterfly
{
    public partial class LivePage_Song : UserControl,IPage
    {
        IEasingFunction AnimationFunction;
        int nPageIndex;
        int nPageType;
        /// <summary>
        /// Static, so the counts are shared by every song page.
        /// </summary>
        private static int countRight;
        private static int countWrong;

        /// <summary>
        /// Lyric lines that carry timing, in document order; lines_spantime holds each line's
        /// length in tenths of a second at the same index.
        /// </summary>
        List<TextBlock> lines;
        List<int> lines_spantime;
        /// <summary>
        /// First start time parsed for each line, at that line's index.
        /// </summary>
        List<int> lines_pos;
        /// <summary>
        /// lines_key_index and lines_key_pos are parallel and sorted ascending by start time: entry
        /// i says that lines[lines_key_index[i]] starts at lines_key_pos[i] tenths of a second. One
        /// line can own several entries.
        /// </summary>
        List<int> lines_key_index;
        List<int> lines_key_pos;
        List<int> lines_key_playing;


        #region 页属性

        string PageId;
        string PageName;

        DispatcherTimer dispTimer;
        /// <summary>
        /// One-shot delay between a finished song download and the play that was requested.
        /// </summary>
        DispatcherTimer dispTimer2;

        MediaElement meSong;
        /// <summary>
        /// Index into the key lists of the line being highlighted, or -1 when none is.
        /// </summary>
        int PlayingIndex;
        bool bPlayAll;
        StackPanel songText;
        /// <summary>
        /// LastFontSize is a line's size before hover enlarged it; LastPlayingFontSize is the size
        /// to restore when the highlighted line ends.
        /// </summary>
        double LastFontSize;
        double LastPlayingFontSize;
        
        #endregion

        public event RoutedEventHandler Page_PlayEnded;

        Stream SongStream;

        public LivePage_Song()
        {
            InitializeComponent();

            lines = new List<TextBlock>();
            lines_spantime = new List<int>();
            lines_pos = new List<int>();
            lines_key_index = new List<int>();
            lines_key_pos = new List<int>();
            lines_key_playing = new List<int>();
            
            nPageIndex = -1;
            nPageType = 0;
            Page_PlayEnded = null;
            PageId = "";
            PageName = "";
            PlayingIndex = -1;
            
            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            dispTimer.Tick += new EventHandler(Timer_Tick);

            dispTimer2 = new DispatcherTimer();
            dispTimer2.Interval = new TimeSpan(0, 0, 0, 0, 500);
            dispTimer2.Tick += new EventHandler(Timer_Tick2);
            
            bPlayAll = false;
            songText = null;
            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };

            LastFontSize = 14;
            LastPlayingFontSize = 14;
            meSong = new MediaElement();
            meSong.Volume = 0.8;
            meSong.AutoPlay = false;
            LayoutRoot.Children.Add(meSong);
            meSong.MediaEnded += new RoutedEventHandler(Song_PlayEnded);

            SongStream = null;
            bBeginDownload = false;
            nDownloadPlayLine = -1;

            bPageCompleted = false;
        }

        /// <summary>
        /// Runs on MediaEnded and is also called directly by Stop and by a failed download. With
        /// the repeat toggle checked and audio present, a whole-song play restarts instead of
        /// ending; otherwise, when a listener is attached, the page end is reported and whole-song
        /// mode is cleared.
        /// </summary>
        private void Song_PlayEnded(object sender, RoutedEventArgs e)
        {
            bool bRepeat = false;
            if (bPlayAll)
            {
                if (btnRepeat.IsChecked.HasValue && btnRepeat.IsChecked.Value && SongStream != null)
                {
                    bRepeat = true;                
                    meSong.Stop();
                    meSong.Play();
                }
                else if (Page_PlayEnded != null)
                {
                    Page_PlayEnded(this, e);
                    bPlayAll = false;
                }
            }
            
            if(!bRepeat && btn1.Text == "停止") btn1.Text = "播放";

            PlayingIndex = -1;

        }

        /// <summary>
        /// Gives the first pos runs the line's own foreground, which SetLineColor(int) sets to
        /// black, so the sung part turns from red to black. pos is capped at the run count, so 1000
        /// recolours the whole line.
        /// </summary>
        private void SetLineColor(TextBlock tb, int pos)
        {
            for (int i = 0; i < Math.Min(pos, tb.Inlines.Count); i++)
            {
                if (tb.Inlines[i].GetType() == typeof(Run))
                {
                    Run ri = (Run)tb.Inlines[i];
                    if( !(ri.Foreground.Equals(tb.Foreground)) )ri.Foreground = tb.Foreground;
                }
            }
        }

        /// <summary>
        /// Marks a line as starting: every character run turns red and the line's foreground turns
        /// black, ready for the progress colouring that follows.
        /// </summary>
        private void SetLineColor(int nline)
        {
            TextBlock tb = lines[nline];
            for (int i = 0; i < tb.Inlines.Count; i++)
            {
                if (tb.Inlines[i].GetType() == typeof(Run))
                {
                    Run ri = (Run)tb.Inlines[i];
                    ri.Foreground = new SolidColorBrush(Colors.Red);
                }
            }
            tb.Foreground = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Every 100 ms, and only once the stream is downloaded: with a line highlighted, it
        /// advances or finishes that line; with none and a whole-song play running, it looks for
        /// the line whose window contains the current position.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if(SongStream != null)
            {
                if(PlayingIndex != -1)
                {
                    int nline = lines_key_index[PlayingIndex];
                    // A zero length skips the line's progress, which also keeps the division below
                    // from dividing by zero.
                    if( lines_spantime[nline] > 0)
                    {
                        int tm = (int)meSong.Position.TotalMilliseconds - lines_key_pos[PlayingIndex]*100;
                        TextBlock tb = lines[nline];
                        // The line ends once more than its length has passed since its start. A
                        // single-line play stops the audio here; a whole-song play keeps going,
                        // and the next tick picks the next line.
                        if (tm > lines_spantime[nline] * 100)
                        {
                            if(!bPlayAll) meSong.Stop();
                            PlayingIndex = -1;
                            SetLineColor(tb, 1000);
                            tb.FontSize = LastPlayingFontSize;
                        }
                        else
                        {
                            // The coloured characters grow linearly with time: a 10-character line
                            // of length 40 (4 s), 1000 ms in, gives 10*1000/4000 = 2 characters.
                            int pos = tb.Inlines.Count * tm / (lines_spantime[nline] * 100);
                            SetLineColor(tb, pos);
                        }
                    }
                }
                else if(bPlayAll)
                {
                    for (int i = 0; i < lines_key_pos.Count; i++)
                    {
                        int tm = (int)meSong.Position.TotalMilliseconds;
                        // A start of 50 and a length of 30 give the window from 5000 ms up to, but
                        // not including, 8000 ms; the first matching entry in sorted order wins.
                        if (tm >= lines_key_pos[i] * 100 && tm < (lines_key_pos[i] + lines_spantime[lines_key_index[i]])*100)
                        {
                            // The size before enlarging to 14 is kept so the line can be restored
                            // when it ends.
                            LastPlayingFontSize = lines[lines_key_index[i]].FontSize;
                            if(lines[lines_key_index[i]].FontSize < 14) lines[lines_key_index[i]].FontSize = 14;
                            SetLineColor(lines_key_index[i]);
                            PlayingIndex = i;
                            break;
                        }
                    }
                }
            }
        }
        
        public static int CountWrong
        {
            get { return countWrong; }
            set { countWrong = value; }
        }
        public static int CountRight
        {
            get { return countRight; }
            set { countRight = value; }
        }


        public void PlayPage() 
        {
            bPlayAll = true;
            // With audio already downloaded the song restarts from the beginning; otherwise it is
            // downloaded and Timer_Tick2 starts it.
            if (SongStream != null)
            {
                bPlayAll = true;
                meSong.Stop();
                meSong.Play();
            }
            else DownLoadSong(-1);
        }

        public void ClearImage() 
        {
            // Loaded restarts only the highlight timer.
            dispTimer.Stop();
            dispTimer2.Stop();
        }
        public void Stop()
        {
            bPlayAll = false;
            meSong.Stop();
            // Stop raises no MediaEnded, so the song is ended here: the line being sung gets its
            // colour and size back, the button reads "播放" again and the lines take clicks.
            if (PlayingIndex != -1)
            {
                SetLineColor(lines[lines_key_index[PlayingIndex]], 1000);
                lines[lines_key_index[PlayingIndex]].FontSize = LastPlayingFontSize;
            }
            Song_PlayEnded(this, null);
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
                // Odd indexes move the number and header to the left; LivePage_Song_Loaded gives
                // even pages their own layout.
                if( (this.PageIndex%2) != 0)
                {
                    pgNum.HorizontalAlignment = HorizontalAlignment.Left;
                    pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
                }
            }
        }
        public int PageIndex { get { return nPageIndex; } set { nPageIndex = value; } }
        public int PageType { get { return nPageType; } set { nPageType = value; } }
        /// <summary>
        /// Reads nodes until the closing page element and stops there. The text of id and name
        /// elements becomes PageId and PageName, which form the paths /books/{name}/{id}.xaml and
        /// .mp3, so this must run before the page loads. Always returns true.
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
                            }
                            else if (Current == "name")
                            {
                                this.PageName = xmlread.Value;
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

        /// <summary>
        /// nline indexes the key lists, not lines. Without audio the request is handed to
        /// DownLoadSong, and Timer_Tick2 replays it after the download.
        /// </summary>
        void PlayOneLine(int nline)
        {
            if(SongStream == null)
            {
                DownLoadSong(nline);
            }
            else
            {
                if (lines_key_index[nline] < lines.Count)
                {
                    SetLineColor(lines_key_index[nline]);
                    int nPos = lines_key_pos[nline];

                    meSong.Stop();
                    // Positions are in tenths of a second: 123 gives 12 s plus 3*100 ms, that is
                    // 12.3 s.
                    meSong.Position = new TimeSpan(0, 0, 0, nPos / 10, nPos % 10 * 100);
                    meSong.Play();
                    // Set after Play so the next timer tick measures progress from this start.
                    // Every caller has bPlayAll false here, so the timer stops the audio at the
                    // line's end.
                    PlayingIndex = nline;
                }
            }
        }

        /// <summary>
        /// A TextBlock reading "播放" or "停止" is treated as the play/stop button; any other one is
        /// looked up among the lyric lines.
        /// </summary>
        void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)) return;
            // While a single line plays, every click is ignored.
            if (!bPlayAll && PlayingIndex != -1) return;
            TextBlock tbTemp = (TextBlock)sender;
            if(tbTemp.Text == "播放")
            {
                if(SongStream != null)
                {
                    tbTemp.Text = "停止";
                    bPlayAll = true;
                    meSong.Stop();
                    meSong.Play();
                }
                else DownLoadSong(-1);
            }
            else 
            {
                if(tbTemp.Text == "停止")
                {
                    if(SongStream != null && bPlayAll)
                    {
                        tbTemp.Text = "播放";
                        bPlayAll = false;
                        PlayingIndex = -1;
                        meSong.Stop();
                    }
                }

                // Lines can be played only when nothing is playing, including right after the stop
                // above.
                if (bPlayAll || PlayingIndex != -1) return;
                for (int i = 0; i < lines_key_index.Count; i++)
                {
                    // The key lists are sorted, so the first match is the line's earliest start.
                    if (tbTemp.Equals(lines[lines_key_index[i]]))
                    {
                        // LastFontSize still holds the size from before hover enlarged the line,
                        // so that size comes back when the line ends.
                        LastPlayingFontSize = LastFontSize;
                        PlayOneLine(i);
                        return;
                    }
                }
            }
        }

        void Line_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tbTemp = (TextBlock)sender;
            tbTemp.TextDecorations = TextDecorations.Underline;
            if(tbTemp.Text == "播放" || tbTemp.Text == "停止")
                tbTemp.Foreground = new SolidColorBrush(Colors.Blue);
            else
            {
                // Lyric lines are kept at size 14 or more while hovered, and the earlier size is
                // restored on leave.
                LastFontSize = tbTemp.FontSize;
                if (tbTemp.FontSize < 14)
                {
                    tbTemp.FontSize = 14;
                }

                tbTemp.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        void Line_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tbTemp = (TextBlock)sender;
            tbTemp.TextDecorations = null;
            if(tbTemp.Text == "播放" || tbTemp.Text == "停止")
                tbTemp.Foreground = new SolidColorBrush(Colors.Gray);
            else
            {
                tbTemp.FontSize = LastFontSize;
                tbTemp.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        /// <summary>
        /// Loads the downloaded layout as a Canvas, dims its image, switches lyric lines to the
        /// Simsun font when App.fsSimsun is loaded, and builds the timing lists from each line's
        /// Tag.
        /// </summary>
        void XAML_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Stream stream = e.Result;

                if (stream.Length > 0)
                {
                    StreamReader sr = new StreamReader(stream);
                    Canvas myCanvas = (Canvas)XamlReader.Load(sr.ReadToEnd());
                    sr.Close();
                    LayoutRoot.Children.Add(myCanvas);

                    object TempImage = myCanvas.FindName("imgX");
                    if(TempImage != null && TempImage.GetType() == typeof(Image))
                    {
                        Image imgX = (Image)TempImage;
                        imgX.Opacity = 0.3;
                        // The local jpg replaces the image's source only when the local and web
                        // bases differ or no user id is set.
                        if( App.LocalUrl != App.HttpUrl || App.UserId.Length <= 0) imgX.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/songs/" + PageId + ".jpg", UriKind.Absolute));
                    }

                    object StackSong = myCanvas.FindName("SongText");
                    if(StackSong != null && StackSong.GetType() == typeof(StackPanel))
                    {
                        songText = (StackPanel)StackSong;
                        for (int i = 0; i < songText.Children.Count; i++)
                        {
                            if (songText.Children[i].GetType() == typeof(TextBlock))
                            {
                                TextBlock tb = (TextBlock)songText.Children[i];
                                if (App.fsSimsun != null)
                                {
                                    tb.FontSource = App.fsSimsun;
                                    tb.FontFamily = new FontFamily("Simsun");
                                }

                                #region 获取tag里的数据，第一个为行拍长度，后面的为每个字的节拍
                                if (tb.Tag != null && tb.Tag.ToString().Length > 0)
                                {
                                    string strTag = tb.Tag.ToString();
                                    // The Tag format is length;start,start,... with values in
                                    // tenths of a second; for example, "30;50,210" is a 3 s line
                                    // sung at 5 s and at 21 s. Only the first character of each
                                    // part is checked as a digit.
                                    int x = strTag.IndexOf(';');
                                    if (x > 0)
                                    {
                                        string strValue = strTag.Substring(0, x);
                                        string strIndex = strTag.Substring(x + 1);

                                        if (strValue.Length > 0 && strValue[0] >= '0' && strValue[0] <= '9' && strIndex.Length > 0 && strIndex[0] >= '0' && strIndex[0] <= '9')
                                        {
                                            tb.Cursor = Cursors.Hand;
                                            tb.MouseLeftButtonDown += new MouseButtonEventHandler(Line_MouseLeftButtonDown);
                                            tb.MouseEnter += new MouseEventHandler(Line_MouseEnter);
                                            tb.MouseLeave += new MouseEventHandler(Line_MouseLeave);

                                            string strText = tb.Text;
                                            lines.Add(tb);
                                            // A length that is not an integer falls back to 45,
                                            // that is 4.5 s.
                                            if (App.IsInt(strValue)) lines_spantime.Add(Convert.ToInt32(strValue));
                                            else lines_spantime.Add(45);

                                            while(strIndex.Length > 0)
                                            {
                                                // Each comma-separated start that parses as an
                                                // integer becomes one key entry; the others are
                                                // skipped.
                                                x = strIndex.IndexOf(',');
                                                string strNum;
                                                if(x > 0)
                                                {
                                                    strNum = strIndex.Substring(0,x);
                                                    strIndex = strIndex.Substring(x + 1);
                                                }
                                                else
                                                {
                                                    strNum = strIndex;
                                                    strIndex = "";
                                                }
                                                if (App.IsInt(strNum))
                                                {
                                                    x = Convert.ToInt32(strNum);
                                                    int nlen = 0;
                                                    nlen = 0;
                                                    // Finds the first stored start greater than x so the
                                                    // lists stay sorted: with [10, 50] and x = 30 the
                                                    // entry goes to index 1, and equal starts go after
                                                    // the existing ones.
                                                    for (; nlen < lines_key_pos.Count; nlen++)
                                                    {
                                                        if (lines_key_pos[nlen] > x)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    if(nlen<0) nlen = 0;

                                                    lines_key_pos.Insert(nlen, x);
                                                    // The line just added is the last one, so its index
                                                    // is lines.Count - 1.
                                                    lines_key_index.Insert(nlen, lines.Count-1);
                                                    lines_key_playing.IndexOf(nlen, 0);

                                                    if(lines_pos.Count < lines.Count) lines_pos.Add(x);
                                                }
                                            }

                                            // Each character becomes its own Run, which is what
                                            // the per-character colouring counts.
                                            tb.Inlines.Clear();
                                            for (int j = 0; j < strText.Length; j++)
                                            {
                                                Run tbr = new Run();
                                                tbr.Text = strText.Substring(j, 1);
                                                tb.Inlines.Add(tbr);
                                            }
                                        }
                                    }
                                }
                                #endregion
                            }
                        }
                    }

                }
            }
            else bPageCompleted = false; // a failed layout is asked for again when the page is shown again
        }

        /// <summary>
        /// Resets playback state each time the control is loaded, rebinds any downloaded stream to
        /// meSong and starts the highlight timer.
        /// </summary>
        private void LivePage_Song_Loaded(object sender, RoutedEventArgs e)
        {
            bPlayAll = false;
            PlayingIndex = -1;
            if(SongStream != null) meSong.SetSource(SongStream);
            btn1.Text = "播放";

            // Even pages get the off-white background and left-aligned buttons.
            if(nPageIndex == 0 || (nPageIndex%2) == 0)
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));

                btn1.HorizontalAlignment = HorizontalAlignment.Left;
                btnRepeat.HorizontalAlignment = HorizontalAlignment.Left;
            }

            if(!dispTimer.IsEnabled) dispTimer.Start();
            
            // The layout is fetched once (again only after a failed download); reloading the
            // control only resets playback state.
            if(!bPageCompleted)
            {
                WebClient WCLoadText = new WebClient();
                WCLoadText.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_ReadCompleted);
                // The layout comes from the web base URL, while DownLoadSong fetches the audio
                // from the local base URL.
                WCLoadText.OpenReadAsync(new Uri(App.HttpUrl + "/books/" + PageName + "/" + PageId + ".xaml"));

                //防止页码和文字重叠
                Canvas.SetZIndex(pgNum, 3);
                
                // Set at once, before the download completes, so a reload in the meantime starts
                // no second request.
                bPageCompleted = true;
                
            }
        }
        #region 录音下载播放

        /// <summary>
        /// bBeginDownload stays true after a successful download, so a page makes only one audio
        /// download unless one fails. nDownloadPlayLine is the key index to play when the audio
        /// arrives, or -1 for the whole song.
        /// </summary>
        private bool bBeginDownload;
        private int nDownloadPlayLine;
        private bool bPageCompleted;

        private void DownLoadSong(int nline)
        {
            // Stored before the busy check, so a request made during a download replaces the
            // earlier one.
            nDownloadPlayLine = nline;

            if (bBeginDownload) return;
            bBeginDownload = true;

            WebClient WC = new WebClient();
            WC.OpenReadCompleted += new OpenReadCompletedEventHandler(Song_ReadCompleted);

            string WebUrl = App.LocalUrl + "/books/" + PageName + "/" + PageId + ".mp3";
            WC.OpenReadAsync(new Uri(WebUrl));
        }

        /// <summary>
        /// On error SongStream stays null and the download flag is cleared, so a later request
        /// downloads again; the failed request ends as if the song had been played.
        /// </summary>
        private void Song_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                SongStream = e.Result;
                meSong.SetSource(SongStream);
                // Play waits for Timer_Tick2, 500 ms later.
                dispTimer2.Start();
            }
            else
            {
                bBeginDownload = false;
                Song_PlayEnded(this, null);
            }
        }

        void Timer_Tick2(object sender, EventArgs e)
        {
            // Stops itself so it fires once per download.
            dispTimer2.Stop();
            if(nDownloadPlayLine == -1)
            {
                bPlayAll = true;
                btn1.Text = "停止";
                meSong.Stop();
                meSong.Play();
            }
            else
            {
                bPlayAll = false;
                PlayOneLine(nDownloadPlayLine);
            }
        }

        #endregion

    }
}
