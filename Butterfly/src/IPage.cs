/*
 * Contract for a page: play and stop it, build it from an XmlReader reporting success, clear its
 * image, carry number, index and type properties, and raise Page_PlayEnded.
 */
using System.Windows.Shapes;
using System.Windows;
using InkPointErase;
using System.Windows.Controls;
using System.Xml;


namespace Butterfly
{
    public interface IPage
    {        
        void PlayPage();
        void Stop();
        bool Create(XmlReader xmlread);
        void ClearImage();
        string PageNum
        {
            get;
            set;
        }
        int PageIndex
        {
            get;
            set;
        }
        int PageType
        {
            get;
            set;
        }
        event RoutedEventHandler Page_PlayEnded;
    }
}
