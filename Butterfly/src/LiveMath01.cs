/*
 * A counting quiz that shows a scattered set of pictures and asks the user to tap the number that
 * matches how many there are. When the control loads it picks a theme and starts dispTimer, which
 * after 2 s calls Click_Restart to request a number list from the server. Math01_ReadCompleted
 * parses the reply, draws every number as a tappable button and starts dispTimer2, which one
 * second later calls ViewQuestion to fly in arrNum[nCurNum] pictures. Answer_MouseLeftButtonDown
 * checks the tapped number against the picture count, places a star on the first tap of each
 * question, and then either moves to the next question or reports pass or fail and shows the
 * score. nCurNum, nRightCount and the star canvas carry the round's state between these handlers.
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
using System.Collections.Generic;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.IO;
using System.Windows.Threading;

namespace Butterfly
{
    public partial class LiveMath01 : UserControl
    {
        public event EventHandler Test_Close;
        /// <summary>
        /// A single ease-out curve shared by every picture's fly-in animation.
        /// </summary>
        IEasingFunction AnimationFunction;
        /// <summary>
        /// Each timer stops itself on its first tick, so it acts as a one-shot delay for every
        /// Start: two seconds before fetching a round, one second before showing a question.
        /// </summary>
        DispatcherTimer dispTimer;
        DispatcherTimer dispTimer2;

        /// <summary>
        /// Each entry is both a question's picture count and the label of one answer button.
        /// </summary>
        List<int> arrNum;
        /// <summary>
        /// nCurNum is the index of the current question and stays -1 until a list has loaded.
        /// nRightCount counts questions answered correctly on the first tap.
        /// </summary>
        int nCurNum, nRightCount;
        BitmapImage imgObj, imgStar;
        MediaElement eleMedia;
        /// <summary>
        /// The spoken prompt. It stays null until its download completes and is replayed for every
        /// question.
        /// </summary>
        Stream streamQuery;
        // 构造函数
        public LiveMath01()
        {
            InitializeComponent();

            AnimationFunction = new CubicEase()
            {
                EasingMode = EasingMode.EaseOut
            };
            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 2, 0);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            dispTimer2 = new DispatcherTimer();
            dispTimer2.Interval = new TimeSpan(0, 0, 0, 1, 0);
            dispTimer2.Tick += new EventHandler(DispatchMessage2);

            arrNum = new List<int>();
            nCurNum = -1;
            nRightCount = 0;
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            streamQuery = null;

            LayoutRoot.Background = new ImageBrush{ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/math/bg_math01.jpg"))};
        }

        private void DispatchMessage(object sender, EventArgs e)
        {
            this.dispTimer.Stop();
            // Starting a round this way goes through the same path as the restart button.
            Click_Restart(this, null);
        }   

        private void DispatchMessage2(object sender, EventArgs e)
        {
            this.dispTimer2.Stop();
            ViewQuestion();
        }

        // 退出测试
        private void OnExitTest2(object sender, MouseButtonEventArgs e)
        {
            if (Test_Close != null)
                Test_Close(sender, e);
        }

        /// <summary>
        /// Rebuilds the number list from the server reply; only text inside "num" elements that
        /// App.IsInt accepts is kept. On a failed request the list stays empty and nothing starts.
        /// </summary>
        void Math01_ReadCompleted(object sender, OpenReadCompletedEventArgs e) 
        {
            arrNum.Clear();

            if (e.Error == null)
            {
                Stream strm = e.Result;
                // An empty reply skips parsing, so the list stays empty and no round starts.
                if (strm.Length > 0)
                {
                    XmlReader xr = XmlReader.Create(strm);
                    string strname = "";

                    while (xr.Read())
                    {
                        switch (xr.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Text is matched against the name of the most recent start
                                // element. For example, <num>3</num><num>5</num> gives [3, 5].
                                strname = xr.Name;
                                break;
                            case XmlNodeType.Text:
                                if (strname == "num")
                                {
                                    if (App.IsInt(xr.Value))
                                        arrNum.Add(Convert.ToInt32(xr.Value));
                                }

                                break;
                        }
                    }
                    xr.Close();
                }
                strm.Close();

                // 测试显示
                if (arrNum.Count > 0)
                {
                    nRightCount = 0;
                    // This resets the round: the score, the question index and the stars, after
                    // which the buttons are drawn and the first question follows one second later.
                    nCurNum = 0;
                    cvsStar.Children.Clear();
                    ViewAnswer();
                    dispTimer2.Start();
                }
            }
        }

        // 加载答案
        void ViewAnswer()
        {
            cvsNum.Children.Clear();
            for (int i = 0; i < arrNum.Count; i++)
            {
                // Buttons sit 37 pixels apart from x = 20 and alternate between top 4 and top 52.
                // For example, button 3 lands at left 131, top 52.
                int nLeft = 20 + i * 37;
                int nTop = 0;
                if (i % 2 == 0)
                    nTop = 4;
                else
                    nTop = 52;

                LiveMath01_Num obj = new LiveMath01_Num();
                obj.Text = arrNum[i].ToString();
                obj.FontSize = 32;
                obj.Foreground = new SolidColorBrush(Colors.Black);
                obj.Cursor = Cursors.Hand;
                obj.MouseLeftButtonDown += Answer_MouseLeftButtonDown;
                cvsNum.Children.Add(obj);
                Canvas.SetLeft(obj, nLeft);
                Canvas.SetTop(obj, nTop);
            }
        }

        // 加载问题语音
        void Query_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                streamQuery = e.Result;
            }
        }

        // 选择答案
        void Answer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignores taps from anything other than a number button.
            if (sender.GetType() == typeof(LiveMath01_Num))
            {
                LiveMath01_Num obj = (LiveMath01_Num)sender;
                Image imgNewStar = null;
                // Star count tracks questions seen: when it is not above nCurNum this is the first
                // tap on this question. Stars sit 32 pixels apart starting at x = 8.
                if (cvsStar.Children.Count <= nCurNum)
                {
                    imgNewStar = new Image();
                    imgNewStar.Source = imgStar;
                    cvsStar.Children.Add(imgNewStar);
                    // With one star already placed, the new star goes at x = 8 + 32 = 40.
                    Canvas.SetLeft(imgNewStar, 8 + 32 * (cvsStar.Children.Count - 1));
                }

                // The tapped number is right when it equals the number of pictures currently on
                // cvsObj.
                if (Convert.ToInt32(obj.Text) == cvsObj.Children.Count)
                {
                    // Only a correct first tap scores; later correct taps on the same question add
                    // nothing.
                    if (imgNewStar != null)
                        nRightCount ++;

                    // The round ends after index arrNum.Count - 2, so the last list entry is never
                    // asked.
                    if (nCurNum < arrNum.Count - 2)
                    {
                        // Hides every button showing the answered value, including duplicates, so
                        // a used number cannot be picked again.
                        for (int i = 0; i < cvsNum.Children.Count; i ++)
                        {
                            LiveMath01_Num item = (LiveMath01_Num)cvsNum.Children[i];
                            if (item.Text == obj.Text)
                                item.Visibility = Visibility.Collapsed;
                        }
                        nCurNum ++;
                        // The next question's pictures appear after the one-second delay.
                        dispTimer2.Start();
                    }
                    else
                    {
                        // 更新测试结果
                        if (nRightCount >= 9)
                        {
                            WebClient c2 = new WebClient(); 
                            // The result is sent without a completion handler, so the reply is not
                            // read.
                            c2.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=math01_ok")); 
                        }
                        else
                        {
                            WebClient c2 = new WebClient(); 
                            c2.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=math01_fail")); 
                        }

                        // Removing the buttons ends input until a restart draws them again.
                        cvsNum.Children.Clear();
                        tbResult.Text = nRightCount * 10 + "分";
                        cvsWin.Visibility = Visibility.Visible;
                    }

                    // 播放正确音频
                    if (App.StreamRight != null)
                    {
                        // Stopping before SetSource makes the new sound start from the beginning
                        // even if another is still playing.
                        eleMedia.Stop();
                        eleMedia.SetSource(App.StreamRight);
                        eleMedia.Play();
                    }
                }
                else
                {
                    // A wrong first answer lifts that question's star out of view at -32, leaving
                    // the slot used but unseen.
                    if (imgNewStar != null)
                        Canvas.SetTop(imgNewStar, -32);

                    // 播放错误音频
                    if (App.StreamWrong != null)
                    {
                        eleMedia.Stop();
                        eleMedia.SetSource(App.StreamWrong);
                        eleMedia.Play();
                    }
                }
            }
        }

        // 加载问题
        void ViewQuestion()
        {
            cvsObj.Children.Clear();
            // The guard covers both the state before any list has loaded and an index past the end
            // of the list.
            if (nCurNum < 0 || nCurNum >= arrNum.Count)
                return;

            if (streamQuery != null)
            {
                eleMedia.Stop();
                // If the prompt download has not finished yet, the question is shown without
                // sound.
                eleMedia.SetSource(streamQuery);
                eleMedia.Play();
            }

            List<Rect> arrRect = new List<Rect>();
            Random rt = new Random();
            Storyboard sb = new Storyboard();

            // 显示测试题
            for (int i = 0; i < arrNum[nCurNum]; i ++)
            {
                int nleft = 0, ntop = 0, ntemp = 0;
                // Up to 19 tries to find a spot whose corners fall inside no placed box. If all
                // fail, the last random spot is used anyway, so pictures may overlap when there
                // are many.
                while((++ntemp) < 20)
                {
                    // Each picture is a 40 × 40 box with its left edge at 0–379 and its top at
                    // 0–209.
                    nleft = rt.Next() % 380;
                    ntop = rt.Next() % 210;
                    bool binsert = false;
                    Rect r = new Rect(nleft, ntop, 40, 40);
                    for(int j = 0; j < arrRect.Count; j ++)
                    {
                        // Only the four corners of the new box are tested against each placed box.
                        if(arrRect[j].Contains(new Point(r.Left, r.Top)) || 
                            arrRect[j].Contains(new Point(r.Left+ r.Width, r.Top)) || 
                            arrRect[j].Contains(new Point(r.Left, r.Top+ r.Height)) || 
                            arrRect[j].Contains(new Point(r.Left+ r.Width, r.Top+ r.Height)))
                        {
                            binsert = true;
                            break;
                        }
                    }
                    if(!binsert)
                    {
                        break;
                    }
                }

                // The box is recorded even when no free spot was found, so later pictures avoid it
                // as well.
                arrRect.Add(new Rect(nleft, ntop, 40, 40));
                Image obj = new Image();
                TranslateTransform tf = new TranslateTransform();
                obj.RenderTransform = tf;
                // Starts 450 pixels to the right and eases to 0, the picture's own spot.
                tf.X = 450;

                obj.Source = imgObj;
                cvsObj.Children.Add(obj);
                Canvas.SetLeft(obj, nleft);
                Canvas.SetTop(obj, ntop);

                DoubleAnimation da = new DoubleAnimation() 
                {
                    EasingFunction = AnimationFunction,
                    Duration = TimeSpan.FromSeconds(1 + rt.Next() % 4 * 0.3)
                };

                Storyboard.SetTarget(da, tf);
                Storyboard.SetTargetProperty(da, new PropertyPath(TranslateTransform.XProperty));
                da.To = 0;
                sb.Children.Add(da);
            }
            // One storyboard starts every picture's fly-in together.
            sb.Begin();
        }

        /// <summary>
        /// Picks one of five themes (1 to 5); the picture, its spoken prompt and the role image all
        /// share the same number. The first round is fetched two seconds later by dispTimer.
        /// </summary>
        private void LiveMath01_Loaded(object sender, RoutedEventArgs e)
        {
            Random rt = new Random();
            // Gives a theme from 1 to 5, used to build the picture, prompt and role file names.
            int nTheme = rt.Next() % 5 + 1;
            imgStar = new BitmapImage(new Uri(App.LocalUrl + "/books/star.png"));
            imgObj = new BitmapImage(new Uri(App.LocalUrl + "/books/math/obj0" + nTheme.ToString() + ".png"));

            WebClient wc2 = new WebClient();
            // The prompt is fetched asynchronously, and Query_DownLoadCompleted stores it only
            // when there is no error.
            wc2.OpenReadCompleted += new OpenReadCompletedEventHandler(Query_DownLoadCompleted);
            string sUrl = App.LocalUrl + "/books/math/obj0" + nTheme.ToString() + ".mp3";
            wc2.OpenReadAsync(new Uri(sUrl));
            imgRole.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/math/role0" + nTheme.ToString() + ".png"));

            dispTimer.Start();
        }

        // 再次测试
        private void Click_Restart(object sender, RoutedEventArgs e)
        {
            // Hides the result panel and asks for a fresh list; the new round begins only when
            // Math01_ReadCompleted receives it.
            cvsWin.Visibility = Visibility.Collapsed;

            WebClient c = new WebClient(); 
            c.OpenReadCompleted += new OpenReadCompletedEventHandler(Math01_ReadCompleted); 
            c.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=math01")); 
        }

        // 退出
        private void Click_Exit(object sender, RoutedEventArgs e)
        {
            // Behaves the same as OnExitTest2, but for a routed click.
            if (Test_Close != null)
                Test_Close(sender, e);
        }
    }
}
