/*
 * Shows one reading page whose layout and per-line audio are downloaded, and reads lines aloud
 * with a character-by-character highlight. Create must run first, since it sets PageId from the
 * page XML; Loaded then fetches PageName/PageId.xaml, whose TextBlocks with a one-character Tag
 * become entries of lines, each split into one Run per character, with a matching null slot in
 * snds. PlayOneLine plays a line's cached audio or first downloads PageId_NN.mp3 and plays it from
 * the download callback. While audio plays, the 100 ms timer turns the line's red runs back to the
 * line colour in step with playback. When it ends, Line_PlayEnded restores colours and, in
 * continuous mode, goes on while the next line is tagged 2 or 3, otherwise raises Page_PlayEnded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Net;
using System.IO;
using System.Xml;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;


namespace Butterfly
{
    public partial class LivePage_PY : UserControl,IPage
    {
        private IEasingFunction AnimationFunction;
        private int nPageIndex;
        private int nPageType;
        /// <summary>
        /// Static, so both counters are shared by every page instance.
        /// </summary>
        private static int countRight;
        private static int countWrong;
        /// <summary>
        /// Static and loaded by the first page constructed; every later page reuses the same grid
        /// image.
        /// </summary>
        static private BitmapImage s_4linegrid = null;
        /// <summary>
        /// Readable lines in the order they appear in the loaded canvas; the index here is the line
        /// number used everywhere else.
        /// </summary>
        private List<TextBlock> lines;
        /// <summary>
        /// Audio for lines at the same index; an entry stays null until its sound has been
        /// downloaded.
        /// </summary>
        private List<System.IO.Stream> snds;

        public string PageId;

        private DispatcherTimer dispTimer;
        private MediaElement eleMedia;

        /// <summary>
        /// Index of the line whose audio is playing, or -1 when none is.
        /// </summary>
        private int PlayingIndex;
        /// <summary>
        /// Index of the line whose audio is downloading, or -1; only one download runs at a time.
        /// </summary>
        private int DownLoadingIndex;
        /// <summary>
        /// True during continuous reading, which lets Line_PlayEnded move on to the next line.
        /// </summary>
        private bool bPlayAll;

        public string PageName;

        #region Page变量

        private bool bPageCreated;

        private RoutedEventHandler playEndedHandler = null;
        public event RoutedEventHandler Page_PlayEnded
        {
            add
            {
                playEndedHandler += value;
            }
            remove
            {
                playEndedHandler -= value;
            }
        }

        /// <summary>
        /// If the layout has not arrived yet, lines is empty, so the page ends at once and
        /// Page_PlayEnded is raised immediately.
        /// </summary>
        public void PlayPage()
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
                if (playEndedHandler != null)
                    playEndedHandler(this, null);
            }
        }
        public void ClearImage()
        {
            // Only the highlight timer is stopped; the next Loaded starts it again.
            dispTimer.Stop();
        }
        public void Stop()
        {
            // Cleared before the end handling so that Line_PlayEnded does not advance to the next
            // line.
            bPlayAll = false;
            eleMedia.Stop();
            // Stop raises no MediaEnded, so the line is ended here and gets its colour back.
            if (PlayingIndex != -1)
                Line_PlayEnded(this, null);
        }

        public string PageNum
        {
            get { return pgNum.Text; }
            set 
            {
                pgNum.Text = value;

                // Odd page indexes get left alignment, but nothing here sets it back, so PageIndex
                // must be set before PageNum.
                if (PageIndex % 2 != 0)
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
        #endregion
        #region 选择题变量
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
#endregion

        public LivePage_PY()
        {
            InitializeComponent();
            lines = new List<TextBlock>();
            snds = new List<System.IO.Stream>();
            // -1 until assigned; since -1 % 2 is -1, Loaded gives such a page no background
            // colour.
            nPageIndex = -1;
            nPageType = 0;
            playEndedHandler = null;
            PageId = "";
            // Folder name used in both the layout and sound URLs.
            PageName = "literacy";

			eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
			// The end of each line's audio drives the colour reset and the move to the next line.
			eleMedia.MediaEnded += new RoutedEventHandler(Line_PlayEnded);
            LayoutRoot.Children.Add(eleMedia);
            PlayingIndex = -1;
            DownLoadingIndex = -1;

			dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            dispTimer.Tick += new EventHandler(Timer_Tick);
            bPlayAll = false;

            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
			
            bPageCreated = false;

            // Loaded at most once across all instances because the field is static.
            if (s_4linegrid == null) s_4linegrid = new BitmapImage(new Uri(App.LocalUrl + "/books/4linegrid.png"));
        }

        private void Line_PlayEnded(object sender, RoutedEventArgs e)
        {
            // Callers must ensure PlayingIndex is a valid index, never -1; lines only holds
            // TextBlocks with a Tag, so Tag is not null here.
            TextBlock tb = lines[PlayingIndex];
            if (tb.Tag.ToString() == "2")
                tb.Foreground = new SolidColorBrush(Colors.Orange);
            else if(tb.Tag.ToString()=="3")
                tb.Foreground = new SolidColorBrush(Color.FromArgb(255,128,0,255));
            else
                tb.Foreground = new SolidColorBrush(Colors.Black);
            // 10000 acts as "all runs", since SetLineColor caps it at the line's inline count.
            SetLineColor(tb, 10000);
			
			if(bPlayAll)
            {
                if ((PlayingIndex + 1 < lines.Count) && (lines[PlayingIndex + 1].Tag.ToString()=="2"||lines[PlayingIndex+1].Tag.ToString()=="3"))
				{
					PlayOneLine(PlayingIndex+1);
				}
				else
				{
					bPlayAll = false;
					PlayingIndex = -1;
                    if (playEndedHandler != null)
                        playEndedHandler(this,null);
				}
			}
			else
			{
				// A single clicked line just ends; nothing follows it.
				PlayingIndex = -1;
			}
        }

        private void SetLineColor(TextBlock tb, int pos)
        {
            // Gives the first pos runs the line's own colour; runs past pos keep the red set by
            // PlayOneLine, and inlines that are not a Run are skipped.
            for (int a = 0; a < Math.Min(pos, tb.Inlines.Count); a++)
            {
                if (tb.Inlines[a].GetType() == typeof(Run))
                {
                    Run run = (Run)tb.Inlines[a];
                    if (!run.Foreground.Equals(tb.Foreground))
                        run.Foreground = tb.Foreground;
                }
            }
        }
        void Timer_Tick(object sender, EventArgs e)
        {
			if(PlayingIndex!=-1&&PlayingIndex<snds.Count)
			{
				// Guards the division below against a zero duration.
				if(eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds>0)
				{
					
					TextBlock tb = lines[PlayingIndex];
					// Multiplies before dividing so the count grows with playback; with 10 runs at
					// 1500 of 3000 ms this gives 10*1500/3000 = 5 runs recoloured.
					int pos = tb.Inlines.Count*(int)eleMedia.Position.TotalMilliseconds/(int)eleMedia.NaturalDuration.TimeSpan.TotalMilliseconds;
					SetLineColor(tb, pos);
				}
			}
        }

        /// <summary>
        /// Reads until the closing page element and takes any text inside an element named id as
        /// PageId and header text; it always returns true, and it must run before Loaded, which
        /// builds URLs from PageId.
        /// </summary>
        public bool Create(XmlReader xmlread)
        {
            string strName = "";
            bool bEnd = false;
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element:
                        strName = xmlread.Name;
                        break;
                    case XmlNodeType.Text:
                        if (strName == "id")
                        {
                            PageId = xmlread.Value;
                            pgHeader.Text = PageId;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page")
                            bEnd = true;
                        break;
                }
                if (bEnd)
                    break;
            }
            return true;
        }
		
        /// <summary>
        /// 朗读一行
        /// </summary>
        /// <param name="nline"></param>
        private void PlayOneLine(int nline)
        {
            // Both lists are empty until the layout arrives, so a request before then does
            // nothing.
            if (nline >= Math.Min(snds.Count, lines.Count))
                return;

            // The download callback calls this method again with the same index once the audio is
            // stored.
            if (snds[nline] == null)
                DownLoadLineSound(nline);
            else
            {
                // A line cut short by this one gets its own colour back.
                if (PlayingIndex != -1)
                    SetLineColor(lines[PlayingIndex], 10000);
                TextBlock tb = lines[nline];
                // Every character turns red first; Timer_Tick then turns them back to the line
                // colour as reading proceeds, so red marks the part not yet read.
                for (int a = 0; a < tb.Inlines.Count; a++)
                {
                    if (tb.Inlines[a].GetType() == typeof(Run))
                    {
                        Run run = (Run)tb.Inlines[a];
                        run.Foreground = new SolidColorBrush(Colors.Red);
                    }
                }
                // Sets the line colour from its Tag, which also undoes the red from hovering.
                if (tb.Tag != null)
                {
                    if (tb.Tag.ToString() == "2")
                        tb.Foreground = new SolidColorBrush(Colors.Orange);
                    else if (tb.Tag.ToString() == "3")
                        tb.Foreground = new SolidColorBrush(Color.FromArgb(255,128,0,255));
                    else
                        tb.Foreground = new SolidColorBrush(Colors.Black);
                }
                eleMedia.SetSource(snds[nline]);
                eleMedia.Play();
                PlayingIndex = nline;
            }
        }

        void Line_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
			if (sender.GetType() != typeof(TextBlock))
                return;
			TextBlock txt = (TextBlock)sender;
			if(txt.Text=="朗读")
			{
				if(!bPlayAll)
				{
					bPlayAll = true;
					PlayOneLine(0);
				}
			}
			else
			{
				for (int a = 0; a < lines.Count; a++)
				{
					if (txt.Equals(lines[a]))
					{
						// If continuous reading is on, it continues onward from the clicked line.
						PlayOneLine(a);
						return;
					}
				}
			}
			
        }

        void Line_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock))
                return;
            TextBlock tb = (TextBlock)sender;
            // Red while hovered; mouse leave restores the colour from the Tag.
            tb.Foreground = new SolidColorBrush(Colors.Red);
        }

        void Line_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(TextBlock))
                return;
            TextBlock tb = (TextBlock)sender;
            if (tb.Tag != null)
            {
                if (tb.Tag.ToString() == "2")
                    tb.Foreground = new SolidColorBrush(Colors.Orange);
                else if (tb.Tag.ToString() == "3")
                    tb.Foreground = new SolidColorBrush(Color.FromArgb(255,128,0,255));
                else
                    tb.Foreground = new SolidColorBrush(Colors.Black);
            }
        }
        /// <summary>
        /// 下载XAML的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void XAML_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // The else branch clears bPageCreated so that a later Loaded downloads the layout
            // again.
            if (e.Error == null)
            {
                System.IO.Stream s = e.Result;
                // An empty response leaves the page with no lines, so PlayPage ends at once.
                if (s.Length > 0)
                {
                    StreamReader sr = new StreamReader(s);
                    // The cast requires the downloaded XAML's root to be a Canvas.
                    Canvas canvs = (Canvas)XamlReader.Load(sr.ReadToEnd());
                    sr.Close();

                    LayoutRoot.Children.Add(canvs); 
                    Object ob = canvs.FindName("imgX");
                    if (ob != null && ob.GetType() == typeof(Image))
                    {
                        Image img = (Image)ob;
                        // An image named imgX receives the shared grid image, stretched 15 times
                        // horizontally.
                        img.Source = s_4linegrid;
                        ScaleTransform st = new ScaleTransform();
                        st.ScaleX = 15;
                        img.RenderTransform = st;
                    }
                    for (int a = 0; a < canvs.Children.Count; a++)
                    {
                        if (canvs.Children[a].GetType() == typeof(TextBlock))
                        {
                            TextBlock tb = (TextBlock)canvs.Children[a];
                            // A Tag of exactly one character marks a readable line; other
                            // TextBlocks only get the font.
                            if (tb.Tag != null && tb.Tag.ToString().Length == 1)
                            {
                                tb.Cursor = Cursors.Hand;
                                tb.MouseLeftButtonDown += new MouseButtonEventHandler(Line_MouseLeftButtonDown);
                                tb.MouseEnter += new MouseEventHandler(Line_MouseEnter);
                                tb.MouseLeave += new MouseEventHandler(Line_MouseLeave);
								
                                if (tb.Tag.ToString() == "2")
                                    tb.Foreground = new SolidColorBrush(Colors.Orange);
                                else if (tb.Tag.ToString() == "3")
                                    tb.Foreground = new SolidColorBrush(Color.FromArgb(255,128,0,255));
								
								if(App.fsSimsun!=null)
								{
								tb.FontSource = App.fsSimsun;
								tb.FontFamily = new FontFamily("simsun");
								}
                                string strText = tb.Text;
                                lines.Add(tb);
                                // Replacing the text with one Run per character lets Timer_Tick
                                // recolour it character by character; for example, two characters
                                // give two runs.
                                tb.Inlines.Clear();
                                for (int i = 0; i < strText.Length; i++)
                                {
                                    Run r = new Run();
                                    r.Text = strText.Substring(i, 1);
									r.FontFamily = tb.FontFamily;
                                    tb.Inlines.Add(r);
                                }
                            }
							else
							{
								if(App.fsSimsun!=null)
								{
								tb.FontSource = App.fsSimsun;
								tb.FontFamily = new FontFamily("simsun");
								}
							}
                        }
                    }
					
					// One null audio slot per line keeps snds index-aligned with lines.
					if(lines.Count!=0)
					{
						for(int a=0;a<lines.Count;a++)
							snds.Add(null);
					}
                }

            }
            else bPageCreated = false; // a failed layout is asked for again when the page is shown again
        }
		/// <summary>
		/// 下载某一行声音文件
		/// </summary>
		private void DownLoadLineSound(int nIndex)
		{
			// A request made while another download is pending is dropped rather than queued.
			if(DownLoadingIndex != -1)
				return;
			
			DownLoadingIndex = nIndex;
			 WebClient client = new WebClient();
             client.OpenReadCompleted += new OpenReadCompletedEventHandler(Snd_ReadCompleted);
                // The number is nIndex+1 padded to two digits, so with PageId p3, index 0 gives
                // /books/literacy/p3_01.mp3 and index 11 gives p3_12.mp3; sounds come from
                // LocalUrl, while the layout comes from HttpUrl.
                string url = App.LocalUrl + "/books/"+PageName+"/" + PageId+"_"+string.Format("{0:d2}",nIndex+1)+".mp3";
				
             client.OpenReadAsync(new Uri(url));
		}

        void Snd_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                snds[DownLoadingIndex] = e.Result;
                // DownLoadingIndex is still set here; it is cleared only after PlayOneLine
                // returns.
                PlayOneLine(DownLoadingIndex);
            }
            else if (bPlayAll)
            {
                // During continuous reading a line whose audio cannot be had is passed over as if
                // it had been read, so the run goes on and Page_PlayEnded still comes.
                PlayingIndex = DownLoadingIndex;
                DownLoadingIndex = -1;
                Line_PlayEnded(this, null);
                return;
            }
            // After a failed download outside continuous reading, the slot stays null, so the next
            // click on that line tries again.
            DownLoadingIndex = -1;
        }

        private void LivePage_PY_Loaded(object sender, RoutedEventArgs e)
        {
            // Even indexes, including 0, get the light background.
            if (nPageIndex == 0 || nPageIndex%2==0)
            {
                this.LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
            // Loaded can fire each time the page re-enters the tree, so the layout is fetched only
            // once, unless that download failed.
            if (!bPageCreated)
            {
                // Set before the download starts, so a second Loaded during the download does not
                // request the layout again.
                bPageCreated = true;
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_ReadCompleted);
                string url = App.HttpUrl + "/books/" + PageName + "/" + PageId+".xaml";
                client.OpenReadAsync(new Uri(url));

                Canvas.SetZIndex(this.pgNum, 3);
            }
            // Started on every Loaded unless it is already running, which also undoes ClearImage.
            if(!dispTimer.IsEnabled)
                dispTimer.Start();
        }
    }
}
