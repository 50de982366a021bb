/*
 * Shows one card fetched from the server and animates turning it over. Create asks the service for
 * the card's id and two-face flag. CardInfo_ReadCompleted then downloads the front XAML and, for
 * two-faced cards, the back XAML. Each front arrival rebuilds the view through InitCardContent,
 * and stale replies are rejected by comparing the sender or the id tag. The flip is a chain of
 * storyboards whose Completed handlers start the next step: shrink, turn edge-on, swap face, turn
 * back, grow. ThemeId and Face set the background from local PNGs, cached per theme in bgs0 and
 * bgs1.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class LiveCards_Card : UserControl
    {
        /// <summary>
        /// Raised with the clicked TextBlock as sender and null args for both the 返回 and 下一张
        /// buttons, so a listener tells them apart by the sender's text.
        /// </summary>
        public event EventHandler Card_Return;
        /// <summary>
        /// One easing instance shared by every scale and rotation animation in the flip chain.
        /// </summary>
        IEasingFunction AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        private string _cardId;
        private string _twoFace;
        private string _themeId;
        /// <summary>
        /// Background caches indexed by theme id minus one: bgs0 holds front images and bgs1 back
        /// images, each loaded on first use; seven slots fit theme ids 1 to 7.
        /// </summary>
        private BitmapImage[] bgs0 = new BitmapImage[7];
        private BitmapImage[] bgs1 = new BitmapImage[7];
        /// <summary>
        /// true shows the front canvas and front background, false the back.
        /// </summary>
        private bool _face;
        private Canvas _cvsFace0;
        private Canvas _cvsFace1;
        /// <summary>
        /// The WebClient of the latest Create; CardInfo_ReadCompleted compares its sender to this.
        /// </summary>
        private WebClient _wcInfo;

        public LiveCards_Card()
        {
            InitializeComponent();
            _cardId = "";
            _twoFace = "";
            _face = true;
            // The ThemeId setter ignores "0", so this value stays until a nonzero id is assigned.
            _themeId = "0";
        }

        private void MLBD_Button(object sender, MouseButtonEventArgs e)
        {
            // All three buttons share this handler, so the action is chosen by the label text: 翻转
            // starts the flip by shrinking to half size, and any other label is passed to the
            // Card_Return listener.
            if (sender.GetType() == typeof(TextBlock))
            {
                if (((TextBlock)sender).Text == "翻转")
                {
                    ScaleAnimate(0.5);
                }
                else
                    Card_Return(sender, null);
            }
        }

        /// <summary>
        /// 鼠标指针进入时改变颜色事件
        /// </summary>
        private void ME_Button(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tbtn = (TextBlock)sender;
                tbtn.Foreground = new SolidColorBrush(Colors.Blue);
                tbtn.TextDecorations = System.Windows.TextDecorations.Underline;
            }
        }

        /// <summary>
        /// 鼠标指针离开时改变颜色事件
        /// </summary>
        private void ML_Button(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tbtn = (TextBlock)sender;
                tbtn.Foreground = new SolidColorBrush(Colors.Black);
                tbtn.TextDecorations = null;
            }
        }

        /// <summary>
        /// Last step of the flip: grows the card back to full size. The ScaleAnimate_Completed that
        /// follows sees ScaleX 1, which is not below 0.6, so the chain stops there.
        /// </summary>
        private void RotateTo180(object sender, EventArgs e)
        {
            ScaleAnimate(1);
        }

        /// <summary>
        /// Runs when the card stands edge-on at -90 degrees, so the face is switched while nothing
        /// of it is visible, then the card turns from 90 to 0 showing the other side.
        /// </summary>
        private void RotateTo90(object sender, EventArgs e)
        {
            // Toggling Face swaps the background first, and InitCardContent then adds the canvas
            // for the new face; the order matters because InitCardContent reads Face.
            Face = !Face;
            InitCardContent();

            Storyboard sb = new Storyboard();//故事板
            sb.Completed += new EventHandler(RotateTo180);

            DoubleAnimation da1 = new DoubleAnimation();
            da1.EasingFunction = AnimationFunction;
            da1.Duration = TimeSpan.FromSeconds(0.8);
            Storyboard.SetTarget(da1, Projection);//指定目标控件
            Storyboard.SetTargetProperty(da1, new PropertyPath(PlaneProjection.RotationYProperty));//指定控件属性
            // -90 and 90 both show the card edge-on, so the jump is invisible, and going 90 to 0
            // keeps the turn decreasing in the same direction as the 0 to -90 step.
            da1.From = 90;
            da1.To = 0;
            sb.Children.Add(da1);//将工具到加到故事板

            sb.Begin();//运行

        }

        /// <summary>
        /// Runs after each ScaleAnimate. The default HoldEnd fill keeps the animated value, and
        /// only the shrink to 0.5 leaves ScaleX below 0.6, so the threshold tells the first step
        /// from the final grow back to 1.
        /// </summary>
        private void ScaleAnimate_Completed(object sender, EventArgs e)
        {
            // Expects RenderTransform to be a TransformGroup whose second child is a
            // ScaleTransform, as ScaleAnimate also assumes.
            TransformGroup tg = (TransformGroup)this.RenderTransform;
            ScaleTransform st = (ScaleTransform)tg.Children[1];

            if (st.ScaleX < 0.6)
            {
                Storyboard sb = new Storyboard();//故事板
                sb.Completed += new EventHandler(RotateTo90);

                DoubleAnimation da1 = new DoubleAnimation();
                da1.EasingFunction = AnimationFunction;
                da1.Duration = TimeSpan.FromSeconds(0.8);
                Storyboard.SetTarget(da1, Projection);//指定目标控件
                Storyboard.SetTargetProperty(da1, new PropertyPath(PlaneProjection.RotationYProperty));//指定控件属性
                da1.From = 0;
                da1.To = -90;
                sb.Children.Add(da1);//将工具到加到故事板

                sb.Begin();//运行
            }
        
        }

        /// <summary>
        /// Animates both scale axes from their current values to scale over 0.8 s and always hands
        /// over to ScaleAnimate_Completed; 0.5 begins a flip, 1 ends it.
        /// </summary>
        private void ScaleAnimate(double scale)
        {
            Storyboard sb = new Storyboard();//故事板
            sb.Completed += new EventHandler(ScaleAnimate_Completed);

            TransformGroup tg=(TransformGroup)this.RenderTransform;

            DoubleAnimation da2 = new DoubleAnimation();
            da2.EasingFunction = AnimationFunction;
            da2.Duration = TimeSpan.FromSeconds(0.8);
            Storyboard.SetTarget(da2, tg.Children[1]);//指定目标控件
            Storyboard.SetTargetProperty(da2, new PropertyPath(ScaleTransform.ScaleXProperty));//指定控件属性
            da2.To = scale;
            sb.Children.Add(da2);//将工具到加到故事板

            DoubleAnimation da3 = new DoubleAnimation();
            da3.EasingFunction = AnimationFunction;
            da3.Duration = TimeSpan.FromSeconds(0.8);
            Storyboard.SetTarget(da3, tg.Children[1]);//指定目标控件
            Storyboard.SetTargetProperty(da3, new PropertyPath(ScaleTransform.ScaleYProperty));//指定控件属性
            da3.To = scale;
            sb.Children.Add(da3);//将工具到加到故事板

            sb.Begin();//运行
        }

        public String ThemeId
        {
            get { return _themeId; }

            // "0" is ignored and leaves _themeId as it was. A new id changes the background only
            // when LocalUrl differs from HttpUrl or there is no user id, yet _themeId is stored
            // either way. For example "3" loads LocalUrl + "/books/card03.png" into bgs0[2] and
            // shows it.
            set 
            {
                if (value != "0")
                {
                    if (App.LocalUrl != App.HttpUrl || App.UserId.Length <= 0)
                    {
                        if (_themeId != value)
                        {
                            // 没有读取服务器资料
                            Int32 inid = Convert.ToInt32(value);
                            if (bgs0[inid - 1] == null)
                                bgs0[inid - 1] = new BitmapImage(new Uri(App.LocalUrl + "/books/card0" + inid.ToString() + ".png"));
                            // 读取当前本地内容，不更新
                            this.LayoutRoot.Background = new ImageBrush { ImageSource = bgs0[inid - 1] }; ;
                        }
                    }

                    _themeId = value;
                }
            }
        }

        public bool Face
        {
            get { return _face;}

            set 
            {
                // Only a real change of side touches the background. It uses the current _themeId,
                // so that must hold 1 to 7 whenever the local-image condition holds. Back images
                // carry an underscore, e.g. theme 3 loads card03_.png into bgs1[2].
                if (!((_face == false && value == false)
                || (_face == true && value == true)))
                {
                    if (App.LocalUrl != App.HttpUrl || App.UserId.Length <= 0)
                    {
                        // 没有读取服务器资料
                        Int32 inid = Convert.ToInt32(_themeId);
                        if (value)
                        {
                            if (bgs0[inid - 1] == null)
                                bgs0[inid - 1] = new BitmapImage(new Uri(App.LocalUrl + "/books/card0" + inid.ToString() + ".png"));
                            // 读取当前本地内容，不更新
                            this.LayoutRoot.Background = new ImageBrush { ImageSource = bgs0[inid - 1] }; ;
                        }
                        else
                        {
                            if (bgs1[inid - 1] == null)
                                bgs1[inid - 1] = new BitmapImage(new Uri(App.LocalUrl + "/books/card0" + inid.ToString() + "_.png"));
                            // 读取当前本地内容，不更新
                            this.LayoutRoot.Background = new ImageBrush { ImageSource = bgs1[inid - 1] }; ;
                        }
                    }
                }

                _face = value;
            }
        }

        /// <summary>
        /// Removes the face canvas and the buttons alike; the next InitCardContent puts them back.
        /// </summary>
        public void Clear()
        {
            this.LayoutRoot.Children.Clear();
        }

        /// <summary>
        /// Rebuilds the whole view from state: the current face's canvas if it has arrived, then
        /// freshly made button TextBlocks. Called by Create, on front arrival and in the middle of
        /// a flip.
        /// </summary>
        private void InitCardContent()
        {
            // Clearing first detaches the face canvas, which must have no parent before it can be
            // added again.
            this.LayoutRoot.Children.Clear();

            if (Face)
            {
                if (_cvsFace0 != null)
                    this.LayoutRoot.Children.Add(_cvsFace0);
            }
            else
            {
                if (_cvsFace1 != null)
                    this.LayoutRoot.Children.Add(_cvsFace1);
            }

            // 返回按钮
            TextBlock btnReturn = new TextBlock();
            btnReturn.Text = "返回";
            btnReturn.Cursor = Cursors.Hand;
            btnReturn.Margin = new Thickness(286, 286, 0, 0);
            btnReturn.MouseLeftButtonDown += MLBD_Button;
            btnReturn.MouseEnter += ME_Button;
            btnReturn.MouseLeave += ML_Button;
            btnReturn.Width = 40;
            btnReturn.FontSize = 16;
            this.LayoutRoot.Children.Add(btnReturn);

            // 翻转按钮
            if (_twoFace == "1")
            {
                TextBlock btnFlap = new TextBlock();
                btnFlap.Text = "翻转";
                btnFlap.Cursor = Cursors.Hand;
                btnFlap.Margin = new Thickness(182, 286, 0, 0);
                btnFlap.MouseLeftButtonDown += MLBD_Button;
                btnFlap.MouseEnter += ME_Button;
                btnFlap.MouseLeave += ML_Button;
                btnFlap.Width = 40;
                btnFlap.FontSize = 16;
                this.LayoutRoot.Children.Add(btnFlap);
            }

            // 下一张按钮
            TextBlock btnStart = new TextBlock();
            btnStart.Text = "下一张";
            btnStart.Cursor = Cursors.Hand;
            btnStart.Margin = new Thickness(400, 286, 0, 0);
            btnStart.MouseLeftButtonDown += MLBD_Button;
            btnStart.MouseEnter += ME_Button;
            btnStart.MouseLeave += ML_Button;
            btnStart.Width = 56;
            btnStart.FontSize = 16;
            this.LayoutRoot.Children.Add(btnStart);
        }

        /// <summary>
        /// Parses the front face as a Canvas and stores it, then rebuilds so it shows at once; an
        /// empty response leaves the view as it is.
        /// </summary>
        private void XAML_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // A face of a card other than the one last asked for is dropped.
            if (e.Error == null && (string)e.UserState == _cardId)
            {
                Stream sm = e.Result;
                if (sm.Length > 0)
                {
                    StreamReader sr = new StreamReader(sm);
                    Canvas ccontent = (Canvas)XamlReader.Load(sr.ReadToEnd());
                    sr.Close();
                    if (App.fsSimsun != null && ccontent != null)
                    {
                        // Only direct children of the canvas are checked, so nested TextBlocks
                        // keep their own font.
                        for (int i = 0; i < ccontent.Children.Count; i++)
                        {
                            if (ccontent.Children[i].GetType() == typeof(TextBlock))
                            {
                                TextBlock tb = (TextBlock)ccontent.Children[i];

                                tb.FontSource = App.fsSimsun;
                                tb.FontFamily = new FontFamily("simsun");
                            }
                        }
                    }
                    _cvsFace0 = ccontent;

                    // 初始化控件
                    InitCardContent();
                }
            }
        }

        /// <summary>
        /// The back face is only stored, not shown; InitCardContent adds it once a flip sets Face
        /// to false. Unlike the front, its fonts are left unchanged.
        /// </summary>
        private void XAML_BackReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null && (string)e.UserState == _cardId)
            {
                Stream sm = e.Result;
                if (sm.Length > 0)
                {
                    StreamReader sr = new StreamReader(sm);
                    Canvas ccontent = (Canvas)XamlReader.Load(sr.ReadToEnd());
                    sr.Close();

                    _cvsFace1 = ccontent;
                }
            }
        }

        /// <summary>
        /// Reads the reply as XML, remembering the latest element name and assigning text found
        /// under id and tf. For example
        /// &lt;card&gt;&lt;id&gt;12&lt;/id&gt;&lt;tf&gt;1&lt;/tf&gt;&lt;/card&gt; yields id "12"
        /// and two-face "1", then requests /books/cards/12.xaml and 12_.xaml from HttpUrl.
        /// </summary>
        private void CardInfo_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // Only the answer to the latest Create is used; an earlier one arriving late is dropped.
            if (e.Error == null && sender == _wcInfo)
            {
                Stream sm = e.Result;
                if (sm.Length > 0)
                {
                    XmlReader Reader = XmlReader.Create(sm);
                    String curcolname = "";
                    while (Reader.Read())
                    {
                        switch (Reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // The node is an element.
                                curcolname = Reader.Name;
                                break;
                            case XmlNodeType.Text:
                                if (curcolname == "id")
                                    _cardId = Reader.Value;
                                else if (curcolname == "tf")
                                    _twoFace = Reader.Value;
                                break;
                        }
                    }
                    Reader.Close();
                }
                sm.Close();
                // With no id in the reply no face is requested, and the view keeps only its
                // buttons.
                if (_cardId.Length > 0)
                {
                    WebClient wc1 = new WebClient();
                    wc1.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_ReadCompleted);
                    // The card id passed as user state lets the completion handlers drop replies
                    // for a card that is no longer current.
                    wc1.OpenReadAsync(new Uri(App.HttpUrl + "/books/cards/" + _cardId + ".xaml"), _cardId);

                    if (_twoFace == "1")
                    {
                        WebClient wc2 = new WebClient();
                        wc2.OpenReadCompleted += new OpenReadCompletedEventHandler(XAML_BackReadCompleted);
                        wc2.OpenReadAsync(new Uri(App.HttpUrl + "/books/cards/" + _cardId + "_.xaml"), _cardId);
                    }
                }

                
            }
        }

        /// <summary>
        /// Clearing faces and id first means replies still pending for a previous card fail the id
        /// check and are dropped.
        /// </summary>
        public void Create(String strdata)
        {
            _cvsFace0 = null;
            _cvsFace1 = null;
            _cardId = "";
            _twoFace = "";

            WebClient wc = new WebClient();
            _wcInfo = wc;
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(CardInfo_ReadCompleted);
            // strdata goes into the query as is. The request is asynchronous, so the view built
            // just below first shows only the return and next buttons.
            wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId
                + "&func=card"
                + "&data=" + strdata));

            // 初始化控件
            InitCardContent();
            
        }

        private void LCC_Loaded(object sender, RoutedEventArgs e)
        {

        }


    }
}
