/*
 * Hosts the bookrack, the open book, the card carousel and the games layer on one canvas, and
 * switches between them by ZIndex. OpenBook raises the chosen layer above the bookrack. The book's
 * own events then hide the rack once opening completes and show it again as soon as closing
 * begins. The exit button is shown only when App.HttpUrl differs from App.LocalUrl, and it is
 * collapsed while something is open. The constructor also loads the background picture and
 * suppresses the browser context menu. Toolbar handlers rotate the canvas, toggle full screen and
 * exit through a page script.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Browser;

namespace Butterfly
{
    public partial class MainPage : UserControl
    {
        private IEasingFunction AnimationFunction= new CubicEase() { EasingMode = EasingMode.EaseOut };

        BitmapImage bgBitmap = null;

        public MainPage()
        {
            InitializeComponent();
            livebook.Book_CloseBegin +=  new RoutedEventHandler(Book_CloseBegin);
            livebook.Book_OpenCompleted += new RoutedEventHandler(Book_OpenCompleted);
            ContextMenuInterceptor();

            // If this load fails, BGImageLoad_Failed requests the same address once more.
            bgBitmap = new BitmapImage(new Uri(App.LocalUrl + "/books/background.jpg"));
            bgBitmap.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(BGImageLoad_Failed);
            LayoutRoot.Background = new ImageBrush() { ImageSource = bgBitmap };
        }
        private void BGImageLoad_Failed(object sender, EventArgs e)
        {
            // The replacement bitmap gets no ImageFailed handler, so there is at most one retry.
            LayoutRoot.Background = new ImageBrush() { ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/background.jpg")) };
        }
        private void Book_OpenCompleted(object sender, RoutedEventArgs e)
        {
            bookrack.ShowBookrack(false, false);
        }

        private void Book_CloseBegin(object sender, RoutedEventArgs e)
        {
            bookrack.ShowBookrack(true, false);
        }

        public void BeginningOpenBook(string forelName)
        {
            livebook.SetBookForel(forelName);
        }

        public void OpenBook(string bkName)
        {
            // "cards" and "games" bring up the card carousel or the games layer instead of a book;
            // any other name is a book name passed to CreateBook.
            if (bkName == "cards" || bkName == "games")
            {
                Canvas.SetZIndex(bookrack, 0);
                if (bkName == "cards")
                {
                    Canvas.SetZIndex(livecard, 1);
                    livecard.ShowCards(true);
                }
                else
                {
                    Canvas.SetZIndex(livegame, 1);
                    livegame.ShowGames(true);
                }
            }
            else
            {
                // The cover is read from the rack before the rack drops below the book.
                livebook.SetBookCover(bookrack.GetBookCover());
                Canvas.SetZIndex(bookrack, 0);
                Canvas.SetZIndex(livebook, 1);
                livebook.CreateBook(bkName);
            }

            // Exit stays hidden while something is open; CloseBook makes it visible again.
            if (App.HttpUrl != App.LocalUrl)
            {
                if (btnExit.Visibility == System.Windows.Visibility.Visible) btnExit.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        public void CloseBook()
        {
            // Only livebook is lowered here; livecard and livegame keep whatever ZIndex OpenBook
            // gave them.
            Canvas.SetZIndex(bookrack, 1);
            Canvas.SetZIndex(livebook, 0);
            bookrack.CloseBook();

            if (App.HttpUrl != App.LocalUrl && btnExit.Visibility == System.Windows.Visibility.Collapsed)
            {
                btnExit.Visibility = System.Windows.Visibility.Visible;
            }
        }

        public void ContextMenuInterceptor()
        {
            // Attaching to the HTML document's oncontextmenu event and cancelling it in
            // OnContextMenu stops the browser's own menu from appearing.
            HtmlPage.Document.AttachEvent("oncontextmenu", new EventHandler<HtmlEventArgs>(OnContextMenu));
        }

        private void OnContextMenu(object sender, HtmlEventArgs e)
        {
            e.PreventDefault();
        }
          
        private void OnExit(object sender, MouseButtonEventArgs e)
        {
            // User info is saved before the page's global ExitWindow function is called with
            // "exit". If the page defines no ExitWindow, only the save happens.
            livebook.SaveUserInfo();
            ScriptObject scriptObject = HtmlPage.Window.GetProperty("ExitWindow") as ScriptObject;
            if (scriptObject != null)
            {
                scriptObject.InvokeSelf("exit");
            }
        }

        private void OnOrientate(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock textblock = (TextBlock)sender;
                // maincanvas must carry a RotateTransform. Each click flips the label to its other
                // text and rotates the canvas between 270 and 0 degrees.
                RotateTransform rt = (RotateTransform)maincanvas.RenderTransform;
                if (textblock.Text == "横向")
                {
                    textblock.Text="纵向";
                    rt.Angle = 270;
                }
                else
                {
                    textblock.Text = "横向";
                    rt.Angle = 0;
                }
            }
        }

        private void OnFullScreen(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock textblock = (TextBlock)sender;
                // A label with any other text is left alone, so the two texts here must match the
                // XAML.
                if (textblock.Text == "全屏")
                {
                    textblock.Text = "窗口";
                    Application.Current.Host.Content.IsFullScreen = true;
                }
                else if(textblock.Text=="窗口")
                {
                    textblock.Text = "全屏";
                    Application.Current.Host.Content.IsFullScreen = false;
                }
            }
        }

        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Exit is offered only when HttpUrl differs from LocalUrl; OpenBook and CloseBook
            // later hide and restore it.
            if (App.HttpUrl == App.LocalUrl) 
                btnExit.Visibility=System.Windows.Visibility.Collapsed;
            else
                btnExit.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
