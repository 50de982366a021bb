/*
 * Shows one page of a picture-word book, built at run time from an XML fragment, and plays the
 * page's sound when its name is clicked. Create reads id, name, py, border and title text up to
 * the closing page element. It then loads either a word card (py text, name and picture) or a
 * large title into the layout as XAML, and wires the name's hover and click handlers. PlayPage
 * downloads the page's mp3 on the first call, keeps the stream, and then plays it with the name
 * shown in red. When the clip ends or the download fails, the colour is restored and
 * Page_PlayEnded follows. strTitle and strBorder are static, so a title read by one page becomes
 * the header of every page created afterwards.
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
using System.Windows.Markup;
using System.Xml;
using System.Threading;
using System.IO;

namespace Butterfly
{
    public partial class LivePage_Cognize : UserControl,IPage
    {
        /// <summary>
        /// Raised 1.5 seconds after a clip ends, or after its download fails, with this page as the
        /// sender.
        /// </summary>
        public event RoutedEventHandler Page_PlayEnded;

        /// <summary>
        /// Odd values of nPageIndex put the page number and header on the left; even values give
        /// the page its background brush.
        /// </summary>
        int nPageIndex;
        int nPageType;
        string PageId;
        string PageName;
        string PagePY;
        MediaElement eleMedia;
        /// <summary>
        /// Holds the downloaded sound once it arrives; while it is null, PlayPage has to fetch it
        /// first.
        /// </summary>
        Stream sndStream;
        /// <summary>
        /// The name TextBlock found in the loaded XAML; it stays null until Create has built the
        /// page.
        /// </summary>
        TextBlock tbName;   
        /// <summary>
        /// Static fields shared by every page instance: strTitle keeps the last title text any page
        /// read, and Create copies it into pgHeader.
        /// </summary>
        static string strBorder = null;
        static string strTitle = null;
        /// <summary>
        /// Non-empty only on a title page; Create, Stop and Media_PlayEnded branch on its length.
        /// </summary>
        string strCurTitle;
        /// <summary>
        /// Off-white by default. Create switches it to light yellow for ids 1100–1199, and the
        /// Loaded handler paints it onto even pages.
        /// </summary>
        SolidColorBrush backgroundbrush;

        public LivePage_Cognize()
        {
            InitializeComponent();
            PageName = "";
            PageId = "";
            PagePY = "";
            // A single player is created per page, added to the layout and reused for every play.
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            eleMedia.MediaEnded += new RoutedEventHandler(Media_PlayEnded);
            sndStream = null;
            tbName = null;
            LayoutRoot.Children.Add(eleMedia);
            strCurTitle = "";
            backgroundbrush = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
        }

        public void PlayPage()
        {
            // First call: start an asynchronous download of books/cognize/<id>.mp3.
            // Snd_ReadCompleted stores the stream and calls back in here, so that second pass
            // takes the else branch and plays.
            if (sndStream == null)
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(Snd_ReadCompleted);
                string strUrl = App.LocalUrl + "/books/cognize/" + PageId + ".mp3";
                client.OpenReadAsync(new Uri(strUrl));
            }
            else
            {
                // Red marks the name while the clip plays; Stop and Media_PlayEnded set it back.
                if (tbName != null) tbName.Foreground = new SolidColorBrush(Colors.Red);
                eleMedia.SetSource(sndStream);
                eleMedia.Play();
            }
        }
      
        public void ClearImage()
        {
        }
        
        public void Stop()
        {
            // The clip stops and the name takes back its own colour.
            eleMedia.Stop();
            if (tbName != null) tbName.Foreground = new SolidColorBrush(strCurTitle.Length == 0 ? Colors.Blue : Color.FromArgb(255, 255, 140, 0));
        }

        public string PageNum
        {
            get
            {
                return pgNum.Text;
            }
            set
            {
                pgNum.Text =value;
                // The setter reads PageIndex, so PageIndex must be set first for odd pages to get
                // their number on the left.
                if (PageIndex % 2 != 0)
                {
                    pgNum.HorizontalAlignment = HorizontalAlignment.Left;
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

        public bool Create(XmlReader xmlread)
        {
            string name = "";
            bool parsed = false;


            // Each Text node is credited to the most recently opened element. Only the text of id,
            // name, py, border and title is kept, and any other text is ignored.
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element:
                        name = xmlread.Name;
                        break;
                    case XmlNodeType.Text:
                        if (name == "id")
                        {
                            PageId = xmlread.Value;
                        }
                        else if (name == "name")
                        {
                            PageName = xmlread.Value;
                        }
                        else if (name == "py")
                        {
                            PagePY = xmlread.Value;
                        }
                        else if (name == "border")
                        {
                            strBorder = xmlread.Value;
                        }
                        else if (name == "title")
                        {
                            // The title is kept per page in strCurTitle and also in the shared
                            // strTitle used for the header.
                            strCurTitle = xmlread.Value;
                            strTitle = strCurTitle;
                        }
                        break;
                    // The layout is built only when the closing page element arrives. A fragment
                    // without it leaves the page empty, though the header is still set and true is
                    // still returned.
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page")
                        {
                            String strLoaded;
                            string xamlId = XamlText(PageId);
                            string xamlName = XamlText(PageName);
                            string xamlPY = XamlText(PagePY);
                            string xamlTitle = XamlText(strCurTitle);
                            // An empty title means a word card; any title text makes a title-only
                            // page.
                            if (strCurTitle.Length == 0)
                            {
                                strLoaded = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"  Width=\"320\" Height=\"400\">";

                                // The id must be numeric, because Convert.ToInt32 throws
                                // FormatException for an id that is absent or not a number.
                                int nPID = Convert.ToInt32(PageId);
                                int nFind = 0;
                                // Ids 1100–1199 show the picture without the edge fade and switch
                                // the page background to light yellow.
                                if( nPID >= 1100 && nPID < 1200 )
                                {
                                    strLoaded += "<StackPanel Width=\"316\" Margin=\"0,44,4,0\">" +
                                    "<TextBlock FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"18\" Foreground=\"DarkOrange\" TextAlignment=\"Center\">" +
                                    xamlPY +
                                    "</TextBlock>" +
                                    "<TextBlock x:Name=\"tbName\" FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"28\" Cursor=\"Hand\" Foreground=\"Blue\" TextAlignment=\"Center\">" +
                                    xamlName +
                                    "</TextBlock>" +
                                    "<Image HorizontalAlignment=\"Center\" Source=\"" + App.LocalUrl + "/books/cognize/" + xamlId + ".jpg\" Margin=\"0,24,0,0\" Width=\"240\" Height=\"240\"></Image>" +
                                    "</StackPanel>" +
                                    "</Canvas>";
                                    backgroundbrush = new SolidColorBrush(Color.FromArgb(255, 255,250,205)); 
                                    // A gradient background keeps its shape and only stops 3 and 4
                                    // are recoloured, so that gradient needs at least five stops.
                                    // Any other brush is replaced by the plain yellow one.
                                    if( LayoutRoot.Background.GetType() == typeof(LinearGradientBrush) )
                                    {
                                        LinearGradientBrush b = (LinearGradientBrush)LayoutRoot.Background;
                                        if (b != null)
                                        {
                                            b.GradientStops[3].Color = Color.FromArgb(255, 255, 250, 205);
                                            b.GradientStops[4].Color = Color.FromArgb(255, 255, 250, 205);
                                        }
                                    }
                                    else LayoutRoot.Background = backgroundbrush;
                                }
                                else if (nPID >= 1200 && nPID < 1300 && ((nFind = PageName.IndexOf('（')) > 0) )
                                {
                                    // Ids 1200–1299 whose name has a full-width '（' after the
                                    // first character are split there. For "AB（x）" nFind is 2, so
                                    // the clickable name is "AB" and "（x）" goes below it in a
                                    // separate block that is not clickable. A '（' at index 0, or
                                    // none at all, falls through to the default layout.
                                    string xamlWord = XamlText(PageName.Substring(0, nFind));
                                    string xamlNote = XamlText(PageName.Substring(nFind, PageName.Length-nFind));
                                    strLoaded += "<StackPanel Width=\"316\" Margin=\"0,44,4,0\">" +
                                    "<TextBlock FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"18\" Foreground=\"DarkOrange\" TextAlignment=\"Center\">" +
                                    xamlPY +
                                    "</TextBlock>" +
                                    "<TextBlock x:Name=\"tbName\" FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"28\" Cursor=\"Hand\" Foreground=\"Blue\" TextAlignment=\"Center\">" +
                                    xamlWord +
                                    "</TextBlock>" +
                                    "<TextBlock FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"28\" Foreground=\"Blue\" TextAlignment=\"Center\">" +
                                    xamlNote +
                                    "</TextBlock>" +
                                    "<Image HorizontalAlignment=\"Center\" Source=\"" + App.LocalUrl + "/books/cognize/" + xamlId + ".jpg\" Margin=\"0,0,0,0\" Width=\"240\" Height=\"240\">" +
                                    "<Image.OpacityMask>" +
                                    "<RadialGradientBrush Center=\"0.5,0.5\">"+
                                      "<GradientStop Color=\"#FF000000\" Offset=\"0\" />"+
                                      "<GradientStop Color=\"#FF000000\" Offset=\"0.9\" />"+
                                      "<GradientStop Color=\"#44000000\" Offset=\"1\" />"+
                                    "</RadialGradientBrush>"+
                                    "</Image.OpacityMask>"+
                                    "</Image>" +
                                    "</StackPanel>" +
                                    "</Canvas>";
                                    
                                }
                                else
                                {
                                    // Every other id, including 1200–1299 names with no split
                                    // point, shows the name above a picture faded at its rim. The
                                    // opacity mask is fully opaque out to 0.9 of the radius and
                                    // drops to 0x44 alpha at the edge.
                                    strLoaded += "<StackPanel Width=\"316\" Margin=\"0,44,4,0\">" +
                                    "<TextBlock FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"18\" Foreground=\"DarkOrange\" TextAlignment=\"Center\">" +
                                    xamlPY +
                                    "</TextBlock>" +
                                    "<TextBlock x:Name=\"tbName\" FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"28\" Cursor=\"Hand\" Foreground=\"Blue\" TextAlignment=\"Center\">" +
                                    xamlName +
                                    "</TextBlock>" +
                                    "<Image HorizontalAlignment=\"Center\" Source=\"" + App.LocalUrl + "/books/cognize/" + xamlId + ".jpg\" Margin=\"0,24,0,0\" Width=\"240\" Height=\"240\">"+
                                    "<Image.OpacityMask>" +
                                    "<RadialGradientBrush Center=\"0.5,0.5\">" +
                                      "<GradientStop Color=\"#FF000000\" Offset=\"0\" />" +
                                      "<GradientStop Color=\"#FF000000\" Offset=\"0.9\" />" +
                                      "<GradientStop Color=\"#44000000\" Offset=\"1\" />" +
                                    "</RadialGradientBrush>" +
                                    "</Image.OpacityMask>" +
                                    "</Image>" +
                                    "</StackPanel>" +
                                    "</Canvas>";
                                   
                                }
                                // Every value was passed through XamlText, so characters such as &
                                // or < in the XML text stay literal text. The loaded Canvas is
                                // appended after LayoutRoot's existing children.
                                Canvas canvasobj = (Canvas)XamlReader.Load(strLoaded);
                                LayoutRoot.Children.Add(canvasobj);

                                // tbName is looked up in the loaded Canvas's own namescope, not
                                // the page's. It then gets underline-on-hover and click-to-play.
                                object obj = canvasobj.FindName("tbName");
                                if (obj != null)
                                {
                                    tbName = (TextBlock)obj;
                                    tbName.MouseEnter += new MouseEventHandler(Name_MouseEnter);
                                    tbName.MouseLeave += new MouseEventHandler(Name_MouseLeave);
                                    tbName.MouseLeftButtonDown += new MouseButtonEventHandler(Name_MouseLeftButtonDown);
                                }
                            }
                            else
                            {
                                // Title page: only the title, large and dark orange, placed 120
                                // units down. Clicking it also calls PlayPage, so a title page
                                // plays the mp3 named after its id as well.
                                strLoaded = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
                                "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"  Width=\"320\" Height=\"400\">";

                                strLoaded += "<StackPanel Width=\"316\" Margin=\"0,120,4,0\">" +
                                    "<TextBlock x:Name=\"tbName\" FontFamily=\"Simsun\" FontWeight=\"Bold\" FontSize=\"42\" Cursor=\"Hand\" Foreground=\"DarkOrange\" TextAlignment=\"Center\">" +
                                    xamlTitle +
                                    "</TextBlock>" +
                                    "</StackPanel>" +
                                    "</Canvas>";

                                Canvas canvasobj = (Canvas)XamlReader.Load(strLoaded);
                                LayoutRoot.Children.Add(canvasobj);

                                object obj = canvasobj.FindName("tbName");
                                if (obj != null)
                                {
                                    tbName = (TextBlock)obj;
                                    tbName.MouseEnter += new MouseEventHandler(Name_MouseEnter);
                                    tbName.MouseLeave += new MouseEventHandler(Name_MouseLeave);
                                    tbName.MouseLeftButtonDown += new MouseButtonEventHandler(Name_MouseLeftButtonDown);
                                }
                            }
                            // Stopping at the closing page element leaves the reader positioned
                            // just after it.
                            parsed = true;
                        }
                        break;
                    default:
                        break;
                }
                if (parsed == true)
                {
                    break;
                }
            }

            // The header shows the latest title read by any page, which may be this page's own or
            // an earlier page's. While no page has had a title, the header keeps its XAML text.
            if (strTitle != null) pgHeader.Text = strTitle;

            return true;
        }

        /// <summary>
        /// Puts the name back to its own colour (blue on a card, dark orange on a title) and, after
        /// a 1.5 second pause, tells the host that playback has ended.
        /// </summary>
        private void Media_PlayEnded(object sender, RoutedEventArgs e)
        {
            if (tbName != null) tbName.Foreground = new SolidColorBrush(strCurTitle.Length == 0 ? Colors.Blue : Color.FromArgb(255, 255, 140, 0));
            if (Page_PlayEnded != null)
            {
                App.After(1500, delegate { Page_PlayEnded(this, null); });
            }
        }

        /// <summary>
        /// The underline on hover marks the name as clickable; Name_MouseLeave removes it.
        /// </summary>
        private void Name_MouseEnter(object sender, MouseEventArgs e)
        {
            TextBlock txt = (TextBlock)sender;
            txt.TextDecorations = TextDecorations.Underline;
        }

        private void Name_MouseLeave(object sender, MouseEventArgs e)
        {
            TextBlock txt = (TextBlock)sender;
            txt.TextDecorations = null;
        }

        private void Name_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PlayPage();
        }

        /// <summary>
        /// Escapes the five XML special characters. &amp; is replaced first so the entities added
        /// by the later replacements are not escaped again. null becomes an empty result.
        /// </summary>
        private static string XamlText(string value)
        {
            if (value == null) return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// A failed download leaves the page silent and is tried again next time; it counts as
        /// ended, so a whole-page play goes on.
        /// </summary>
        private void Snd_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // The stream is stored so later plays skip the download; PlayPage then takes its
                // playing branch.
                sndStream = e.Result;
                PlayPage();
            }
            else Media_PlayEnded(this, null);
        }

        private void LivePage_Cognize_Loaded(object sender, RoutedEventArgs e)
        {
            // Even indexes, 0 included, get the page's background brush. Odd ones keep the XAML
            // background and move the header to the left, matching the number placement in
            // PageNum. Negative odd indexes also count as odd.
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                LayoutRoot.Background = backgroundbrush;
            }
            else pgHeader.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }
}
