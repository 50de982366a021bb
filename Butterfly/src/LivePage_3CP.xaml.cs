/*
 * Shows one book page whose layout is a XAML canvas downloaded from App.HttpUrl, and reads its
 * lines aloud. On Loaded the layout is fetched, and XAML_ReadCompleted adds the canvas and has
 * InitLineInfo collect each TextBlock tagged "1" into lines, one Run per character, while snds
 * gets a matching null slot. A click or PlayPage goes through PlayOneLine, which first fetches a
 * missing sound through DownLoadLineSound and Snd_ReadCompleted, then plays it in the single
 * MediaElement. A 100 ms timer recolours runs in step with playback, and Line_PlayEnded restores
 * colours and, during read-all, moves to the next line. While App.bToNewChar is set, a click
 * instead picks the character under the pointer and raises ViewNewChar.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Ink;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Xml;
using System.IO;
using System.Windows.Markup;
using System.Collections.Generic;

namespace Butterfly
{
    public partial class LivePage_3CP : UserControl,IPage
    {
        /// <summary>
        /// Raised with null args when read-all passes the last line, or at once by PlayPage on a
        /// page with no lines.
        /// </summary>
        public event RoutedEventHandler Page_PlayEnded;
        private IEasingFunction AnimationFunction;

        private int nPageIndex;
        private int nPageType;

        /// <summary>
        /// Static, so the counts are shared by every instance of this page and reached through
        /// CountRight and CountWrong.
        /// </summary>
        private static int countRight=0;
        private static int countWrong=0;

        // variables for 3CP
        private List<TextBlock> lines; // lines in this page
        /// <summary>
        /// Kept the same length as lines; a null entry means that line's sound is not downloaded
        /// yet, and PlayOneLine fetches it before playing.
        /// </summary>
        private List<Stream> snds; // 对应每行的sound文件

        public string PageId;

        DispatcherTimer dispTimer;
        MediaElement eleMedia;
        /// <summary>
        /// While this is not -1, the hover handlers leave colours alone so they don't overwrite the
        /// playback highlighting.
        /// </summary>
        int PlayingIndex; // 正在播放的行, -1 无

        /// <summary>
        /// -1 when no download is pending; DownLoadLineSound drops requests while an index is held,
        /// so at most one sound is fetched at a time.
        /// </summary>
        int DownLoadingIndex; // 本页正在下载的sound文件
        bool bPlayAll; // 本页是否一键播放

        public string PageName;
        /// <summary>
        /// Set when the layout download starts and cleared if it fails, so Loaded asks for the
        /// layout again only after a failure.
        /// </summary>
        bool bPageCreated;

        /// <summary>
        /// Kept out of the visual tree and only given prefixes of a line's text, to measure where
        /// along the line each character ends.
        /// </summary>
        TextBlock _measureTB;

        /// <summary>
        /// Called by MediaEnded, and directly by Stop and by a failed download during read-all.
        /// Setting the line colour first and then copying it into every run undoes the red that
        /// PlayOneLine gave the runs.
        /// </summary>
        private void Line_PlayEnded(object sender, RoutedEventArgs e)
        {
            // Makes direct calls harmless when nothing is playing, for example Stop on an idle
            // page.
            if (PlayingIndex < 0 || PlayingIndex >= lines.Count) return;

            if (PageName == "BJX" || PageName == "english" || PageName == "story") //课文和英语课使用黑色字体
                lines[PlayingIndex].Foreground = new SolidColorBrush(Colors.Black);
            else
                lines[PlayingIndex].Foreground = new SolidColorBrush(Color.FromArgb(255,255, 140, 0));
         
            // 10000 stands for every run here; Math.Min in SetLineColor clamps it to the line's
            // run count.
            SetLineColor(lines[PlayingIndex], 10000);
            if (bPlayAll)
            {
                if (PlayingIndex + 1 < lines.Count)
                {
                    // English pages pause for one second between lines.
                    int next = PlayingIndex + 1;
                    if (PageName == "english") App.After(1000, delegate { if (bPlayAll) PlayOneLine(next); });
                    else PlayOneLine(next);
                }
                else
                {
                    // The flag and index are cleared before the event is raised, so the page is
                    // already idle when Page_PlayEnded handlers run.
                    bPlayAll = false;
                    PlayingIndex = -1;
                    if (Page_PlayEnded != null)
                    {
                        Page_PlayEnded(this, null);
                    }
                }
            }
            else PlayingIndex = -1;
        }

        public LivePage_3CP()
        {
            InitializeComponent();
            lines = new List<TextBlock>();
            snds = new List<Stream>();

            nPageIndex=-1;
            nPageType = 0;
            Page_PlayEnded = null;

            PageId = "";
            PageName = "";

            // One MediaElement serves every line; it is added to LayoutRoot so it sits in the
            // visual tree.
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            eleMedia.MediaEnded += new RoutedEventHandler(Line_PlayEnded);
            LayoutRoot.Children.Add(eleMedia);

            PlayingIndex = -1;
            DownLoadingIndex = -1;

            dispTimer = new DispatcherTimer();
            // The highlight advances at most once every 100 ms.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            dispTimer.Tick += new EventHandler(Timer_Tick);

            bPlayAll = false;

            AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            bPageCreated = false;

            _measureTB = new TextBlock();

            ViewNewChar = null;
        }

        /// <summary>
        /// Gives the first pos inlines the block's own Foreground, skipping inlines that are not
        /// Runs and runs that already match; a pos above the run count covers them all.
        /// </summary>
        private void SetLineColor(TextBlock tb,int pos)
        {
            for (int i = 0; i < Math.Min(pos, tb.Inlines.Count); i++)
            {
                if (tb.Inlines[i].GetType() == typeof(Run))
                {
                    Run r = (Run)tb.Inlines[i];
                    if (!r.Foreground.Equals(tb.Foreground)) r.Foreground = tb.Foreground;
                }
            }
        }

        /// <summary>
        /// Turns runs from red back to the line colour in proportion to elapsed time. Example: 20
        /// runs, 3000 ms of sound, position 1500 ms gives 20 * 1500 / 3000 = 10, so the first 10
        /// characters are shown as read.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (PlayingIndex >= 0 && PlayingIndex < snds.Count)
            {
                // Ticks before the media reports a positive duration change nothing.
                if (eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds > 0)
                {
                    TextBlock tb = lines[PlayingIndex];
                    int i = tb.Inlines.Count *
                        (int)eleMedia.Position.TotalMilliseconds / (int)eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds;
                    // A line that opens with a full-width space has its count moved two runs
                    // ahead.
                    if (tb.Text.Length > 0 && tb.Text.Substring(0, 1) == "　")
                        SetLineColor(tb, i + 2);
                    else SetLineColor(tb, i);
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


        /// <summary>
        /// An empty page raises Page_PlayEnded right away, so a caller waiting for the page to
        /// finish still gets the event.
        /// </summary>
        public void PlayPage() // 播放本页
        {
            if (lines.Count > 0)
            {
                bPlayAll = true;
                PlayOneLine(0);
            }
            else
            {
                bPlayAll = false;
                PlayingIndex = -1;
                if (Page_PlayEnded != null) Page_PlayEnded(this, null);
            }
        }

        /// <summary>
        /// Only the highlight timer stops; the Loaded handler starts it again.
        /// </summary>
        public void ClearImage()
        {
            dispTimer.Stop();
        }

        public void Stop() // 停止播放本页
        {
            // Cleared before Line_PlayEnded runs, so that call resets PlayingIndex to -1 instead
            // of moving on to the next line.
            bPlayAll = false;
            eleMedia.Stop();
            // Stop raises no MediaEnded, so the line is ended here: its colours come back and
            // hover works again.
            Line_PlayEnded(this, null);
        }
        /// <summary>
        /// The setter reads PageIndex at the moment of assignment, so PageIndex must be set first;
        /// odd indices move number and header to the left, while even ones keep the alignment from
        /// the XAML.
        /// </summary>
        public string  PageNum
        {
            get { return pgNum.Text; }
            set { 
                    pgNum.Text = value;
                    if(PageIndex%2 != 0) // right page
                    {
                        pgNum.HorizontalAlignment = HorizontalAlignment.Left;
                        pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
                    }
            }
        }
        public int PageIndex { set { nPageIndex = value; } get { return nPageIndex; } }

        public int PageType { set { nPageType = value; } get { return nPageType; } }

        /// <summary>
        /// Reads until the closing page element, assigning text to name, header or id by the most
        /// recent start element name; other text is ignored and true is returned on every path.
        /// </summary>
        public bool Create(XmlReader xmlread)
        {
            string xmlname="";
            bool bFlagEnd = false;
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element: //标签名称
                        xmlname = xmlread.Name;
                        break;
                    case XmlNodeType.Text: //元素数值；如果xmlname是id、name、header
                        if (xmlname == "name")
                        {
                            PageName = xmlread.Value;
                        }
                        else if (xmlname == "header")
                        {
                            pgHeader.Text = xmlread.Value;
                        }
                        else if (xmlname == "id")
                        {
                            PageId = xmlread.Value;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Leaves the reader just after this page's end element, so later content
                        // is left for the next read.
                        if (xmlread.Name == "page") bFlagEnd = true;
                        break;
                    case XmlNodeType.Attribute:
                        break;
                }
                if (bFlagEnd) break;
            }
            return true;
        }

        /// <summary>
        /// Sets the same three values that Create reads from XML, given directly.
        /// </summary>
        public bool CreateEx(string strName,string strHeader,string strId)
        {
            PageName = strName;
            pgHeader.Text = strHeader;
            PageId = strId;
            return true;
        }

        /// <summary>
        /// Indices past either list, including every index before the layout has loaded, do
        /// nothing. A missing sound starts a download whose completion calls back here, so the
        /// first play of a line waits for the network.
        /// </summary>
        private void PlayOneLine(int nline)
        {
            if (nline < 0 || nline >= Math.Min(snds.Count, lines.Count)) return;
            if (snds[nline] == null)
            {
                DownLoadLineSound(nline);
            }
            else
            {
                // A line cut short by this one gets its own colours back, as at its end.
                if (PlayingIndex >= 0)
                {
                    lines[PlayingIndex].Foreground = (PageName == "BJX" || PageName == "english" || PageName == "story") ? new SolidColorBrush(Colors.Black) : new SolidColorBrush(Color.FromArgb(255, 255, 140, 0));
                    SetLineColor(lines[PlayingIndex], 10000);
                }
                TextBlock tb = lines[nline];
                // All runs turn red; the timer then gives them back the line colour from left to
                // right as the sound advances.
                for (int i = 0; i < tb.Inlines.Count; i++)
                {//设置文本颜色
                    if (tb.Inlines[i].GetType() == typeof(Run))
                    {
                        Run r = (Run)tb.Inlines[i];
                        r.Foreground = new SolidColorBrush(Colors.Red);
                    }
                }
                // Black is what SetLineColor copies into the runs during playback, so characters
                // already read show black on every page until the line ends.
                tb.Foreground = new SolidColorBrush(Colors.Black);

                eleMedia.SetSource(snds[nline]);
                eleMedia.Play();
                PlayingIndex = nline;
            }
        }

        /// <summary>
        /// In normal mode the 朗读 block starts read-all unless it is already running, and any other
        /// block plays its own line. In new-character mode the click picks a character instead, and
        /// the mode ends.
        /// </summary>
        private void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)) return;

            TextBlock tb = (TextBlock)sender;
            tb.TextDecorations = null;

            if (!App.bToNewChar)
            {
                if (tb.Text == "朗读")
                {
                    if (App.bToNewChar) App.bToNewChar = false;
                    if (!bPlayAll)
                    {
                        bPlayAll = true;
                        PlayOneLine(0);
                    }
                }
                else
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (tb.Equals(lines[i]))
                        {
                            // On story pages, clicking the line that is playing toggles pause and
                            // play; in any other state the line starts over.
                            if (PlayingIndex == i && PageName == "story")
                            {
                                if (eleMedia.CurrentState == System.Windows.Media.MediaElementState.Playing)
                                    eleMedia.Pause();
                                else
                                    if (eleMedia.CurrentState == System.Windows.Media.MediaElementState.Paused)
                                        eleMedia.Play();
                                    else PlayOneLine(i);
                            }
                            else PlayOneLine(i);
                            break;
                        }
                    }
                }
            }
            else
            {
                // Only wrapping blocks are measured; on any other block the click just ends the
                // mode.
                _measureTB.FontSize = tb.FontSize;
                _measureTB.TextWrapping = tb.TextWrapping;
                Point pos = e.GetPosition(tb);
                double d = 0;
                if (tb.TextWrapping == TextWrapping.Wrap)
                {
                    _measureTB.Width = 10;
                    // d holds the width of the prefix before character i, so character i is hit
                    // when the pointer X lies between d and the width that includes it. Example:
                    // prefix widths 14 and 28 with X = 20 pick the second character. Characters
                    // found in App.BiaoDian are passed over.
                    for (int i = 0; i < tb.Text.Length; i++)
                    {
                        _measureTB.Text = tb.Text.Substring(0, i + 1);
                        if (pos.X > d && pos.X < _measureTB.ActualWidth && App.BiaoDian.IndexOf(tb.Text[i]) < 0)
                        {
                            // The chosen one-character string is passed as the sender.
                            if (ViewNewChar != null) ViewNewChar(tb.Text.Substring(i, 1), null);
                            break;
                        }
                        else
                            d = _measureTB.ActualWidth;
                    }
                }
                // The mode lasts for a single click, whether or not a character was hit.
                App.bToNewChar = false;
            }
        }

        /// <summary>
        /// Hover is ignored while a line plays; Line_PlayEnded puts PlayingIndex back to -1.
        /// </summary>
        private void Line_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)
                || PlayingIndex != -1) return;
            TextBlock tb = (TextBlock)sender;
            tb.TextDecorations = TextDecorations.Underline;
            // The 朗读 block only changes its own colour; on other lines each run also gets red,
            // because runs carry their own Foreground.
            if (tb.Text == "朗读")
                tb.Foreground = new SolidColorBrush(Colors.Blue);
            else
            {
                tb.Foreground = new SolidColorBrush(Colors.Red);
                for (int i = 0; i < tb.Inlines.Count; i++)
                {
                    tb.Inlines[i].Foreground = tb.Foreground;
                }
            }
        }

        /// <summary>
        /// Puts back the resting colours from InitLineInfo: black on BJX, english and story pages,
        /// otherwise orange lines and a gray 朗读 block.
        /// </summary>
        private void Line_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock)
                || PlayingIndex != -1) return;
            TextBlock tb = (TextBlock)sender;
            tb.TextDecorations = null;
            
            if (PageName == "BJX" || PageName == "english" || PageName == "story")//课文和英语课使用黑色字体
            {
                tb.Foreground = new SolidColorBrush(Colors.Black);
                for (int i = 0; i < tb.Inlines.Count; i++)
                {
                    tb.Inlines[i].Foreground = tb.Foreground;
                }
            }
            else
            {
                if (tb.Text == "朗读")
                    tb.Foreground = new SolidColorBrush(Colors.Gray);
                else
                {
                    tb.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 140, 0));
                    for (int i = 0; i < tb.Inlines.Count; i++)
                    {
                        tb.Inlines[i].Foreground = tb.Foreground;
                    }
                }
            }
        }

        /// <summary>
        /// A preview of the new-character click: it uses the same prefix measurement, turns the
        /// character under the pointer blue and gives every other run the line colour.
        /// </summary>
        private void Line_MouseMove(object sender, MouseEventArgs e)
        {
            if (!App.bToNewChar) return;
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tb = (TextBlock)sender;
            _measureTB.FontSize = tb.FontSize;
            _measureTB.FontFamily = tb.FontFamily;
            _measureTB.TextWrapping = tb.TextWrapping;
            Point pos = e.GetPosition(tb);
            double d = 0;
            if (tb.TextWrapping == TextWrapping.Wrap)
            {
                _measureTB.Width = 10;
                for (int i = 0; i < tb.Text.Length; i++)
                {
                    _measureTB.Text = tb.Text.Substring(0, i + 1);
                    if (pos.X > d && pos.X < _measureTB.ActualWidth && App.BiaoDian.IndexOf(tb.Text[i]) < 0)
                    {
                        // Inlines is indexed by character position, which lines up because
                        // InitLineInfo made one run per character.
                        tb.Inlines[i].Foreground = new SolidColorBrush(Colors.Blue);
                    }
                    else
                        tb.Inlines[i].Foreground = tb.Foreground;
                    d = _measureTB.ActualWidth;
                }
            }
        }

        /// <summary>
        /// Raised with the chosen character as sender and null args.
        /// </summary>
        public EventHandler ViewNewChar;

        /// <summary>
        /// The downloaded text is parsed as XAML, and its root must be a Canvas for the cast to
        /// succeed.
        /// </summary>
        private void XAML_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Stream strm = e.Result;
                
                if (strm.Length > 0)
                {
                    StreamReader reader = new StreamReader(strm);
                    Canvas can = (Canvas)XamlReader.Load(reader.ReadToEnd());
                    reader.Close();
                 
                    LayoutRoot.Children.Add(can);
                    object o = can.FindName("imgX");
                    if (o != null && o.GetType() == typeof(Image))
                    {
                        Image img = (Image)o;
                        // Story pages keep the image opacity set in the XAML.
                        if (PageName == "3CP") img.Opacity = 0.6;
                        else if (PageName != "story") img.Opacity = 0.3;

                        // When none of these hold, the image keeps the source given in the XAML.
                        if (App.LocalUrl != App.HttpUrl || App.UserId.Length == 0 || PageName=="story")
                            img.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/" + PageName + "/" + PageId + ".jpg"));
                    }
                  
                    // The order of the children sets the line order, which is both the read-all
                    // order and the number in each line's sound file name.
                    for (int i = 0; i < can.Children.Count; i++)
                    {
                        InitLineInfo(can.Children[i]);
                    }

                    // A page without readable lines hides btn1.
                    if (lines.Count == 0)
                        btn1.Visibility = Visibility.Collapsed;
                    else
                    {
                        // One null slot per line keeps snds indexed like lines until the sounds
                        // are downloaded.
                        for (int i = 0; i < lines.Count; i++) snds.Add(null);
                    }
                }
            }
            else bPageCreated = false; // a failed layout is asked for again when the page is shown again
        }

        /// <summary>
        /// Only TextBlocks and StackPanels are handled, StackPanels by recursion; any other
        /// element, and whatever it contains, is left as it is.
        /// </summary>
        private void InitLineInfo(object obj)
        {
            if (obj.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)obj;

                // Every TextBlock gets the font when it is loaded, tagged or not.
                if(App.fsSimsun != null)
                {
                    tb.FontSource = App.fsSimsun;
                    tb.FontFamily = new FontFamily("simsun");
                }
                // Only a Tag of "1" makes a block a readable, clickable line.
                if (tb.Tag != null && tb.Tag.ToString() == "1")
                {
                    tb.Cursor = System.Windows.Input.Cursors.Hand;
                    tb.MouseLeftButtonDown += new MouseButtonEventHandler(Line_MouseLeftButtonDown);
                    tb.MouseEnter += new MouseEventHandler(Line_MouseEnter);
                    tb.MouseLeave += new MouseEventHandler(Line_MouseLeave);
                    tb.MouseMove += new MouseEventHandler(Line_MouseMove);

                    if (tb.Parent != null && tb.Parent.GetType() == typeof(StackPanel))
                    { //在stackpanel中，文本行需要向下偏移一点位置
                        tb.Margin = new Thickness(0, 3, 0, 0);
                    }

                    if (PageName == "BJX" || PageName == "english" || PageName == "story")//课文和英语课使用黑色字体
                        tb.Foreground = new SolidColorBrush(Colors.Black);
                    else
                        tb.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 140, 0));

                    // The text is saved before Inlines.Clear empties the block; a two-character
                    // line becomes two one-character runs.
                    string s = tb.Text;
                    lines.Add(tb);
                    tb.Inlines.Clear();
                    for (int i = 0; i < s.Length; i++)
                    {
                        Run r = new Run();
                        r.Text = s.Substring(i, 1);
                        r.FontFamily = tb.FontFamily;
                        tb.Inlines.Add(r);
                    }
                }

            }
            else if (obj.GetType() == typeof(System.Windows.Controls.StackPanel))
            {
                StackPanel sp = (StackPanel)obj;
                for (int i = 0; i < sp.Children.Count; i++)
                {
                    InitLineInfo(sp.Children[i]);
                }
            }
        }
        /// <summary>
        /// Sound files sit next to the layout under App.LocalUrl, numbered from 1 with two digits:
        /// index 0 asks for &lt;PageId&gt;_01.mp3 and index 11 for &lt;PageId&gt;_12.mp3.
        /// </summary>
        private void DownLoadLineSound(int nIndex)
        {
            if (DownLoadingIndex != -1) return;
            DownLoadingIndex = nIndex;

            WebClient webclientMp3 = new WebClient();
            webclientMp3.OpenReadCompleted += new OpenReadCompletedEventHandler(Snd_ReadCompleted);
            String s = App.LocalUrl + "/books/" + PageName + "/" + PageId + "_" + String.Format("{0:d2}",(nIndex + 1)) + ".mp3";

            webclientMp3.OpenReadAsync(new Uri(s));
        }

        /// <summary>
        /// On success the stream is stored, so later plays of the line skip the download. Outside
        /// read-all a failure leaves the slot null, so the next click on the line tries again.
        /// </summary>
        private void Snd_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                snds[DownLoadingIndex] = e.Result;
                PlayOneLine(DownLoadingIndex);
            }
            else if (bPlayAll)
            {
                // During read-all a line whose sound cannot be had is passed over as if it had
                // been read, so the lines after it and Page_PlayEnded still come.
                PlayingIndex = DownLoadingIndex;
                DownLoadingIndex = -1;
                Line_PlayEnded(this, null);
                return;
            }
            DownLoadingIndex = -1;
        }

        /// <summary>
        /// Even page indices, 0 included, get the light background and a left-aligned btn1; odd
        /// pages keep the XAML values.
        /// </summary>
        private void LivePage_3CP_Loaded(object sender, RoutedEventArgs e)
        {
            PlayingIndex = -1;
            if (nPageIndex == 0 || nPageIndex % 2 == 0) 
            {
               LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));

               btn1.HorizontalAlignment = HorizontalAlignment.Left;
            }
            // The layout is fetched only on the first Loaded (or the first after a failed
            // download), because Loaded can fire again when the page is re-inserted into the tree.
            if (!bPageCreated)
            {
                bPageCreated = true;

                WebClient webclientXaml = new WebClient();
                webclientXaml.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_ReadCompleted);
                // The layout comes from App.HttpUrl, while sounds and, in the listed cases, the
                // image come from App.LocalUrl.
                String s = App.HttpUrl + "/books/" + PageName + "/" + PageId + ".xaml";

                webclientXaml.OpenReadAsync(new Uri(s));

                // Raises the page number above the other children, the downloaded canvas among
                // them.
                Canvas.SetZIndex(pgNum, 3);
            }


            // Restarts the highlight timer each time the page is loaded again, for example after
            // ClearImage stopped it.
            if (!dispTimer.IsEnabled) dispTimer.Start();
        }


    }
}
