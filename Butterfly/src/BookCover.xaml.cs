/*
 * A book cover tile filled from one "page" element of an XML stream. Create reads the element
 * texts into fields, loads the cover image from App.LocalUrl into both cover elements, and fills
 * two info panels with name, visit count and reading time. Mouse handlers climb the visual tree to
 * the enclosing Bookrack and pass it this cover's index or an open request, so the handlers work
 * only once the cover sits inside a Bookrack. ShowBookInfo and HideBookInfo slide the info panels,
 * and Ready reports whether the cover image has opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Butterfly
{
    public partial class BookCover : UserControl
    {
        /// <summary>
        /// Stays -1 until set through _Index, and is the value handed to Bookrack.SelectBookCover
        /// on a click.
        /// </summary>
        private int index;
        public string BookName;
        public string ForelName;//快速调用

        private string ImageName;
        /// <summary>
        /// The constructor defaults stay in place, and are shown, when the XML lacks the matching
        /// elements.
        /// </summary>
        private string binfoname;
        private string binfovcount;

        /// <summary>
        /// Reading time in minutes, where -1 is shown as unknown. It stays 0 when "tm" is missing
        /// or fails App.IsInt.
        /// </summary>
        private int nspantime;
        public Storyboard myStoryboard;  //保存Animation动画
        private IEasingFunction AnimationFunction;
        /// <summary>
        /// Set true only by ImageOpened, on either the first load or the retry. A failure never
        /// resets it.
        /// </summary>
        public bool Ready;
        public BookCover()
        {
            InitializeComponent();
            myStoryboard = null;
            index = -1;

            // One easing instance is shared by all three animations on every BookInfoAnim call.
            AnimationFunction = new CubicEase( )
          {
               EasingMode = EasingMode.EaseOut
          };
          binfoname="无";
          ImageName="";
          BookName="";
          ForelName = "";
          binfovcount="0";
          nspantime = 0;
          Ready = false;
        }
                             
        private void OpenBook(object sender, MouseButtonEventArgs e)
        {
            Bookrack br=GetBookrack();
            br.OpenBook();
        }

        private void BookInfoAnim(bool bvisible)
        {   
            // A new Storyboard is built on each call, and only To is set. Each panel therefore
            // slides from its current Y, so a call made mid-slide continues from where the panel
            // is.
            Storyboard sb = new Storyboard();

            DoubleAnimation aniy1 = new DoubleAnimation {EasingFunction=AnimationFunction,Duration = TimeSpan.FromSeconds(1)
            };
            // The target is the RenderTransform object itself, so each panel's RenderTransform
            // must be a TranslateTransform for the Y property to resolve.
            Storyboard.SetTarget(aniy1, this.bkinfo1.RenderTransform);
            Storyboard.SetTargetProperty(aniy1, new PropertyPath(TranslateTransform.YProperty));

            DoubleAnimation aniy1bk = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(1)
            };
            Storyboard.SetTarget(aniy1bk, this.bkinfo1bk.RenderTransform);
            Storyboard.SetTargetProperty(aniy1bk, new PropertyPath(TranslateTransform.YProperty));

            DoubleAnimation aniy2 = new DoubleAnimation
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(1)
            };
            Storyboard.SetTarget(aniy2, this.bkinfo2.RenderTransform);
            Storyboard.SetTargetProperty(aniy2, new PropertyPath(TranslateTransform.YProperty));

            // A target of 0 returns all three panels to their laid-out position; 52 moves them 52
            // units down.
            if (bvisible)
            {             
                aniy2.To = 0;
                aniy1.To = 0;
                aniy1bk.To = 0;
            }
            else
            {
                aniy2.To = 52;
                aniy1.To = 52;
                aniy1bk.To = 52;
            }
              
            sb.Children.Add(aniy1);
            sb.Children.Add(aniy1bk);
            sb.Children.Add(aniy2);
  
            sb.Begin();
        }
       
        public void ShowBookInfo()
        {
            BookInfoAnim(true);
        }

        public void HideBookInfo()
        {
            BookInfoAnim(false);
        }

        public int _Index
        {
            get { return this.index; }
            set { this.index = value; }
        }

        private Bookrack GetBookrack()
        {
            DependencyObject parent = VisualTreeHelper.GetParent(this);
            // The check matches the exact type, so a subclass of Bookrack is passed over. The loop
            // returns null when no Bookrack ancestor exists.
            while (parent != null && parent.GetType() != typeof(Bookrack))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return (Bookrack)parent;
        }

        private void MLBD_BookCover(object sender, MouseButtonEventArgs e)
        {
            Bookrack br = GetBookrack();
            br.SelectBookCover(index);
        }

        public ImageSource GetImageSource()
        {
            // The cast expects the background to be an ImageBrush or null; with no background the
            // method returns null.
            ImageBrush ib = (ImageBrush)imgCover.Background;
            if (ib != null)
                return ib.ImageSource;
            else
                return null;
        }

        private void ImageDownloadCompleted(object sender, EventArgs e)
        {
            Ready = true;
        }

        private void ImageDownloadFailed(object sender, EventArgs e)
        {
            // Retries once with the same URL. The new image has no ImageFailed handler, so a
            // second failure ends silently with Ready still false.
            ImageBrush ib = new ImageBrush();
            BitmapImage bImage = new BitmapImage(new Uri(App.LocalUrl + ImageName, UriKind.Absolute));
            bImage.ImageOpened += new EventHandler<RoutedEventArgs>(ImageDownloadCompleted);
             
            ib.ImageSource = bImage;
            imgCover.Background = ib;
            imgCover2.Background = ib;
        }

        public bool Create(XmlReader xmlread)
        {
            string nodeName = "";
            bool bRead = false;

            // Reads until the end tag of "page" or the end of the stream. nodeName keeps the name
            // of the most recent start element, and each text node is credited to it.
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element: nodeName = xmlread.Name;
                        break;
                    // Text under unlisted element names is ignored. "tm" is stored only when
                    // App.IsInt accepts it, otherwise nspantime keeps its prior value.
                    case XmlNodeType.Text:
                        if (nodeName == "img")
                        {
                            ImageName = xmlread.Value;
                            ImageBrush ib = new ImageBrush();                               
                            // ImageName is appended directly after the host and port, so it has to
                            // carry its own leading slash to form a valid path.
                            BitmapImage bImage = new BitmapImage(new Uri(App.LocalUrl + ImageName, UriKind.Absolute));
                            bImage.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(ImageDownloadFailed);
                            bImage.ImageOpened += new EventHandler<RoutedEventArgs>(ImageDownloadCompleted);
                                                          
                            ib.ImageSource = bImage;
                            imgCover.Background = ib;
                            imgCover2.Background = ib;
                        }
                        else if (nodeName == "book") BookName = xmlread.Value;//book
                        else if (nodeName == "name") binfoname = xmlread.Value;//name
                        else if (nodeName == "vcount") binfovcount = xmlread.Value;//vcount
                        else if (nodeName == "forel") ForelName = xmlread.Value;//forel name
                        else if (nodeName == "tm")
                        { if (App.IsInt(xmlread.Value)) nspantime = Convert.ToInt32(xmlread.Value); }
                        break;
                    // Stopping at the end tag of "page" leaves the reader just after it, so a
                    // following call on the same reader can read the next page.
                    case XmlNodeType.EndElement: if(xmlread.Name == "page") bRead = true;
                        break;
                    case XmlNodeType.Attribute:
                        break;
                }

                if (bRead)
                    break;
            }

            // Any existing transform and projection are replaced with new default ones at zero
            // offset.
            this.RenderTransform = new TranslateTransform();           
            this.Projection = new PlaneProjection();

            TextBlock tb;
            // Each panel is filled only when its first three children are TextBlocks; otherwise
            // its texts stay as laid out.
            if (this.bkinfo1.Children.Count > 1)
            {
                if (this.bkinfo1.Children[0].GetType() == typeof(TextBlock) &&
                    this.bkinfo1.Children[1].GetType() == typeof(TextBlock) &&
                    this.bkinfo1.Children[2].GetType() == typeof(TextBlock))
                {
                    tb = (TextBlock)this.bkinfo1.Children[0];
                    tb.Text = "书名:" + binfoname;

                    tb = (TextBlock)this.bkinfo1.Children[1];
                    if (binfovcount == "-1") tb.Text = "已访问:未知";
                    else tb.Text = "已访问:" + binfovcount + "次";

                    // For the book named "games" the reading-time row is collapsed, and only in
                    // this panel.
                    tb = (TextBlock)this.bkinfo1.Children[2];
                    if (BookName != "games")
                    {
                        tb.Visibility = Visibility.Visible;
                        if (nspantime == -1) tb.Text = "阅读时间:未知";
                        else tb.Text = "阅读时间:" + nspantime.ToString() + "分钟";
                    }
                    else
                        tb.Visibility = Visibility.Collapsed;
                }
            }


            // This panel always shows the reading-time row, including for "games".
            if (this.bkinfo2.Children.Count > 1)
            {
                if (this.bkinfo2.Children[0].GetType() == typeof(TextBlock) &&
                    this.bkinfo2.Children[1].GetType() == typeof(TextBlock) &&
                    this.bkinfo2.Children[2].GetType() == typeof(TextBlock))
                {
                    tb = (TextBlock)this.bkinfo2.Children[0];
                    tb.Text = "书名:" + binfoname;

                    tb = (TextBlock)this.bkinfo2.Children[1];
                    if (binfovcount == "-1") tb.Text = "已访问:未知";
                    else tb.Text = "已访问:" + binfovcount + "次";

                    tb = (TextBlock)this.bkinfo2.Children[2];
                    if (nspantime == -1) tb.Text = "阅读时间:未知";
                    else tb.Text = "阅读时间:" + nspantime.ToString() + "分钟";
                }
            }

            // Always returns true, whatever the XML contained.
            return true;
        }
    }
}
