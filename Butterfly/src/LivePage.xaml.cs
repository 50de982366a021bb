/*
 * A general book page whose content is a XAML fragment taken from the book XML. Create wraps the
 * fragment in a 320-wide Canvas, parses it, applies the shared Chinese font to its top-level text
 * and adds it to LayoutRoot. The Loaded handler then tints even-numbered pages. The page has no
 * media, so PlayPage reports completion at once, and ClearImage and Stop do nothing.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;


namespace Butterfly
{
	public partial class LivePage : UserControl, IPage
    {
        //--------------------------------------------------------------------
        // 类成员
        //--------------------------------------------------------------------		
        int nPageIndex;         // 页面序号
        int nPageType;         // 页面类型: 0-普通页面，1-数学页面，2-手指页面  

        // 页面播放完毕事件
        public event RoutedEventHandler Page_PlayEnded;

        //--------------------------------------------------------------------
        // 类构造函数
        //--------------------------------------------------------------------		
        public LivePage()
        {
            InitializeComponent();

            // PageIndex stays -1 until the owner sets it; at -1 LivePage_Loaded leaves the
            // background alone, because -1 % 2 is -1.
            nPageIndex = -1;
            nPageType = 0;
            Page_PlayEnded = null;
        }


        //--------------------------------------------------------------------
        // 页面加载
        //--------------------------------------------------------------------
        private void LivePage_Loaded(object sender, RoutedEventArgs e)
        {
            // 处理页面背景
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                // Even indices, 0 included, get a near-white fill, while odd ones keep the XAML
                // background. The check runs only once, on Loaded, so PageIndex has to be set
                // before that event.
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
        }

        //--------------------------------------------------------------------
        // 题目展示启动
        //--------------------------------------------------------------------
        public void PlayPage()
        {
            // Nothing plays here, so the ended event is raised synchronously inside the PlayPage
            // call, with this as sender and null event args.
            if (Page_PlayEnded != null)
                Page_PlayEnded(this, null);
        }

        //--------------------------------------------------------------------
        // 清除当前立即图像
        //--------------------------------------------------------------------
        public void ClearImage()
        {
        }

        //--------------------------------------------------------------------
        // 声音播放停止
        //--------------------------------------------------------------------
        public void Stop()
        {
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
            // ReadInnerXml returns the current element's content, markup included, as a string and
            // moves the reader past that element, so the caller must have the reader positioned on
            // the page's element.
            string strXaml = xmlread.ReadInnerXml();                                  
            // The wrapper declares the default presentation namespace, so the fragment's elements
            // parse without declaring it themselves; the margin and width fix the content area of
            // every such page.
            strXaml = "<Canvas xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Margin=\"20,20,20,20\" Width=\"320\">" + strXaml + "</Canvas>";

            Canvas p = (Canvas)XamlReader.Load(strXaml);

            if (p != null)
            {
                // 修改中文字体
                if(App.fsSimsun != null)
                {
                    // Only direct children whose exact type is TextBlock get the font; text nested
                    // inside other panels, or in TextBlock subclasses, keeps what the fragment
                    // set. When App.fsSimsun is null, the whole step is skipped.
                    for (int i = 0; i < p.Children.Count; i++)
                    {

                        if (p.Children[i].GetType() == typeof(TextBlock))
                        {
                            TextBlock t = (TextBlock)p.Children[i];
                            // FontSource supplies the font data from App.fsSimsun, and the family
                            // name then selects the face within it.
                            t.FontSource = App.fsSimsun;
                            t.FontFamily = new FontFamily("simsun");
                        }
                    }
                }

                LayoutRoot.Children.Add(p);

                // The method returns false only when the loader yields null, and in that case
                // nothing is added to LayoutRoot.
                return true;
            }

            return false;
        }

    }
}
