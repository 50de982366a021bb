/*
 * Shows one character as a page: on first load, or on ReCreate, it asks the server for that
 * character's XML. Page_ReadCompleted finds the page element and hands the reader to Create, which
 * fills cached text fields, builds item panels, up to three clickable related-character tiles and
 * the stroke control, then calls LayoutItem to place them by whether PageIndex is odd or even.
 * PlayPage plays pinyin, then words, then idiom, chained through Item_PlayEnded, which raises
 * Page_PlayEnded 1.5 seconds after the chain ends. Visited characters from every page collect in
 * one static buffer and are reported to the server in batches.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Windows.Browser;
using System.IO;

namespace Butterfly
{
    public partial class LivePage_Char : UserControl, IPage
    {
        /// <summary>
        /// Shared by all instances: the first constructor builds it and every related-character
        /// tile uses it as its background.
        /// </summary>
        static ImageBrush s_relBrush = null;

        /// <summary>
        /// Cubic ease-out used by both the zoom animation and the page cross-fade.
        /// </summary>
        IEasingFunction AnimationFunction;
        MediaElement mewav;
        public StrokCtrl strokctrl;
        /// <summary>
        /// Starts at -1 and is meant to be set through PageIndex; in C#, -1 % 2 is -1, so an unset
        /// index takes the odd-page layout.
        /// </summary>
        int nPageIndex;
        int nPageType;

        /// <summary>
        /// Each item stays null when the server sent no text for it, so Stop, LayoutItem and the
        /// play chain test for null before use.
        /// </summary>
        LivePage_Char_Item lpciWords;
        LivePage_Char_Item lpciPinyin;
        LivePage_Char_Item lpciBushou;
        LivePage_Char_Item lpciStrokNum;
        LivePage_Char_Item lpciIdiom;
        LivePage_Char_Item lpciEng;
        /// <summary>
        /// Three slots, matching the cap of three related characters in Create; LayoutItem skips
        /// empty slots.
        /// </summary>
        Canvas[] tbRel;

        /// <summary>
        /// Raised with the clicked related character, boxed, as the sender and null event args.
        /// </summary>
        public event EventHandler goto_char;
        public event RoutedEventHandler Page_PlayEnded;

        /// <summary>
        /// Set by the constructor, but Create overwrites it with the first character of any xchar
        /// element in the reply.
        /// </summary>
        public char cXChar;
        /// <summary>
        /// Stroke-order text from the server; its length becomes the stroke count shown, and it is
        /// passed to the stroke control.
        /// </summary>
        string strstrok;
        /// <summary>
        /// True from PlayPage until the chain ends or Stop runs; while set, clicks on related
        /// characters are ignored.
        /// </summary>
        bool   bPlaying;
        /// <summary>
        /// Makes the Loaded handler fetch page data only once; later loads just re-apply the
        /// picture setting.
        /// </summary>
        bool   bPageCreated;

        /// <summary>
        /// Distinct characters not yet reported to the server, shared by all pages and emptied
        /// after each request.
        /// </summary>
        public static string s_strVisited = "";

        public LivePage_Char(char chr)
        {
            // Must run before any named XAML element is touched.
            InitializeComponent();

            if (s_relBrush == null)
            {
                s_relBrush = new ImageBrush();
                s_relBrush.ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/sbg.png"));
            }

            AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Zoom requests and visits from the stroke control are routed back into this page.
            strokctrl = new StrokCtrl();
            strokctrl.Strok_ScaleStart += new RoutedEventHandler(Strok_ScaleStart);
            strokctrl.Strok_Visited += new EventHandler(Char_Visited);

            mewav = new MediaElement();
            mewav.Volume = 0.8;
            nPageIndex = -1;
            nPageType = 0;
            lpciWords = null;
            lpciPinyin = null;
            lpciBushou = null;
            lpciStrokNum = null;
            lpciIdiom = null;
            lpciEng = null;
            // All cached text fields start empty so their Length checks work before any data
            // arrives.
            tbRel = new Canvas[3];
            goto_char = null;
            cXChar = chr;
            Page_PlayEnded = null;
            bPlaying = false;
            bPageCreated = false;

            _strImage    = "";
            _strPinyin   = "";
            _strW1       = "";
            _strW2       = "";
            _strW3       = "";
            _strIdiom    = "";
            _strEng      = "";
            _strRelative = "";
            _strBushou   = "";
            _strStrokNum = "";
        }

        void Char_Visited(object sender, EventArgs e)
        {
            // Every visit goes through the shared batching buffer rather than straight to the
            // server.
            UpdateVisitedInfo(cXChar);
        }

        void Strok_ScaleStart(object sender, RoutedEventArgs e)
        {
            // Acts only if the stroke canvas carries a ScaleTransform and the click came from a
            // TextBlock; anything else is ignored.
            if (strockCanvas.RenderTransform == null || strockCanvas.RenderTransform.GetType() != typeof(ScaleTransform)) return;
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tb = (TextBlock)sender;
            ScaleTransform st = (ScaleTransform)(strockCanvas.RenderTransform); 

            // Even pages scale from the top-left corner; odd pages keep the top edge at x=180
            // fixed, so the canvas grows leftward from there.
            if (PageIndex % 2 == 0) 
            {
                st.CenterX = 0;
                st.CenterY = 0;
            }
            else
            {
                st.CenterX = 180;
                st.CenterY = 0;
            }

            // A new storyboard per click animates X and Y together over two seconds, so the aspect
            // ratio holds during the zoom.
            Storyboard sb = new Storyboard();  

            DoubleAnimation dab = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(dab, st);
            Storyboard.SetTargetProperty(dab, new PropertyPath(ScaleTransform.ScaleXProperty));

            DoubleAnimation da = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(da, st);
            Storyboard.SetTargetProperty(da, new PropertyPath(ScaleTransform.ScaleYProperty));

            // The first label scales from 1 to 1.8 and the second scales from 1.8 back to 1.
            if (tb.Text == "放大")
            {
                da.From = 1; da.To = 1.8;
                dab.From = 1; dab.To = 1.8;
            }
            else if (tb.Text == "缩小")
            {
                da.From = 1.8; da.To = 1;
                dab.From = 1.8; dab.To = 1;
            }
            sb.Children.Add(dab);
            sb.Children.Add(da);
            sb.Begin();
        }

        /// <summary>
        /// Batches visit reports: a non-zero char is added once, and the char value 0 asks for
        /// whatever is buffered to be sent.
        /// </summary>
        public static void UpdateVisitedInfo(char chr)
        {
            // Without a logged-in user id nothing is buffered or sent.
            if (App.UserId.Length == 0) return;

            if (chr != 0)
            {
                // A character already waiting in the buffer is not added again.
                if (s_strVisited.IndexOf(chr) >= 0) return;
                s_strVisited += chr.ToString();
            }
            // Sends when a flush is asked for and the buffer is non-empty, or when it grows past
            // four characters, so the fifth distinct character triggers a request.
            if ((chr == 0 && s_strVisited.Length > 0) || s_strVisited.Length > 4)
            {
                WebClient wc = new WebClient();
                string strXChar = "";
                // Builds semicolon-separated decimal code points; for example, a buffer holding
                // U+4E00 and U+4E8C yields 19968;20108.
                for (int i = 0; i < s_strVisited.Length; i++)
                {
                    if (strXChar.Length > 0) strXChar += ";";
                    strXChar += Convert.ToInt32(s_strVisited[i]).ToString();
                }
                // The reply is never read; the buffer is emptied right after the request is
                // started, whatever its outcome.
                wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=charvisited&data=" + strXChar));
                s_strVisited = "";
            }
        }

        /// <summary>
        /// Drives the play chain: each finished item counts as a visit, then control passes to the
        /// next item that exists.
        /// </summary>
        void Item_PlayEnded(object sender, RoutedEventArgs e)
        {
            UpdateVisitedInfo(cXChar);
            if (bPlaying == false) return;
            // From pinyin the chain goes to words if present, else to idiom; from words it goes to
            // idiom.
            if (sender.Equals(lpciPinyin))
            {
                if (lpciWords != null)
                {
                    lpciWords.Play();
                    return;
                }
                else if (lpciIdiom != null)
                {
                    lpciIdiom.Play();
                    return;
                }
            }
            else if (sender.Equals(lpciWords))
            {
                if (lpciIdiom != null)
                {
                    lpciIdiom.Play();
                    return;
                }
            }

            // Reached when no next item exists, including when PlayPage calls this with itself as
            // sender and null args, which are then passed on.
            if (Page_PlayEnded != null)
            {
                // The end event fires after 1.5 seconds; bPlaying is cleared only when someone has
                // subscribed.
                App.After(1500, delegate { Page_PlayEnded(this, e); });
                bPlaying = false;
            }
        }

        void LivePage_Char_Loaded(object sender, RoutedEventArgs e)
        {
            // Even pages get an off-white background and odd pages move the stroke canvas 142
            // right; both tests match index 0.
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                this.LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
            else
                this.strockCanvas.Margin = new Thickness(142, 0, 0, 0);

            // The stroke control is added only once, so a second load does not add it again.
            if (this.strockCanvas.Children.Count == 0) this.strockCanvas.Children.Add(strokctrl);

            if (bPageCreated == false)
            {
                // Requests this character's page data, passing its code point in decimal.
                WebClient wc = new WebClient();
                wc.OpenReadCompleted += new OpenReadCompletedEventHandler(Page_ReadCompleted);
                string strRequest = App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=xchar&data=" + Convert.ToString((int)cXChar); ;
                wc.OpenReadAsync(new Uri(strRequest));
                bPageCreated = true;
            }
            else
            {
                // On later loads only the picture setting is re-applied, since it may have changed
                // since the page was built.
                if (App.bViewLiteracyPic)
                {
                    this.bdImg.Visibility = Visibility.Visible;
                    this.imgSample.Visibility = Visibility.Visible;
                }
                else
                {
                    this.bdImg.Visibility = Visibility.Collapsed;
                    this.imgSample.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Requests the page data again and strips the old content so that Create can rebuild the
        /// page from the reply.
        /// </summary>
        public void ReCreate() 
        {
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(Page_ReadCompleted);
            string strRequest = App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=xchar&data=" + Convert.ToString((int)cXChar);
            wc.OpenReadAsync(new Uri(strRequest));
            bPageCreated = true;

            // Item references are dropped, so Stop and the play chain no longer reach the removed
            // panels.
            strokctrl.Clear();
            lpciWords = null;
            lpciPinyin = null;
            lpciBushou = null;
            lpciStrokNum = null;
            lpciIdiom = null;
            lpciEng = null;

            this.imgSample.Visibility = Visibility.Collapsed;

            // Walks backwards so that RemoveAt does not shift children still to be checked; only
            // the stroke canvas, related canvas and picture border stay.
            for (int i = this.pgCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (this.pgCanvas.Children[i].Equals(this.strockCanvas) == false &&
                    this.pgCanvas.Children[i].Equals(this.cvsRel) == false &&
                    this.pgCanvas.Children[i].Equals(this.bdImg) == false)
                {
                    this.pgCanvas.Children.RemoveAt(i);
                }
            }
        }

		
		/// <summary>
		/// Navigates to a related character when its tile text is clicked.
		/// </summary>
		private void View_RelativeChar(object sender, MouseButtonEventArgs e)
        {
            // Navigation is blocked while the page is playing.
            if (bPlaying) return;
            if (sender.GetType() != typeof(TextBlock)) return;
            TextBlock tb = (TextBlock)sender;
            if (tb.Text.Length > 0)
            {
                // The clicked character is counted as visited before goto_char is raised.
                UpdateVisitedInfo(tb.Text[0]);
                if (goto_char != null) goto_char(tb.Text[0], null);
            }
        }

        /// <summary>
        /// Positions every panel by page parity: odd pages sit near x=0 and even pages are shifted
        /// right.
        /// </summary>
        private void LayoutItem()
        {
            double nMarginY = 0;
            double nMarginX;
            int i;

            if (lpciWords != null)
            {
                // The words panel has a fixed row at y=184.
                lpciWords.Margin = new Thickness(0, 184, 0, 0);
            }

            // The other panels stack upward from y=142 in 40-pixel steps, in the order idiom,
            // English, pinyin, radical, taking slots only for present items.
            nMarginY = 142;
            if (lpciIdiom != null)
            {
                if (nPageIndex % 2 != 0)
                    lpciIdiom.Margin = new Thickness(0, nMarginY, 0, 0);
                else
                    lpciIdiom.Margin = new Thickness(186, nMarginY, 0, 0);
                // For example, with idiom and pinyin but no English, idiom lands at 142, pinyin at
                // 102 and the radical at 62.
                nMarginY -= 40;
            }
            if (lpciEng != null)
            {
                if (nPageIndex % 2 != 0)
                    lpciEng.Margin = new Thickness(0, nMarginY, 0, 0);
                else
                    lpciEng.Margin = new Thickness(186, nMarginY, 0, 0);
                nMarginY -= 40;
            }
            if (lpciPinyin != null)
            {
                if (nPageIndex % 2 != 0)
                    lpciPinyin.Margin = new Thickness(0, nMarginY, 0, 0);
                else
                    lpciPinyin.Margin = new Thickness(186, nMarginY, 0, 0);
                nMarginY -= 40;
            }
            if (lpciBushou != null)
            {
                if (nPageIndex % 2 != 0)
                    lpciBushou.Margin = new Thickness(0, nMarginY, 0, 0);
                else
                    lpciBushou.Margin = new Thickness(186, nMarginY, 0, 0);
            }
            // The stroke count shares the radical's row, 72 pixels further right (x=72 on odd
            // pages, 258 on even).
            if (lpciStrokNum != null)
            {
                if (nPageIndex % 2 != 0)
                    lpciStrokNum.Margin = new Thickness(72, nMarginY, 0, 0);
                else 
                    lpciStrokNum.Margin = new Thickness(258, nMarginY, 0, 0);
            }

            if (nPageIndex % 2 != 0)
                this.bdImg.Margin = new Thickness(6, 232, 0, 0);
            else 
                this.bdImg.Margin = new Thickness(100, 232, 0, 0);

            // The picture is shown or hidden from the global setting alone, with no check of the
            // reply's image flag here.
            if (App.bViewLiteracyPic)
            {
                this.bdImg.Visibility = Visibility.Visible;
                this.imgSample.Visibility = Visibility.Visible;
            }
            else
            {
                this.bdImg.Visibility = Visibility.Collapsed;
                this.imgSample.Visibility = Visibility.Collapsed;
            }

            // Related tiles go on the left on even pages and at x=236 on odd pages.
            nMarginX = 0;
            if (nPageIndex % 2 != 0) nMarginX = 236;
            this.cvsRel.Margin = new Thickness(nMarginX, 232, 0, 0);
            // Tiles sit 27 right of the related canvas, from y=240 down in 52-pixel steps, so
            // three tiles land at 240, 292 and 344.
            nMarginY = 240;
            for (i = 0; i < 3; i++)
            {
                if (tbRel[i] != null)
                {
                    tbRel[i].Margin = new Thickness(nMarginX + 27, nMarginY, 0, 0);
                    nMarginY += 52;
                }
            }
        }

        /// <summary>
        /// Cross-fades from this page's content to a nested LivePage_Char that must be the first
        /// child of relCanvas; otherwise it does nothing.
        /// </summary>
        private void SwitchPage()
        {
            if (relCanvas.Children[0] == null || relCanvas.Children[0].GetType() != typeof(LivePage_Char)) return;

            Storyboard sb = new Storyboard();

            // Over two seconds pgCanvas fades from 0.7 to 0 while relCanvas fades in from 0 to 1.
            DoubleAnimation da1 = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(da1, pgCanvas);
            Storyboard.SetTargetProperty(da1, new PropertyPath(Canvas.OpacityProperty));
            da1.From = 0.7; da1.To = 0;

            LivePage_Char ch_ch = (LivePage_Char)relCanvas.Children[0];

            DoubleAnimation da = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(da, relCanvas);
            Storyboard.SetTargetProperty(da, new PropertyPath(Canvas.OpacityProperty));
            da.From = 0; da.To = 1;

            sb.Children.Add(da1);
            sb.Children.Add(da);

            // relCanvas is raised above pgCanvas so that the nested page receives the clicks.
            Canvas.SetZIndex(pgCanvas, 0);
            Canvas.SetZIndex(relCanvas, 1);
            sb.Begin();
        }

        /// <summary>
        /// Network or server errors leave the page unbuilt, with no retry.
        /// </summary>
        private void Page_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Stream response = e.Result;
                if (response.Length > 0)
                {
                    XmlReader xmlAI = XmlReader.Create(response);
                    while (xmlAI.Read())
                    {
                        XmlNodeType nType = xmlAI.NodeType;
                        switch (nType)
                        {
                            case XmlNodeType.None: break;
                            case XmlNodeType.Element:
                                // Create receives the reader positioned on the page element and
                                // reads its children up to the matching end tag.
                                if (xmlAI.Name == "page")
                                {
                                    Create(xmlAI);
                                    xmlAI.Close();
                                    response.Close();
                                    return;
                                }
                                break;
                            default: break;
                        }
                    }
                    // Reached when the reply has no page element; the streams are still closed.
                    xmlAI.Close();
                    response.Close();
                }
            }
        }


        public void PlayPage()
        {
            // If a nested page sits in relCanvas, playing goes to it and this page's items stay
            // silent.
            if (relCanvas.Children.Count > 0 && relCanvas.Children[0].GetType() == typeof(LivePage_Char)) 
            {
                LivePage_Char lpc = (LivePage_Char)relCanvas.Children[0];
                lpc.PlayPage();
                return;
            }

            bPlaying = true;
            // lpciPinyin is only set when the server sent both pinyin and w1; without it play
            // starts at the words item, or the idiom, and with neither the page ends as after its
            // last item.
            LivePage_Char_Item lpciFirst = lpciPinyin ?? lpciWords ?? lpciIdiom;
            if (lpciFirst != null) lpciFirst.Play();
            else Item_PlayEnded(this, null);
        }

        /// <summary>
        /// Has an empty body and touches no state.
        /// </summary>
        public void ClearImage()
        {
        }

        public void Stop()
        {
            // Cleared first, so an Item_PlayEnded arriving afterwards neither advances the chain
            // nor raises Page_PlayEnded.
            bPlaying = false;

            if (lpciWords != null) lpciWords.Stop();
            if (lpciPinyin != null) lpciPinyin.Stop();
            if (lpciBushou != null) lpciBushou.Stop();
            if (lpciStrokNum != null) lpciStrokNum.Stop();
            if (lpciIdiom != null) lpciIdiom.Stop();
            if (lpciEng != null) lpciEng.Stop();
        }
        /// <summary>
        /// The setter reads PageIndex, so the index must be set first; odd pages left-align the
        /// number and even pages keep the XAML alignment.
        /// </summary>
        public string PageNum
        {
            get 
            {
                return pgNum.Text;
            }
            set 
            {
                pgNum.Text = value;
                if (this.PageIndex % 2 != 0) this.pgNum.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }
        /// <summary>
        /// Its parity picks every layout choice, so it must be set before the page loads and builds
        /// its content.
        /// </summary>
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
        /// <summary>
        /// Stored and returned only; no shown code reads it.
        /// </summary>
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
        /// Text of the last parsed reply; Create resets each field, so values from an earlier page
        /// never carry over.
        /// </summary>
        string _strImage;
        string _strPinyin;
        string _strW1;
        string _strW2;
        string _strW3;
        string _strIdiom;
        string _strEng;
        string _strRelative;
        string _strBushou;
        string _strStrokNum;
        /// <summary>
        /// Reads child text until the page end tag, keyed by the most recent start-tag name; text
        /// under other tags is ignored.
        /// </summary>
        public bool Create(XmlReader xmlread)
        {
            _strImage    = "";
            _strPinyin   = "";
            _strW1       = "";
            _strW2       = "";
            _strW3       = "";
            _strIdiom    = "";
            _strEng      = "";
            _strRelative = "";
            _strBushou   = "";
            _strStrokNum = "";
            string strSamePyChar = "";

            string curTag = "";
            bool   bObtainTag = false;
            while (xmlread.Read())
            {
                XmlNodeType nType = xmlread.NodeType;
                switch (nType)
                {
                    case XmlNodeType.None: break;
                    case XmlNodeType.Element: curTag = xmlread.Name; break;
                    case XmlNodeType.Text:
                        if (curTag == "xchar")
                        {
                            // Replaces the page's character with the first character of the xchar
                            // text.
                            cXChar = xmlread.Value[0];
                        }
                        if (curTag == "img")
                        {
							_strImage = xmlread.Value; 
						}
                        else if (curTag == "pinyin")  _strPinyin = xmlread.Value;
                        else if (curTag == "w1") _strW1 = xmlread.Value;
                        else if (curTag == "w2") _strW2 = xmlread.Value;
                        else if (curTag == "w3") _strW3 = xmlread.Value;
                        else if (curTag == "idiom") _strIdiom = xmlread.Value;
                        else if (curTag == "eng") _strEng = xmlread.Value;
                        else if (curTag == "bushou") _strBushou = xmlread.Value;
                        else if (curTag == "strokorder")
                        {
                            strstrok = xmlread.Value;
                            // The displayed count is the text length; for example, five characters
                            // of stroke data show as 5.
                            _strStrokNum = strstrok.Length.ToString();
                        }
                        else if (curTag == "relative") _strRelative = xmlread.Value;
                        else if (curTag == "samepy1") strSamePyChar = xmlread.Value;
                        break;
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page") bObtainTag = true;
                        break;
                    case XmlNodeType.Attribute: break;
                    default: break;
                }
                if (bObtainTag == true) break;
            }

            // A picture loads only when img is 1 and either the local and HTTP base URLs differ or
            // no user is logged in; the name is the lowercase hex code point, such as 4e00.jpg.
            if (_strImage == "1" && (App.LocalUrl != App.HttpUrl || App.UserId.Length <= 0))
            {
                imgSample.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/cc/pics/" + Convert.ToString((int)cXChar, 16) + ".jpg"));
            }
            else
            {
                imgSample.Source = null;
            }

			// Shown only when the reply has a picture and the global setting allows it.
			if (_strImage == "1" && App.bViewLiteracyPic)
			{
				bdImg.Visibility = Visibility.Visible;
				imgSample.Visibility = Visibility.Visible;
			}
			else
			{
				bdImg.Visibility = Visibility.Collapsed;
				imgSample.Visibility = Visibility.Collapsed;
			}

            LivePage_Char_Item lpci;

            // With words present, pinyin becomes a narrow separate item that starts the play
            // chain; without words, pinyin takes the wide words slot itself, where the chain then
            // starts, and the stroke control shows text only.
            if (_strPinyin.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                if (_strW1.Length > 0)
                {
                    lpci.SetItemName("拼音");
                    lpci.SetWidth(130);
                    lpci.SetBackground(Color.FromArgb(255, 255, 255, 187));
                    lpciPinyin = lpci;
                    lpci.CharItem_PlayEnded += new RoutedEventHandler(Item_PlayEnded);
                    lpci.CharItem_Visited += new EventHandler(Char_Visited);
                    lpci.AddItem(_strPinyin, "xchar");
                    strokctrl.bOnlyText = false;
                }
                else
                {
                    lpci.SetItemName("拼音");
                    lpci.SetWidth(316);
                    lpci.SetBackground(Color.FromArgb(255, 221, 238, 255));
                    lpciWords = lpci;
                    lpci.CharItem_PlayEnded += new RoutedEventHandler(Item_PlayEnded);
					// A samepy1 value of exactly four characters is read as a hex code point; for
					// example, 4E00 gives U+4E00, and that character is set on the item before its
					// text is added.
					if (strSamePyChar.Length == 4)
					{
						lpci.xChar = Convert.ToChar( Convert.ToInt32(strSamePyChar, 16))   ;
						lpci.AddItem(_strPinyin, "xchar");
					}
					else
						lpci.AddItem(_strPinyin, "");

                    strokctrl.bOnlyText = true;
                }
                this.pgCanvas.Children.Add(lpci);
            }

            // The words panel holds w1, adds w2 only when present, and adds w3 only after w2.
            if (_strW1.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                lpci.SetItemName("组词");
                lpci.SetWidth(316);
                lpci.SetBackground(Color.FromArgb(255, 255, 221, 255));
                lpciWords = lpci;
                lpci.CharItem_PlayEnded += new RoutedEventHandler(Item_PlayEnded);
                lpci.CharItem_Visited += new EventHandler(Char_Visited);
                
                lpci.AddItem(_strW1, "w1");
                if (_strW2.Length > 0)
                {
                    lpci.AddItem(_strW2, "w2");
                    if (_strW3.Length > 0) lpci.AddItem(_strW3, "w3");
                }
                this.pgCanvas.Children.Add(lpci);
            }


            // Idiom is the last link in the play chain and reports visits like the pinyin and
            // words items.
            if (_strIdiom.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                lpci.SetItemName("成语");
                lpci.SetWidth(130);
                lpci.SetBackground(Color.FromArgb(255, 204, 255, 204));
                lpciIdiom = lpci;
                lpci.CharItem_PlayEnded += new RoutedEventHandler(Item_PlayEnded);
                lpci.CharItem_Visited += new EventHandler(Char_Visited);
                lpci.AddItem(_strIdiom, "idiom");
                this.pgCanvas.Children.Add(lpci);
            }

            // The English, radical and stroke-count panels register no play-end or visit handlers,
            // so they are outside the chain.
            if (_strEng.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                lpci.SetItemName("英语");
                lpci.SetBackground(Color.FromArgb(255, 255, 176, 160));
                lpci.SetWidth(130);
                lpciEng = lpci;
				lpci.AddItem(_strEng, "eng");
                this.pgCanvas.Children.Add(lpci);
            }
            if (_strRelative.Length > 0) 
            {
                // At most the first three characters become tiles, each holding one character and
                // opening that character on click.
                for (int i = 0; i < Math.Min(_strRelative.Length, 3); i++)
                {
                    tbRel[i] = new Canvas();
                    tbRel[i].Cursor = Cursors.Hand;
                    tbRel[i].Width = 46;
                    tbRel[i].Height = 45;
                    tbRel[i].Background = s_relBrush;

                    TextBlock tb = new TextBlock { Text = _strRelative.Substring(i, 1) };
                    tb.FontSize = 36;
                    tb.Margin = new Thickness(4, 4, 0, 0);
                    if (App.fsSimsun != null) tb.FontSource = App.fsSimsun;
                    tb.FontFamily = new FontFamily("Simsun");
                    tb.FontWeight = FontWeights.Bold;
                    tb.Foreground = new SolidColorBrush(Color.FromArgb(255, 32, 32, 32));
                    tb.MouseLeftButtonDown += new MouseButtonEventHandler(View_RelativeChar);
                    tbRel[i].Children.Add(tb);

                    this.pgCanvas.Children.Add(tbRel[i]);
                }
                // The related canvas takes on the page's own current visibility.
                this.cvsRel.Visibility = this.Visibility;
            }

            if (_strBushou.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                lpci.SetItemName("部首");
                lpci.SetWidth(59);
                lpci.SetBackground(Color.FromArgb(255, 221, 238, 255));
                lpciBushou = lpci;
                lpci.AddItem(_strBushou, "");
                this.pgCanvas.Children.Add(lpci);
            }
            if (_strStrokNum.Length > 0)
            {
                lpci = new LivePage_Char_Item(cXChar);
                lpci.SetItemName("笔画");
                lpci.SetWidth(59);
                lpci.SetBackground(Color.FromArgb(255, 221, 238, 255));
                lpciStrokNum = lpci;
                lpci.AddItem(_strStrokNum, "");
                this.pgCanvas.Children.Add(lpci);
            }


            // Keeps the stroke canvas above the panels just added to pgCanvas.
            Canvas.SetZIndex(strockCanvas, 1);
            // The stroke control is built only when it has not been built yet; without stroke data
            // it is cleared instead.
            if (strokctrl.IsCreated() == false)
            {

                if (!string.IsNullOrEmpty(strstrok))
                    strokctrl.CreateStrock(cXChar, strstrok);
                else
                    strokctrl.Clear();
            }

            // Layout runs only after every panel exists; the method returns true in every case.
            LayoutItem();
            return true;
        }
    }
}
