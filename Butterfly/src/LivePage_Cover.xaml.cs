/*
 * A cover page for the book viewer that fills the pgCover image from an XML page description. It
 * has nothing to play, so it reports the end of play as soon as it is asked to play. Most of its
 * IPage members are no-ops or plain stored values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Butterfly
{
    public partial class LivePage_Cover : UserControl, IPage
    {
        private int nPageIndex;
        private int nPageType;

        public LivePage_Cover()
        {
            InitializeComponent();
            // The index stays -1 until the owner assigns PageIndex.
            nPageIndex = -1;
            nPageType = 0;
        }

        public void SetImage(ImageSource imgSource)
        {

            pgCover.Source = imgSource;
        }

        #region IPage Members

        
        public event RoutedEventHandler Page_PlayEnded;

        public void PlayPage() 
        {
            // Raises the event synchronously with null arguments, so the owner moves on before
            // PlayPage returns.
            if( Page_PlayEnded != null ) Page_PlayEnded(this, null);
        }
        public void ClearImage() { }
        public void Stop() { }

        public string PageNum 
        {
            get
            {
                return "";
            }
            set
            {
            }

        }
       

        public int PageIndex
        {
            get { return nPageIndex; }
            set { nPageIndex = value; }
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
        /// Reads forward until the closing page element. Text counts only when the most recently
        /// opened element was img, and it is appended to App.LocalUrl; for example, text
        /// /books/cover.jpg becomes App.LocalUrl + /books/cover.jpg. Returns true whether or not an
        /// image was found.
        /// </summary>
        public bool Create(XmlReader xmlread)
        {            
            string name = "";
            bool bFin = false;
            while (xmlread.Read())
            {
                switch (xmlread.NodeType)
                {
                    case XmlNodeType.Element: name = xmlread.Name; break;
                    case XmlNodeType.Text:
                        {
                            if (name == "img")
                            {
                                SetImage(new BitmapImage(new Uri(App.LocalUrl + xmlread.Value)));
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // Stopping at the page end leaves the reader on that end element.
                        if (xmlread.Name == "page" ) bFin = true;
                        break;
                    case XmlNodeType.Attribute: break;
                }
                if (bFin) break;
            }
            return true;
        }


        #endregion
    }
}
