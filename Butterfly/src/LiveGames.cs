/*
 * Shows a panel of game tiles that is fetched once from a web service as XML, fades the panel in
 * and out, lets the user slide the tile columns sideways, and opens a clicked game in a new
 * browser window. ShowGames(true) starts the request only while bCreated is false.
 * Games_ReadCompleted turns each game element into a LiveGames_Item, and AddGameItem puts it into
 * whichever StackPanel in flyControl holds the fewest items. OnPrevCol and OnNextCol move
 * flyControl's TranslateTransform in steps of 118, limited by _nColum and _MaxColum. Hiding uses
 * the same opacity fade to zero, after which SB_ShowCardsCompleted collapses the control and
 * returns to the main page's bookrack.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using SLSolrerexControls;
using System.Net;
using System.IO;
using System.Xml;

namespace Butterfly
{
	/// <summary>
	/// 게임 목록
	/// </summary>
    public partial class LiveGames : UserControl
    {
        /// <summary>
        /// One shared easing curve for every fade and slide in this control.
        /// </summary>
        IEasingFunction AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut };

        /// <summary>
        /// Holds the last request passed to ShowGames; the fade completion handler reads it to
        /// decide whether to collapse.
        /// </summary>
        Boolean bShowAct;
        /// <summary>
        /// Stays 0 or a negative multiple of 118, because OnPrevCol refuses any step that would
        /// make it positive.
        /// </summary>
        int _nColum;    // 가로 위치
        /// <summary>
        /// Sets the right-hand scroll limit in OnNextCol; it only grows, since items are never
        /// removed.
        /// </summary>
        int _MaxColum;  // 세로 갯수중에 가장 많은 가로 갯수

        public LiveGames()
        {
            this.InitializeComponent();

            bShowAct = true;
            _nColum = 0;
            _MaxColum = 0;
        }


        // 게임 조회
        Boolean bCreated = false;
        /// <summary>
        /// bCreated is set before parsing, so an empty stream still marks the list as built. A
        /// failed request leaves it false, so the next ShowGames(true) asks again.
        /// </summary>
        void Games_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // An answer after the list is already built is dropped, so no game is added twice.
            if (e.Error == null && !bCreated)
            {
                bCreated = true;
                Stream stream = e.Result;
                if (stream.Length > 0)
                {
                    XmlReader reader = XmlReader.Create(stream);

                    string gid = "";
                    string gname = "";
                    string state = "";

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                        case XmlNodeType.Element: // Node is an element.
                            // Text nodes are read according to the most recent start element, so
                            // only text directly after an id or title tag is kept.
                            state = reader.Name;
                            break;

                        case XmlNodeType.Text: // Keep the text of the current element.
                            if (state == "id")
                                gid = reader.Value;
                            else if (state == "title")
                                gname = reader.Value;

                            break;

                        case XmlNodeType.EndElement: // End of a game element adds the item.
                            // Each closing game tag builds one tile from the id and title read so
                            // far, for example id 12 gives the image "/books/games/12.jpg".
                            if (reader.Name == "game")
                            {
                                LiveGames_Item LCI;
                                LCI = new LiveGames_Item();
                                LCI.ImgSource = "/books/games/" + gid + ".jpg";
                                // The id is kept in Tag so LCI_Command can build the game link
                                // from it.
                                LCI.Tag = gid;
                                LCI.Margin = new Thickness(4, 4, 4, 4);
                                LCI.SetTitle(gname);
                                LCI.MouseLeftButtonDown += new MouseButtonEventHandler(LCI_Command);

                                AddGameItem(LCI);
                            }
                            break;
                        }

                    }
                    reader.Close();

                }
                stream.Close();
            }
        }
        /// <summary>
        /// Picks the panel with the fewest children, with ties going to the lower index because the
        /// comparison is strict. For example, counts 3, 2, 2 put the item in panel 1. Every child
        /// of flyControl is cast to StackPanel. If there are no children, iLower stays 0, the check
        /// below fails and the item is dropped.
        /// </summary>
        void AddGameItem(UserControl item)
        {
            // 가장 낮은 StackPanel 에 추가
            int iCount = flyControl.Children.Count;
            int iLower=0;
            int iLowerCnt = 100000;
            for (int nStack = 0; nStack < iCount; nStack++)
            {
                StackPanel sp = (StackPanel)flyControl.Children[nStack];
                if (iLowerCnt > sp.Children.Count)
                {
                    iLower = nStack;
                    iLowerCnt = sp.Children.Count;
                }
                // Tracks the longest panel both before and after the add, so _MaxColum always
                // matches the fullest stack.
                if(sp.Children.Count>_MaxColum)
                    _MaxColum = sp.Children.Count;
            }
            if (iLower < flyControl.Children.Count)
            {
                StackPanel sp = (StackPanel)flyControl.Children[iLower];
                sp.Children.Add(item);
                if (sp.Children.Count > _MaxColum)
                    _MaxColum = sp.Children.Count;
            }
        }

        /// <summary>
        /// Runs after every fade but acts only after a hide, when it collapses the panel, closes
        /// the open book and shows the bookrack again.
        /// </summary>
        public void SB_ShowCardsCompleted(object sender, EventArgs e)
        {
            if (!bShowAct)
            {
                this.Visibility = Visibility.Collapsed;
                GetMainPage().CloseBook();
                GetMainPage().bookrack.ShowBookrack(true, false);
            }
        }

        /// <summary>
        /// The panel is made Visible before fading in, so the two-second opacity animation can be
        /// seen. Hiding leaves it visible until SB_ShowCardsCompleted collapses it.
        /// </summary>
        public void ShowGames(Boolean bShow)
        {
            bShowAct = bShow;

            if (bShowAct)
            {
                if (!bCreated)
                {
                    WebClient proxy = new WebClient();
                    proxy.OpenReadCompleted += new OpenReadCompletedEventHandler(Games_ReadCompleted);
                    // Several calls before the answer arrives can each start a request; the
                    // bCreated check in Games_ReadCompleted keeps only the first answer.
                    proxy.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=games"), null);                                 
                }              
            }

            Storyboard sbShow = new Storyboard();
            sbShow.Completed += new EventHandler(SB_ShowCardsCompleted);

            DoubleAnimation daShow;
            daShow = new DoubleAnimation()
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(2)
            };
            Storyboard.SetTarget(daShow, this);
            Storyboard.SetTargetProperty(daShow, new PropertyPath(UIElement.OpacityProperty));
            if (bShow)
            {
                this.Visibility = Visibility.Visible;
                daShow.To = 1;
            }
            else
            {
                daShow.To = 0;
            }
            sbShow.Children.Add(daShow);
            sbShow.Begin();
        }

        /// <summary>
        /// Walks up the visual tree to the first ancestor whose type is exactly MainPage, and
        /// returns null if none is found.
        /// </summary>
        MainPage GetMainPage()
        {
            DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
            while (parent != null)
            {
                if (parent.GetType() == typeof(MainPage))
                    break;

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            if (parent == null)
                return null;

            return (MainPage)parent;
        }

        

        // Live Game Item Click
        void LCI_Command(object sender, MouseButtonEventArgs e)
        {
            UserControl uc = (UserControl)sender;
            if (uc != null)
            {
                String GID = uc.Tag.ToString();
                // Opens the game page in a new window without a location bar, status bar or menu
                // bar.
                HtmlPage.Window.Navigate(new Uri(App.HttpUrl + "/asisvc/game.srf?gid=" + GID), "_blank", "location=0,status=0,menubar=0,resizable=1,scrollbars=0");
            }
        }

        // 가로 넘기기
        private void OnPrevCol(object sender, MouseButtonEventArgs e)
        {
            // Refuses a step that would pass offset 0. For example, -118 may move to 0, but 0 may
            // not move to 118.
            if (_nColum + 118 > 0)
                return;

            Storyboard sbLeft = new Storyboard();

            DoubleAnimation daLeft;
            daLeft = new DoubleAnimation()
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            Storyboard.SetTarget(daLeft, this.flyControl.RenderTransform);
            Storyboard.SetTargetProperty(daLeft, new PropertyPath(TranslateTransform.XProperty));
            // The target is taken from _nColum and not from the current transform, so quick
            // repeated clicks still land on multiples of 118.
            _nColum += 118;
            daLeft.To = _nColum;
            sbLeft.Children.Add(daLeft);
            sbLeft.Begin();

        }

        private void OnNextCol(object sender, MouseButtonEventArgs e)
        {
            // The lower bound is (5 - _MaxColum) * 118. With _MaxColum 8 it is -354, which allows
            // three steps right from 0. With 5 or fewer it allows no step at all.
            if (_nColum - 118 < (5-_MaxColum) * 118)
                return;

            Storyboard sbRight = new Storyboard();

            DoubleAnimation daRight;

            daRight = new DoubleAnimation()
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            Storyboard.SetTarget(daRight, this.flyControl.RenderTransform);
            Storyboard.SetTargetProperty(daRight, new PropertyPath(TranslateTransform.XProperty));
            _nColum -= 118;
            daRight.To = _nColum;

            sbRight.Children.Add(daRight);
            sbRight.Begin();
        }

        /// <summary>
        /// Exiting uses the same hide path, so SB_ShowCardsCompleted does the cleanup.
        /// </summary>
        private void OnExitGames(object sender, MouseButtonEventArgs e)
        {
            ShowGames(false);
        }
        private void ShowButton(object sender, MouseEventArgs e)
        {
            // The type check must match Image exactly; any other sender is ignored.
            if (sender.GetType() != typeof(Image))
                return;
            Image img = (Image)sender;

            Storyboard sbHover = new Storyboard();
            DoubleAnimation daHover;
            daHover = new DoubleAnimation()
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            Storyboard.SetTarget(daHover, img);
            Storyboard.SetTargetProperty(daHover, new PropertyPath(UIElement.OpacityProperty));
            // On hover the button fades to full opacity; HideButton returns it to 0.2.
            daHover.To = 1.0;
            sbHover.Children.Add(daHover);
            sbHover.Begin();
        }
        private void HideButton(object sender, MouseEventArgs e)
        {
            if (sender.GetType() != typeof(Image))
                return;
            Image img = (Image)sender;

            Storyboard sbNoHover = new Storyboard();
            DoubleAnimation daNoHover;
            daNoHover = new DoubleAnimation()
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(0.5)
            };
            Storyboard.SetTarget(daNoHover, img);
            Storyboard.SetTargetProperty(daNoHover, new PropertyPath(UIElement.OpacityProperty));
            daNoHover.To = 0.2;
            sbNoHover.Children.Add(daNoHover);
            sbNoHover.Begin();
        }

        private void LiveGames_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
