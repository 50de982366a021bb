/*
 * Shows one poem page: on its first Loaded the page downloads a XAML layout, finds the poem lines,
 * notes and picture in it, and splits each line into one Run per character. Line sounds are
 * downloaded one at a time when first needed and played through a single MediaElement. A 100 ms
 * timer recolours the playing line in step with playback, and MediaEnded moves whole-poem reading
 * on to the next line. PlayingIndex, DownLoadingIndex and bPlayAll are shared by the playback,
 * download and mouse handlers. Create must run before Loaded, because every download URL is built
 * from PageId.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using System.IO;
using System.Windows.Markup;
using System.Net;
using System.Threading;
using System.Windows.Threading;


namespace Butterfly
{
    public partial class LivePage_Poem : UserControl, IPage
    {
        /// <summary>
        /// One easing object shared by both opacity animations in ShowComment, so the notes and the
        /// text fade with the same curve.
        /// </summary>
        System.Windows.Media.Animation.IEasingFunction AnimationFunction;//动画方式：有加速（EasingMode = EasingMode.EaseIn）、减速(EasingMode = EasingMode.EaseOut)等

        private int nPageIndex;  //页数（是第几页）
        private int nPageType;   //页类型
        /// <summary>
        /// Kept parallel with snds: XAML_ReadCompleted adds to both together, so lines[k] and
        /// snds[k] belong to the same poem line.
        /// </summary>
        private List<System.Windows.Controls.TextBlock> lines;      //逐行显示的文本行
        /// <summary>
        /// A null entry means that line's sound has not been downloaded yet; PlayOneLine uses this
        /// to choose between downloading and playing.
        /// </summary>
        private List<System.IO.Stream> snds;  //每句的发音
        public string PageId;   //页编号
        DispatcherTimer dispTimer;
        MediaElement eleMedia;        //播放句子的声音
        /// <summary>
        /// -1 whenever nothing plays; the hover handlers do nothing while it is not -1, so they
        /// cannot undo the reading colours.
        /// </summary>
        int PlayingIndex;             //正在播放的句子索引（从0开始）
        /// <summary>
        /// -1 when no download is running; DownLoadLineSound allows only one download at a time.
        /// </summary>
        int DownLoadingIndex;         //正在下载的句子索引（从0开始）
        /// <summary>
        /// When true, Line_PlayEnded goes on to the next line instead of stopping after one.
        /// </summary>
        bool bPlayAll;                //顺序播放

        TextBlock poemComment;       //古诗注解
        StackPanel poemText;          //古诗文本
        Image poemImg;
        /// <summary>
        /// Set before the layout download starts and cleared again if it fails, so Loaded fetches
        /// the layout at most once per success.
        /// </summary>
        bool bPageCreated;

        /// <summary>
        /// 暂时textblock，用于测量文本每个字的长度
        /// </summary>
        private TextBlock _measureTB;

        /// <summary>
        /// Raised with the chosen character, as a one-character string, in the sender slot and null
        /// event args.
        /// </summary>
        public System.EventHandler ViewNewChar = null;

        private RoutedEventHandler playEndedHandler;
        /// <summary>
        /// Raised two seconds after a whole reading ends with repeat off; add and remove are
        /// synchronized.
        /// </summary>
        public event RoutedEventHandler Page_PlayEnded
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                playEndedHandler += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                playEndedHandler -= value;
            }
        }

        /// <summary>
        /// The timer is only built here; Loaded starts it, and the page's fields become usable
        /// after the layout arrives.
        /// </summary>
        public LivePage_Poem()
        {
            InitializeComponent();
            lines = new List<System.Windows.Controls.TextBlock>();
            snds = new List<System.IO.Stream>();
            nPageIndex = -1;
            nPageType = 0;
            playEndedHandler = null;
            PageId = "";
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            // Every line, single or whole-poem, ends through this handler.
            eleMedia.MediaEnded += Line_PlayEnded;
            LayoutRoot.Children.Add(eleMedia);
            PlayingIndex = -1;
            DownLoadingIndex = -1;
            dispTimer = new System.Windows.Threading.DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);//十分之一秒
            dispTimer.Tick += Timer_Tick;
            bPlayAll = false;

            poemComment = null;
            poemText = null;
            poemImg = null;
            AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            bPageCreated = false;
            _measureTB = new TextBlock();  
        }
        
        /// <summary>
        /// 句子语音播放完毕
        /// </summary>
        private void Line_PlayEnded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Stop calls this when nothing is playing too; PlayingIndex -1 makes that call do
            // nothing.
            if (PlayingIndex < 0 || PlayingIndex >= lines.Count)
            {
                return;
            }

            if (bPlayAll)       //顺序播放
            {
                if (PlayingIndex + 1 < lines.Count)  //播放下一句
                {
                    SetLineColor(lines[PlayingIndex], 10000);
                    PlayOneLine(PlayingIndex + 1);
                }
                else   //全文播放完毕
                {
                    // PlayingIndex stays on the last line during the pause, so hovering stays off,
                    // and PlayOneLine(0) restores that line's colour. The check on bPlayAll lets
                    // Stop cancel a restart that is still waiting.
                    if (btnRepeat.IsChecked.HasValue && btnRepeat.IsChecked.Value)  //复读（暂停一段时间后重新开始）
                    {
                        // A pause before the repeat, and another before the end event.
                        App.After(3000, delegate { if (bPlayAll) PlayOneLine(0); });
                    }
                    else
                    {
                        bPlayAll = false;
                        SetLineColor(lines[PlayingIndex], 10000); PlayingIndex = -1;
                        if (playEndedHandler != null)
                        {
                            // The delegate reads playEndedHandler when the two seconds are up, not
                            // when it is scheduled.
                            App.After(2000, delegate { playEndedHandler(this, null); });  //发出朗读全部结束事件
                        }
                    }
                }
            }
            else  //播放单句
            {
                SetLineColor(lines[PlayingIndex], 10000);
                PlayingIndex = -1;
            }
        }

        /// <summary>
        /// Sets the first pos Runs back to the TextBlock's own Foreground. pos is capped at the Run
        /// count, so 10000 restores the whole line; the Equals check skips Runs that already match.
        /// </summary>
        private void SetLineColor(TextBlock tb, int pos)
        {
            for (int k = 0; k < Math.Min(pos, tb.Inlines.Count); k++)
            {
                if (tb.Inlines[k].GetType() == typeof(Run))
                {
                    Run r = (Run)tb.Inlines[k];
                    if (!r.Foreground.Equals(tb.Foreground)) r.Foreground = tb.Foreground;
                }
            }
        }

        /// <summary>
        /// 定时器计时，每1/10秒显示一次当前状态（朗读句子变色）
        /// </summary>
        void Timer_Tick(object sender, System.EventArgs e)
        {
            if (PlayingIndex >= 0 && PlayingIndex < snds.Count)
            {
                // NaturalDuration is zero until the media has opened; this check keeps the
                // division below from dividing by zero.
                if (eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds > 0)
                {
                    TextBlock tb = lines[PlayingIndex];
                    // Integer share of characters already read. For example, 7 Runs at 1500 ms of
                    // 3000 ms gives 7 * 1500 / 3000 = 3, so the first 3 characters turn from red
                    // back to black.
                    int nc = tb.Inlines.Count * (int)eleMedia.Position.TotalMilliseconds / (int)eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds;
                    SetLineColor(tb, nc);
                }
            }
        }

        #region IPage 成员

        /// <summary>
        /// 顺序朗读全页
        /// </summary>
        public void PlayPage()
        {
            bPlayAll = true;
            PlayOneLine(0);
        }

        public void ClearImage()
        {
            // Only the colouring timer stops; Loaded starts it again.
            dispTimer.Stop();
        }
        /// <summary>
        /// 终止朗读（全部朗读、逐字朗读）
        /// </summary>
        public void Stop()
        {
            // Cleared before the manual end call, so Line_PlayEnded takes the single-line branch
            // and a waiting repeat restart does nothing.
            bPlayAll = false;
            eleMedia.Stop();
            // Stop raises no MediaEnded, so the line is ended here: its colour comes back and
            // hover works again.
            Line_PlayEnded(this, null);
        }

        public string PageNum
        {
            get
            {
                return pgNum.Text;
            }
            set
            {
                pgNum.Text = value;
                // Reads PageIndex, so PageIndex must be set before PageNum for the alignment to be
                // right. Odd indexes get a left-aligned number and header.
                if (this.PageIndex % 2 != 0)   //为右页
                {
                    pgNum.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    pgHeader.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }
            }
        }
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
        /// <summary>
        /// 通过XML来创建页面
        /// </summary> 
        /// <param name="xmlread">XmlReader对象</param>
        /// <returns>是否成功</returns>
        public bool Create(XmlReader xmlread)
        {
            // Keeps the name of the last element opened, so each text node is matched to its tag.
            // Reading stops at the closing page tag, or at the end of input, and the result is
            // always true.
            string strname = "";
            Boolean bEnd = false;
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element:
                        strname = xmlread.Name;
                        break;
                    case XmlNodeType.Text:
                        if (strname == "id")
                        {
                            PageId = xmlread.Value;
                        }
                        else if (strname == "rc")     //是否会背诵
                        {
                            // Only the text "1" checks the recite button; other values leave it as
                            // it is.
                            if (xmlread.Value == "1") btnRecite.IsChecked = true;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page") bEnd = true;
                        break;
                }
                if (bEnd)
                {
                    break;
                }
            }
            return true;
        }
        #endregion //IPage 成员

        /// <summary>
        ///指定朗读某一行，0 =〉第一行
        /// </summary>
        private void PlayOneLine(int nline)
        {
            // Bounded by the shorter list, so a line without a sound slot is never indexed.
            if (nline < 0 || nline >= Math.Min(snds.Count, lines.Count)) return;//参数错误
            if (snds[nline] == null)
            {
                // PlayingIndex is not changed here; Snd_ReadCompleted stores the stream and calls
                // back into this method, which then takes the play branch.
                DownLoadLineSound(nline);   //下载后自动朗读
            }
            else
            {
                // A line cut short by this one gets its own colour back.
                if (PlayingIndex >= 0) SetLineColor(lines[PlayingIndex], 10000);
                TextBlock tb = lines[nline];
                // Every character turns red; Timer_Tick then turns them back one by one as
                // playback moves on.
                for (int k = 0; k < tb.Inlines.Count; k++)
                {
                    if (tb.Inlines[k].GetType() == typeof(Run))
                    {
                        Run r = (Run)tb.Inlines[k];
                        r.Foreground = new SolidColorBrush(Colors.Red);
                    }
                }
                // Black is the colour SetLineColor restores to, replacing any red left on the line
                // by hovering.
                tb.Foreground = new SolidColorBrush(Colors.Black);
                eleMedia.SetSource(snds[nline]);
                eleMedia.Play();
                PlayingIndex = nline;
            }
        }

        /// <summary>
        /// 显示或隐藏古诗注解
        /// </summary>
        /// <param name="bshow">True：显示注解；False：隐藏注解</param>
        /// <returns>成功True</returns>
        private bool ShowComment(bool bshow)
        {
            // False until the layout has arrived; the click handler changes the label only when
            // this succeeds.
            if (poemComment == null || poemText == null) return false;
            if (poemImg != null)
            {
                // The picture is dimmed while the notes are shown, so the notes stay readable over
                // it.
                if (bshow) poemImg.Opacity = 0.3;
                else poemImg.Opacity = 1;
            }
            Storyboard storyboard = new Storyboard();
            //动画分为针对单一单一属性值的xxxAnimation，和针对一组属性值的xxxAnimationUsingKeyframes两类，
            //PointAnimation针对一个Point，PointAnimationUsingKeyframes针对keyframes的一组Point值.
            DoubleAnimation Animation1 = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(Animation1, poemComment);  //对注解进行动画设置
            Storyboard.SetTargetProperty(Animation1, new PropertyPath(TextBlock.OpacityProperty));
            DoubleAnimation Animation2 = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(Animation2, poemText);  //对正文进行动画设置
            Storyboard.SetTargetProperty(Animation2, new PropertyPath(TextBlock.OpacityProperty));
            // A two-second cross-fade: showing raises the notes above the text and fades them in
            // while the text fades out; hiding does the opposite.
            if (bshow)
            {
                Canvas.SetZIndex(poemComment, 1);
                Animation1.To = 1; Animation2.To = 0;
            }
            else
            {
                Canvas.SetZIndex(poemComment, -1);
                Animation1.To = 0; Animation2.To = 1;
            }
            storyboard.Children.Add(Animation1);
            storyboard.Children.Add(Animation2);
            storyboard.Begin();
            return true;
        }

        /// <summary>
        ///“朗读”，“注解”点击处理
        /// </summary>
        private void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handles the label TextBlocks and the poem lines alike, in two modes: normal clicks,
            // or character lookup when App.bToNewChar is set.
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tb = (TextBlock)sender;
            if(! App.bToNewChar)
            {
                if (tb.Text == "朗读")
                {
                    if (App.bToNewChar) App.bToNewChar = false;
                    bPlayAll = true;
                    PlayOneLine(0);
                    // Reading always shows the poem text, so an open notes view is switched back
                    // first.
                    if (btn2.Text == "正文")
                    {
                        btn2.Text = "注解";
                        ShowComment(false);
                    }
                }
                else if (tb.Text == "注解")
                {
                    if (ShowComment(true)) tb.Text = "正文";
                }
                else if (tb.Text == "正文")
                {
                    if (ShowComment(false)) tb.Text = "注解";
                }
                else   //古诗一行
                {
                    // The clicked line is found by reference; its hover underline is removed
                    // before it plays.
                    for (int k = 0; k < lines.Count; k++)
                    {
                        if (tb.Equals(lines[k]))
                        {
                            tb.TextDecorations = null;
                            PlayOneLine(k);
                            break;
                        }
                    }
                }
            }
            else
            {
                // Finds the clicked character by measuring ever longer prefixes of the text in
                // _measureTB, which has the same font size.
                this._measureTB.FontSize = tb.FontSize;
                Point p = e.GetPosition(tb);
                double width = 0; double startx = 0; //startx的值虽然是从row定义中获得，但比较的是它本身的宽度
                //如果textrow是StackPanel所属，而不是canvas，和布局相关可能变化
                if (tb.TextAlignment == TextAlignment.Left)
                {
                    if (tb.Parent.GetType() == typeof(StackPanel))
                    {
                        StackPanel pps = (StackPanel)tb.Parent;
                        _measureTB.Text = tb.Text;
                        // A left-aligned line in a StackPanel is treated as centred: with a
                        // 300-wide panel and 200-wide text, startx is 50, so a click at X 130 is
                        // 80 into the text.
                        startx = (pps.ActualWidth - _measureTB.ActualWidth) / 2;
                    }            
                }
                for (int j = 0; j < tb.Text.Length; j++)
                {
                        _measureTB.Text = tb.Text.Substring(0, j + 1);
                        // Character j is hit when the pointer lies between the widths of the
                        // prefixes before and after it; characters found in App.BiaoDian are
                        // skipped.
                        if (p.X - startx > width && p.X - startx < _measureTB.ActualWidth
                            && App.BiaoDian.IndexOf(tb.Text[j]) < 0)
                        {
                            if (ViewNewChar != null) ViewNewChar(tb.Text.Substring(j, 1), null);
                            break;
                        }
                        width = _measureTB.ActualWidth;
                }
               // Lookup mode ends after one click, whether or not a character was hit.
               App.bToNewChar = false;
                
            }
        }
        private void Line_MouseEnter(object sender, MouseEventArgs e)
        {
           
            // Labels turn blue and poem lines red with an underline; every Run is recoloured,
            // since the Runs carry the visible colour.
            if (sender.GetType() != typeof(TextBlock) || PlayingIndex != -1) return;
                TextBlock tb = (TextBlock)sender;
                tb.TextDecorations = System.Windows.TextDecorations.Underline;

                if (tb.Text == "朗读" || tb.Text == "注解" || tb.Text == "正文")  
                    tb.Foreground= new SolidColorBrush( Colors.Blue);
                else
                {
                    tb.Foreground = new SolidColorBrush(Colors.Red);
                    for (int k = 0; k < tb.Inlines.Count; k++)
                    {
                        tb.Inlines[k].Foreground = tb.Foreground;
                    }
                }
        }
        private void Line_MouseLeave(object sender, MouseEventArgs e)
        {
            // Labels go back to gray and poem lines to black, the same black PlayOneLine sets as
            // the line's own colour.
            if (sender.GetType() != typeof(TextBlock) || PlayingIndex != -1) return;
                TextBlock tb = (TextBlock)sender;
                tb.TextDecorations = null;
                if (tb.Text == "朗读" || tb.Text == "注解" || tb.Text == "正文")//示意控件
                   tb.Foreground = new SolidColorBrush( Colors.Gray);
                else //古诗每行
                {
                    tb.Foreground = new SolidColorBrush(Colors.Black);
                    for (int k = 0; k < tb.Inlines.Count; k++)
                    {
                        tb.Inlines[k].Foreground = tb.Foreground;
                    }
                }
        }
        /// <summary>
        /// In lookup mode, the character under the pointer turns blue and the rest take the line's
        /// colour again. Inlines[j] assumes one Run per character, as XAML_ReadCompleted builds
        /// them.
        /// </summary>
        private void Line_MouseMove(object sender, MouseEventArgs e)
        {
            //逐字查询
            if (!App.bToNewChar) return;
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tb = (TextBlock)sender;
            this._measureTB.FontSize = tb.FontSize;
            Point p = e.GetPosition(tb);
            double width = 0; double startx = 0; //startx的值虽然是从row定义中获得，但比较的是它本身的宽度
            //如果textrow是StackPanel所属，而不是canvas，和布局相关可能变化
            if (tb.TextAlignment == TextAlignment.Left)
            {
                if (tb.Parent.GetType() == typeof(StackPanel))
                {
                    StackPanel pps = (StackPanel)tb.Parent;
                    _measureTB.Text = tb.Text;
                    startx = (pps.ActualWidth - _measureTB.ActualWidth) / 2;
                }
            }
            for (int j = 0; j < tb.Text.Length; j++)
            {
                _measureTB.Text = tb.Text.Substring(0, j + 1);
                if (p.X - startx > width && p.X - startx < _measureTB.ActualWidth
                    && App.BiaoDian.IndexOf(tb.Text[j]) < 0)
                {
                    tb.Inlines[j].Foreground = new SolidColorBrush(Colors.Blue);
                }                    
                else
                    tb.Inlines[j].Foreground = tb.Foreground;
                        
                width = _measureTB.ActualWidth;
            }
        }

        /// <summary>
        /// Parses the downloaded XAML into a Canvas, adds it to the page, then looks up the parts
        /// named imgX, PoemText and PoemComment. Any part that is missing or of another type is
        /// left null.
        /// </summary>
        private void XAML_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Stream streamResult = e.Result;
                if (streamResult.Length > 0)
                {
                    StreamReader sr = new StreamReader(streamResult);
                    string strAll = sr.ReadToEnd(); sr.Close();
                    Canvas pp = (Canvas)XamlReader.Load(strAll);
                    LayoutRoot.Children.Add(pp);
                    object oimg = pp.FindName("imgX");
                    if (oimg != null && oimg.GetType() == typeof(Image))
                    {
                        poemImg = (Image)oimg;
                        // The picture source is set from LocalUrl when LocalUrl differs from
                        // HttpUrl or there is no user id; otherwise the source given in the XAML
                        // stays.
                        if ((App.LocalUrl != App.HttpUrl) || App.UserId.Length <= 0)  //本地
                            poemImg.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(App.LocalUrl + "/books/poem/" + PageId + ".jpg"));
                    }
                    object opd = pp.FindName("PoemText");
                    if (opd != null && opd.GetType() == typeof(StackPanel))
                    {
                        poemText = (StackPanel)opd;
                        for (int k = 0; k < poemText.Children.Count; k++)
                        {
                            if (poemText.Children[k].GetType() == typeof(TextBlock))
                            {
                                TextBlock tb = (TextBlock)poemText.Children[k];
                                tb.Cursor = Cursors.Hand;
                                tb.MouseLeftButtonDown += Line_MouseLeftButtonDown;
                                tb.MouseEnter += Line_MouseEnter;
                                tb.MouseLeave += Line_MouseLeave;
                                tb.MouseMove += Line_MouseMove;

                                tb.Margin = new Thickness(0, 0, 0, 3);
                                if (App.fsSimsun != null)
                                {
                                    tb.FontSource = App.fsSimsun;
                                    tb.FontFamily = new FontFamily("Simsun");
                                }
                                // The line's text is read before the Inlines are cleared, then
                                // rebuilt as single-character Runs; the null sound slot keeps snds
                                // in step with lines.
                                string strLine = tb.Text; lines.Add(tb); snds.Add(null); tb.Inlines.Clear();
                                for (int p = 0; p < strLine.Length; p++)
                                {
                                    Run r = new Run(); r.Text = strLine.Substring(p, 1);
                                    tb.Inlines.Add(r);
                                }
                            }
                        }
                    }
                    object ocomment = pp.FindName("PoemComment");
                    if (ocomment != null && ocomment.GetType() == typeof(TextBlock))
                    {
                        poemComment = (TextBlock)ocomment;
                        // The notes start hidden and below the text, which is the state
                        // ShowComment(false) produces.
                        poemComment.Opacity = 0;
                        Canvas.SetZIndex(poemComment, -1);
                        if (App.fsSimsun != null)
                        {
                            poemComment.FontSource = App.fsSimsun;
                            poemComment.FontFamily = new FontFamily("Simsun");
                        }
                    }
                    

                }
            }
            else bPageCreated = false; // a failed layout is asked for again when the page is shown again
        }
        /// <summary>
        /// 下载某一行语音文件
        /// </summary>
        /// <param name="nIndex">从0开始</param>
        private void DownLoadLineSound(int nIndex)
        {
            // While another download is running, this returns without starting one.
            if (DownLoadingIndex != -1) return;  //已经有一个下载正在进行

            DownLoadingIndex = nIndex;
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(Snd_ReadCompleted);
            // Sound files are numbered from 1 with two digits: index 0 gives "_01", index 9 gives
            // "_10". Sounds come from LocalUrl, while the layout comes from HttpUrl.
            string szUrl = App.LocalUrl + "/books/poem/" + PageId + "_" + String.Format("{0:d2}", (DownLoadingIndex +1)) + ".mp3";
            wc.OpenReadAsync(new Uri(szUrl));
        }

        private void Snd_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // PlayOneLine runs while DownLoadingIndex still holds this line, and it finds the
                // stream now stored, so it plays instead of downloading again.
                snds[DownLoadingIndex] = e.Result;
                PlayOneLine(DownLoadingIndex);
            }
            else if (bPlayAll)
            {
                // During whole-poem reading a line whose sound cannot be had is passed over as if
                // it had been read, so the reading goes on and the end event still comes.
                PlayingIndex = DownLoadingIndex;
                // PlayingIndex is set first so Line_PlayEnded passes its range check and goes on
                // from this line.
                DownLoadingIndex = -1;
                Line_PlayEnded(this, null);
                return;
            }
            // A failed single-line download just clears the slot, so a later click tries again.
            DownLoadingIndex = -1;
        }

        private void LivePage_Poem_Loaded(object sender, RoutedEventArgs e)
        {
            PlayingIndex = -1;
            // Even indexes, 0 included, are the book's left pages: an off-white background and
            // their own button alignment.
            if (nPageIndex == 0 || nPageIndex % 2 == 0)  //奇数页（书左边页）
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
                btn2.HorizontalAlignment = HorizontalAlignment.Left;
                btn1.HorizontalAlignment = HorizontalAlignment.Left;
                btnRepeat.HorizontalAlignment = HorizontalAlignment.Left;
                btnRecite.HorizontalAlignment = HorizontalAlignment.Right;
            }
            // The layout is downloaded only on the first Loaded (or the first after a failed
            // download), because Loaded can fire again when the page is shown again.
            if (! bPageCreated)
            {
                bPageCreated = true;
                WebClient wc = new WebClient();
                wc.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_ReadCompleted);
                string szUrl = App.HttpUrl + "/books/poem/" + PageId + ".xaml";
                wc.OpenReadAsync(new Uri(szUrl));
                Canvas.SetZIndex(pgNum, 3);
            }
            // Restarts the timer if ClearImage stopped it.
            if(! dispTimer.IsEnabled) dispTimer.Start();
        }

        private void Click_ReciteButton(object sender, RoutedEventArgs e)
        {
            WebClient wc = new WebClient();
            // Sends the page id with suffix _1 when checked and _0 when not; the response is not
            // read.
            if(btnRecite.IsChecked.HasValue && btnRecite.IsChecked.Value)
                wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=recite_poem&data=" + this.PageId + "_1"));
            else
                wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=recite_poem&data=" + this.PageId + "_0"));
        }

    }
}
