/*
 * Builds a vertical list page from an XML fragment and turns clicks on its entries into commands.
 * Create reads item elements until the closing page tag. It adds one LivePage_List_Item per item
 * to mainSP and copies the item's id, style, indent and clr attributes and its text onto it.
 * Depending on style bits, clicking an entry either raises Page_ListCmd with the entry's id and
 * style or opens a game window in the browser. PlayPage reports completion at once, and a static
 * flag lets only the first instance created keep the catalog header.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Xml;

namespace Butterfly
{
    /// <summary>
    /// 3：Live三级链表页面
    /// </summary>
    public partial class LivePage_List : UserControl, IPage
    {
        #region 事件定义
        /// <summary>
        /// Raised when an entry with bit 0x10 or 0x40 in its style is clicked, after the low four
        /// style bits of every entry in the list have been cleared.
        /// </summary>
        public event ListCmdEventHandler Page_ListCmd;

        public event RoutedEventHandler Page_PlayEnded;

        /// <summary>
        /// id is the entry's Data string taken from its id attribute; style is the entry's
        /// ItemStyle at the moment of the click.
        /// </summary>
        public delegate void ListCmdEventHandler(object sender, string id, int style);
        #endregion

        #region 成员变量
        private int nPageIndex;
        private int nPageType; //页形式：1-target 2-live 3-course
        /// <summary>
        /// Shared by all instances: the first list page constructed flips it to false and keeps its
        /// catalog, and each later one collapses it.
        /// </summary>
        public static bool bFirstListPage = true;
        #endregion

        public LivePage_List()
        {
            InitializeComponent();

            nPageIndex = -1;    // 初始非法编号
            nPageType = 0;      // 初始非法编号
            Page_PlayEnded = null;
            Page_ListCmd = null;
            if (bFirstListPage)
                bFirstListPage = false;
            else
            {
                // Later pages hide cvsCatalog and give mainSP a 24-pixel left margin in its place.
                cvsCatalog.Visibility = Visibility.Collapsed;
                mainSP.Margin = new Thickness(24,20,20,20);
            }
        }

        #region IPage 成员
        /// <summary>
        /// Raises Page_PlayEnded synchronously with null event args, so whoever drives page
        /// playback moves straight on from a list page.
        /// </summary>
        public void PlayPage()
        {
            if (null != Page_PlayEnded)
                Page_PlayEnded(this, null);
        }
        public void ClearImage()
        { // 空处理
        }
        public void Stop()
        {
        }
        #endregion

        #region IPage 属性
        /// <summary>
        /// Always reads as an empty string and ignores assignments.
        /// </summary>
        public string PageNum
        {
            get { return ""; }
            set { }
        }

        public int PageIndex
        {
            //获取1:自身索引
            //设置1:自身索引
            get { return nPageIndex; }
            set { nPageIndex = value; }
        }

        public int PageType
        {
            //获取1:自身形式
            //设置1:自身形式
            get { return nPageType; }
            set { nPageType = value; }
        }
        #endregion

        #region IPage 方法
        /// <summary>
        /// 根据数据创建页面显示
        /// </summary>
        public bool Create(XmlReader xmlread)
        {
            string szType = "";
            bool bEnd = false;
            // Reads forward from the reader's current position and stops at the first page end
            // element or at end of input, leaving the reader on that end tag for the caller.
            while (xmlread.Read())
            {
                LivePage_List_Item chitem;
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element:
                        // szType changes only on start elements, so it stays "item" through the
                        // item's text until the next element opens.
                        szType = xmlread.Name;
                        if (szType == "item")
                        {
                            chitem = new LivePage_List_Item();
                            chitem.MouseLeftButtonDown += Item_MouseLeftButtonDown;
                            // The entry is added before its attributes are read, so the Text case
                            // below can find it as the last child of mainSP.
                            mainSP.Children.Add(chitem);
                            for (bool bAttr = xmlread.MoveToFirstAttribute(); bAttr; bAttr = xmlread.MoveToNextAttribute())
                            {
                                if (xmlread.Name == "id")
                                {
                                    // An empty id leaves the entry without Data and without the
                                    // hand cursor.
                                    if (xmlread.Value.Length > 0)
                                    {
                                        chitem.Cursor = Cursors.Hand;
                                        chitem.Data = xmlread.Value;
                                    }
                                }
                                else if (xmlread.Name == "style")
                                {
                                    // Unlike indent and clr, style has no emptiness check, so it
                                    // must be a decimal integer or Convert.ToInt32 throws.
                                    chitem.ItemStyle = Convert.ToInt32(xmlread.Value);
                                }
                                else if (xmlread.Name == "indent")
                                {
                                    // Each indent level moves the entry 20 pixels right and
                                    // narrows it by the same amount from 300; for example
                                    // indent="2" gives a left margin of 40 and a width of 260.
                                    // Zero or negative values keep the default layout.
                                    if (xmlread.Value.Length > 0 && Convert.ToInt32(xmlread.Value) > 0)
                                    {
                                        chitem.Margin = new Thickness(Convert.ToInt32(xmlread.Value) * 20, 0, 0, 0);
                                        chitem.Width = 300 - Convert.ToInt32(xmlread.Value) * 20;
                                    }
                                }
                                else if (xmlread.Name == "clr")
                                {
                                    // Only positive colour codes are applied; 0 or an empty value
                                    // leaves the entry's default TextColor.
                                    if (xmlread.Value.Length > 0 && Convert.ToInt32(xmlread.Value) > 0)
                                    {
                                        chitem.TextColor = Convert.ToInt32(xmlread.Value);
                                    }
                                }
                            }
                        }
                        break;
                    case XmlNodeType.Text:
                        if (szType == "item")
                        {
                            // Text goes to the most recently added child, and only when that child
                            // is a list entry.
                            if (mainSP.Children.Count > 0)
                            {
                                UIElement uiel = mainSP.Children[mainSP.Children.Count - 1];
                                if (uiel.GetType() == typeof(LivePage_List_Item))
                                {
                                    chitem = (LivePage_List_Item)uiel;
                                    chitem.Text = xmlread.Value;
                                }
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        if (xmlread.Name == "page")
                            bEnd = true;
                        break;
                    default:
                        break;
                }

                if (bEnd) //结束解析
                    break;
            }
            // Returns true whenever the loop finishes; a non-numeric style, indent or clr value
            // throws from Convert.ToInt32 before reaching here.
            return true;
        }

        /// <summary>
        /// 项目单击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(LivePage_List_Item))
            {
                LivePage_List_Item liitem = (LivePage_List_Item)sender;
                // Any entry with bit 0x10 or 0x40 counts as a list command, and this is tested
                // before the game bit. For example, 0x30 is sent as a command while 0x20 alone
                // opens a game.
                if ((liitem.ItemStyle & 0x50) != 0) //链表项
                {
                    for (int j = 0; j < mainSP.Children.Count; j++)
                    {
                        UIElement uiel = mainSP.Children[j];
                        if (uiel.GetType() == typeof(LivePage_List_Item))
                        {
                            LivePage_List_Item liml = (LivePage_List_Item)uiel;
                            // The clicked entry is also in mainSP, so its own style is reduced
                            // here before it is sent; for example, 0x53 becomes 0x50.
                            liml.ItemStyle &= 0xF0;  // 消除OrderAndPlay位
                        }
                    }

                    if (null != Page_ListCmd)
                    {
                        Page_ListCmd.Invoke(this, liitem.Data, liitem.ItemStyle);
                    }
                }
                else if ((liitem.ItemStyle & 0x20) == 0x20) //游戏链接
                {
                    // The entry's Data becomes the gid query value. The page opens in a new
                    // resizable browser window without location bar, status bar, menu bar or
                    // scrollbars.
                    string szUri = "/asisvc/game.srf?gid=" + liitem.Data; 
                    HtmlPage.Window.Navigate(new Uri(App.HttpUrl + szUri, UriKind.Absolute), "_blank", "location=0,status=0,menubar=0,resizable=1,scrollbars=0");
                }
            }
        }
        #endregion

        private void LivePage_List_Loaded(object sender, RoutedEventArgs e)
        {
            // Even indexes get an off-white background, which stripes alternate pages. Odd indexes
            // and the initial -1 keep the XAML background, since -1 % 2 is -1 in C#.
            if (nPageIndex == 0 || nPageIndex % 2 == 0)
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 250, 250, 248));
            }
        }
    }
}
