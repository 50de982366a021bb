/*
 * A user control that fades a floating card deck in and out, opens one card at a time through
 * chained storyboards, and swaps between two card slots for "next". ShowCards records whether it
 * is showing or hiding, sends one request to the service on the first show, lays out flyControl,
 * then runs a two-second fade. When the fade ends, SB_ShowCardsCompleted either starts the timer
 * or, after a hide, reports the minutes open, collapses the control and asks MainPage to close the
 * book and show the bookrack. Floating items raise LCI_Command, which either closes the deck or
 * loads the focused item into slot 0 and runs Step2 then Step3. Card_Return either slides in the
 * other slot and swaps the slots, or shrinks the open card back down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Net;
using System.IO;

using Butterfly.BasicControl;

using SLSolrerexControls;

namespace Butterfly
{
    public partial class LiveCards : UserControl
    {
        /// <summary>
        /// A cubic ease-out that every animation in this control uses.
        /// </summary>
        IEasingFunction AnimationFunction;
        /// <summary>
        /// SB_ShowCardsCompleted reads this after the fade ends to tell a show from a hide, so
        /// ShowCards must set it before the storyboard starts.
        /// </summary>
        bool bShowAct;
        /// <summary>
        /// Set once the cards request has been sent, so the request goes out only on the first show
        /// of this instance.
        /// </summary>
        bool bCreated;

        /// <summary>
        /// Slot 0 holds the card on display and slot 1 the card brought in by "next".
        /// Card_Switch_Step2_Comleted swaps the two, and both stay null until LiveCards_Loaded
        /// fills them.
        /// </summary>
        LiveCards_Card[] _Cards;
        /// <summary>
        /// Holds the text of the TextBlock that raised Card_Return; "下一张" selects the switch path
        /// and any other text closes the card.
        /// </summary>
        string returnCardCmd;

        /// <summary>
        /// Reset when a show fade completes and subtracted from the current time when a hide fade
        /// completes.
        /// </summary>
        DateTime CardOpeningTime;

        public LiveCards()
        {
            InitializeComponent();
            this.AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
            this.bShowAct = true;
            this.bCreated = false;

            // 响应飘浮卡片
            this.flyControl.LCI_Command += new EventHandler(LCI_Command);

            this._Cards = new LiveCards_Card[2];

            this.CardOpeningTime = DateTime.Now;
        }

        public void SB_ShowCardsCompleted(object sender, EventArgs e)
        {
            // Runs at the end of both the show fade and the hide fade; bShowAct holds the value of
            // the most recent ShowCards call.
            if (!this.bShowAct)
            {
                // Example: shown at 10:00:00 and hidden at 10:03:40 gives 3.67 minutes, which
                // passes the check, and Convert.ToInt32 rounds it to 4 as data.
                TimeSpan ts = DateTime.Now - this.CardOpeningTime;
                if (ts.TotalMinutes >= 2)// 记录玩家卡片操作时间，大于2分钟才记录
                {
                    WebClient myWebClient = new WebClient();
                    // No completion handler is attached, so the response is ignored.
                    myWebClient.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=time_cards&data=" + Convert.ToInt32(ts.TotalMinutes).ToString()));
                }
                // Collapsing only after opacity has reached 0 lets the fade-out play in full
                // before the control leaves layout.
                this.Visibility = Visibility.Collapsed;

                // Each GetMainPage call walks the visual tree again.
                this.GetMainPage().CloseBook();
                this.GetMainPage().bookrack.ShowBookrack(true, false);
            }
            else
            {
                // Timing starts when the fade-in ends, so the two seconds of animation are not
                // counted.
                this.CardOpeningTime = DateTime.Now;
            }
        }

        void Cards_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            
        }


        public void ShowCards(bool bShow)
        {
            this.bShowAct = bShow;

            if (this.bShowAct)
            {
                if (!this.bCreated)
                {
                    WebClient myWebClient = new WebClient();
                    myWebClient.OpenReadCompleted += new OpenReadCompletedEventHandler(Cards_ReadCompleted);
                    // The response goes to Cards_ReadCompleted.
                    myWebClient.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=cards"));
                    // The flag is set as soon as the request is issued, whatever the outcome of
                    // the request.
                    this.bCreated = true;
                }

                // 刷新卡片
                this.flyControl.LayoutItems();
            }

            // Each call builds a new storyboard, so overlapping calls each fire a completion, and
            // each completion reads the latest bShowAct.
            Storyboard sb = new Storyboard();

            sb.Completed += new EventHandler(SB_ShowCardsCompleted);

            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(da1, this);
            Storyboard.SetTargetProperty(da1, new PropertyPath(UserControl.OpacityProperty));
            if (bShow)
            {
                // The control is made visible before it fades in. On a hide it stays visible until
                // SB_ShowCardsCompleted collapses it.
                this.Visibility = Visibility.Visible;
                da1.To = 1.0;
            }
            else
            {
                da1.To = 0.0;
            }
                
            sb.Children.Add(da1);

            sb.Begin();
        }

        // 获取根对象
        MainPage GetMainPage()
        {
            // The walk starts at the parent and compares exact types, so a subclass of MainPage
            // does not stop it; reaching the root yields null.
            DependencyObject frameworkelement = VisualTreeHelper.GetParent(this);
            while (frameworkelement != null)
            {
                if (frameworkelement.GetType() == typeof(MainPage))
                {
                    break;
                }

                frameworkelement = VisualTreeHelper.GetParent(frameworkelement);
            }
            if (frameworkelement == null) return null;
            return frameworkelement as MainPage;
        }

        // 显示卡片操作
        void LCI_Command(object sender, EventArgs e)
        {
            // The cast throws when sender is not a LiveCards_Item, so the null check only covers a
            // null sender.
            LiveCards_Item lci = (LiveCards_Item)sender;
            if (lci != null)
            {
                // Tag "0" marks the close item; any other tag sends the focused card into view.
                if (lci.Tag.ToString() == "0")
                {
                    ShowCards(false);// 关闭
                }
                else
                {
                    // Loads the tag of flyControl's focused item, not the sender's tag.
                    this._Cards[0].Create(((LiveCards_Item)this.flyControl.FocusedItem).Tag.ToString());
                    // Step2 starts Step3 from its Completed handler.
                    ShowCard_Step2();// 展示
                }
            }
            
        }

        // 卡片卡开或关闭
        void ShowCard_Step1(bool bshow)
        {
            // Moves slot 0's vertical offset from 320 to 280 to show it, or from 280 to 322 to
            // hide it; 322 is the same resting offset that Card_Return_Step1_Comleted uses.
            Storyboard sb = new Storyboard();

            // Expects a TransformGroup whose first child is a TranslateTransform.
            TransformGroup tg = (TransformGroup)this._Cards[0].RenderTransform;

            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.3) };
            Storyboard.SetTarget(da1, tg.Children[0]);
            Storyboard.SetTargetProperty(da1, new PropertyPath(TranslateTransform.YProperty));
            if (bshow)
            {
                da1.From = 320;
                da1.To = 280;
            }
            else
            {
                da1.From = 280;
                da1.To = 322;
            }

            sb.Children.Add(da1);

            sb.Begin();
        }

        void SB_Step2_Comleted(object sender, EventArgs e)
        {
            ShowCard_Step3();
        }

        // 卡片移动到透明组描述位置
        public void ShowCard_Step2()
        {
            // A static flag shared by all items; it is set here and cleared in
            // Card_Return_Step1_Comleted.
            LiveCards_Item.Opened = true;

            Storyboard sb = new Storyboard();
            sb.Completed+=new EventHandler(this.SB_Step2_Comleted);

            TransformGroup tg = (TransformGroup)this._Cards[0].RenderTransform;
            
            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(da1, tg.Children[0]);
            Storyboard.SetTargetProperty(da1, new PropertyPath(TranslateTransform.YProperty));
            // With no From value the move starts from the current offset, such as 322 at rest.
            da1.To = 0;

            sb.Children.Add(da1);

            sb.Begin();
        }

        // 卡片移动到中心位置打开
        public void ShowCard_Step3()
        {
            Storyboard sb = new Storyboard();

            // In lvCard's group, child 0 is a ScaleTransform and child 1 is a TranslateTransform.
            TransformGroup tg = (TransformGroup)this.lvCard.RenderTransform;
            
            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1.5) };
            Storyboard.SetTarget(da1, tg.Children[0]);
            Storyboard.SetTargetProperty(da1, new PropertyPath(ScaleTransform.ScaleXProperty));
            da1.To = 1;

            DoubleAnimation da2 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1.5) };
            Storyboard.SetTarget(da2, tg.Children[0]);
            Storyboard.SetTargetProperty(da2, new PropertyPath(ScaleTransform.ScaleYProperty));
            da2.To = 1;

            // The lift finishes in 0.5 s while the scale runs for 1.5 s, so the storyboard ends
            // after 1.5 s.
            DoubleAnimation da3 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(da3, tg.Children[1]);
            Storyboard.SetTargetProperty(da3, new PropertyPath(TranslateTransform.YProperty));
            da3.To = -60;

            DoubleAnimation da4 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1.5) };
            Storyboard.SetTarget(da4, this.flyControl);
            Storyboard.SetTargetProperty(da4, new PropertyPath(LiveCards.OpacityProperty));
            // Dims the floating deck behind the open card; the close path in Card_Return brings it
            // back to 1.
            da4.To = 0.3;

            sb.Children.Add(da1);
            sb.Children.Add(da2);
            sb.Children.Add(da3);
            sb.Children.Add(da4);

            sb.Begin();
        }


        // 打开、关闭卡片
        void ShowCardex(object sender, EventArgs e)
        {
            // The bool arrives as sender; any other sender type makes the unboxing cast throw.
            ShowCard_Step1((bool)sender);
        }

        void Card_Return_Step2_Comleted(object sender, EventArgs e)
        {
            // Sets the local X and Y of lvCard's translate to 0 once slot 0 has slid back down.
            TransformGroup tg = (TransformGroup)this.lvCard.RenderTransform;
            TranslateTransform tt = (TranslateTransform)tg.Children[1];
            tt.X = 0;
            tt.Y = 0;

            // Empties slot 0 and turns it face-up, so the next Create starts from the front.
            this._Cards[0].Clear();
            if (!this._Cards[0].Face)
                this._Cards[0].Face = true;
        }

        void Card_Return_Step1_Comleted(object sender, EventArgs e)
        {
            // Cleared once the enlarged card has shrunk back, before slot 0 slides down to its
            // resting offset.
            LiveCards_Item.Opened = false;
            Storyboard sb = new Storyboard();
            sb.Completed += new EventHandler(Card_Return_Step2_Comleted);

            // 卡片恢复小透明状态
            TransformGroup tg = (TransformGroup)this._Cards[0].RenderTransform;

            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(da1, tg.Children[0]);
            Storyboard.SetTargetProperty(da1, new PropertyPath(TranslateTransform.YProperty));
            da1.To = 322;

            sb.Children.Add(da1);

            sb.Begin();
        }

        void Card_Switch_Step3_Comleted(object sender, EventArgs e)
        {
            // Handlers run in the order they were added, so this runs after the swap, and slot 1
            // is then the old card that slid off to the right.
            this._Cards[1].Visibility = Visibility.Collapsed;
        }

        void Card_Switch_Step2_Comleted(object sender, EventArgs e)
        {
            // The swap keeps slot 0 as the card on display, and slot 0 is then given the higher
            // z-index of 100.
            LiveCards_Card tempCard =this._Cards[0];
            this._Cards[0] = this._Cards[1];
            this._Cards[1] = tempCard;

            Canvas.SetZIndex(this._Cards[1], 99);
            Canvas.SetZIndex(this._Cards[0], 100);
        }

        // 卡片返回
        // 下一张 透明层设置新卡片， 旧卡片移去， 新卡片移来, 新旧卡片定位互换
        void Card_Return(object sender, EventArgs e)
        {
            // The sender must be a TextBlock; its text decides the path.
            this.returnCardCmd = ((TextBlock)sender).Text;

            if (this.returnCardCmd == "下一张")
            {
                if (!this._Cards[1].Face)
                    this._Cards[1].Face = true;

                // The incoming card is loaded from the focused item before it becomes visible.
                this._Cards[1].Create(((LiveCards_Item)this.flyControl.FocusedItem).Tag.ToString());

                this._Cards[1].Visibility = Visibility.Visible;

                Storyboard sb = new Storyboard();
                sb.Completed += new EventHandler(Card_Switch_Step2_Comleted);
                sb.Completed += new EventHandler(Card_Switch_Step3_Comleted);

                TransformGroup tg1 = (TransformGroup)this._Cards[0].RenderTransform;

                DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da1, tg1.Children[0]);
                Storyboard.SetTargetProperty(da1, new PropertyPath(TranslateTransform.XProperty));
                // The old card slides 480 to the right while the new one moves from -480 to 0 over
                // the same second.
                da1.To = 480;

                TransformGroup tg2 = (TransformGroup)this._Cards[1].RenderTransform;
                TranslateTransform tt2 = (TranslateTransform)tg2.Children[0];
                // The incoming card's Y is set to 0 at once, so it arrives at the open height
                // without a vertical move.
                tt2.Y = 0;

                DoubleAnimation da2 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da2, tg2.Children[0]);
                Storyboard.SetTargetProperty(da2, new PropertyPath(TranslateTransform.XProperty));
                da2.From = -480;
                da2.To = 0;

                sb.Children.Add(da1);
                sb.Children.Add(da2);

                sb.Begin();
            }
            else
            {// 关闭卡片

                Storyboard sb = new Storyboard();
                sb.Completed += new EventHandler(Card_Return_Step1_Comleted);

                // 卡片恢复小透明状态
                TransformGroup tg = (TransformGroup)this.lvCard.RenderTransform;

                DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da1, tg.Children[0]);
                Storyboard.SetTargetProperty(da1, new PropertyPath(ScaleTransform.ScaleXProperty));
                // A scale of 0.295 with an offset of (22, -11) is the small resting state; Step3
                // later animates from it to a scale of 1 and an offset of Y -60.
                da1.To = 0.295;

                DoubleAnimation da2 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da2, tg.Children[0]);
                Storyboard.SetTargetProperty(da2, new PropertyPath(ScaleTransform.ScaleYProperty));
                da2.To = 0.295;

                DoubleAnimation da3 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da3, tg.Children[1]);
                Storyboard.SetTargetProperty(da3, new PropertyPath(TranslateTransform.YProperty));
                da3.To = -11;

                DoubleAnimation da4 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da4, tg.Children[1]);
                Storyboard.SetTargetProperty(da4, new PropertyPath(TranslateTransform.XProperty));
                da4.To = 22;

                DoubleAnimation da5 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1) };
                Storyboard.SetTarget(da5, this.flyControl);
                Storyboard.SetTargetProperty(da5, new PropertyPath(LiveCards.OpacityProperty));
                // Brings the floating deck back to full opacity, undoing the 0.3 dimming from
                // Step3.
                da5.To = 1;

                sb.Children.Add(da1);
                sb.Children.Add(da2);
                sb.Children.Add(da3);
                sb.Children.Add(da5);
                sb.Children.Add(da4);

                sb.Begin();
            }
        }

        //飘浮卡片篇章获取焦点
        void ItemGetFocusex(object sender, EventArgs e)
        {
            // Both slots get the focused item's theme, so whichever slot loads next matches it.
            this.tempCard.ThemeId = ((LiveCards_Item)sender).Tag.ToString();
            this.tempCard2.ThemeId = ((LiveCards_Item)sender).Tag.ToString();
        }

        private void LiveCards_Loaded(object sender, RoutedEventArgs e)
        {
            // Card commands index these slots, so they must run after Loaded.
            this._Cards[0] = this.tempCard;
            this._Cards[1] = this.tempCard2;
        }
    }
}
