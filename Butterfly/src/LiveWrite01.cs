/*
 * Runs a character-writing practice screen fed by HTTP requests. When loaded, it asks the server
 * for a page of characters. Chars_ReadCompleted stores the page number and character string, and
 * ViewQuestion spreads them over the Canvas cells in cvsCharContain. Clicking a cell marks it red
 * and requests its stroke data, which Strok_ReadCompleted passes to the StrokCtrl tracing area
 * along with an optional example word. The two sound buttons fetch MP3 files for the selected
 * character or its word from a local path keyed by the character's hex code, and keep each stream
 * for replay until another character is chosen; the prev and next buttons request neighbouring
 * pages.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml;
using SLSolrerexControls;
using System.IO;

namespace Butterfly
{
    /// <summary>
    /// 看词语：书写检测
    /// </summary>
    public partial class LiveWrite01 : UserControl
    {
        #region 事件定义
        /// <summary>
        /// Raised by OnExitTest2, forwarding the original sender and mouse arguments.
        /// </summary>
        public event EventHandler Test_Close;
        #endregion

        #region 变量定义
        // 描红缩放动画
        private IEasingFunction AnimationFunction;

        // 计时器
        private DispatcherTimer dispTimer;

        // 描红区
        private StrokCtrl strokctrl;

        // 汉字
        private string strChars;
        /// <summary>
        /// Page number string from the server's pg attribute; it stays empty until the first reply,
        /// and BTN_Click does nothing while it is not an integer.
        /// </summary>
        private string strPageNum;

        // 当前选定汉字
        private static BitmapImage imgCharBG = null;
        /// <summary>
        /// TextBlock of the selected cell, or null before any click.
        /// </summary>
        private TextBlock tbCurChar;

        // 音乐播放
        private MediaElement eleMedia;
        /// <summary>
        /// Cached MP3 streams for the selected character and its word. Null means the next sound
        /// click downloads afresh; both are reset whenever a cell with text is selected.
        /// </summary>
        private Stream sndStream;
        private Stream sndStreamWord;
        #endregion

        public LiveWrite01()
        {
            if (imgCharBG == null)
                imgCharBG = new BitmapImage(new Uri(App.LocalUrl + "/books/sbg.png"));

            InitializeComponent();

            strokctrl = new StrokCtrl();

            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 125);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            strPageNum = "";
            strChars = "";
            tbCurChar = null;
            // Character and word sounds share this one MediaElement, so playing one replaces the
            // other's source.
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            sndStream = null;
            sndStreamWord = null;
        }

        #region 事件响应
        /// <summary>
        /// 计时器响应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DispatchMessage(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// 退出子页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnExitTest2(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (null != Test_Close)
            {
                Test_Close(sender, e);
            }
        }
        #endregion

        #region XML数据读取
        /// <summary>
        /// 读取静态描红数据完毕
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Strok_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // Failed downloads are dropped silently, leaving the previous strokes and labels in
            // place.
            if (e.Error == null)
            {
                // The reply is applied to the cell selected when it arrives, which may differ from
                // the one that started the request.
                if (null != tbCurChar && tbCurChar.Text.Length > 0)
                {
                    XmlReader reader = XmlReader.Create(e.Result);
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Only the xml element's attributes are used: w1 is the example word
                            // and strok the stroke data, and a missing attribute stays an empty
                            // string.
                            if (reader.Name == "xml")
                            {
                                bool bAttr = reader.MoveToFirstAttribute();
                                string strW1 = "";
                                string strStrok = "";
                                while (bAttr)
                                {
                                    if (reader.Name == "w1")
                                    {
                                        strW1 = reader.Value;
                                    }
                                    else if (reader.Name == "strok")
                                    {
                                        strStrok = reader.Value;
                                    }
                                    bAttr = reader.MoveToNextAttribute();
                                }
                                // With no example word, both the word label and its sound button
                                // are hidden.
                                if (strW1.Length > 0)
                                {
                                    tbSndWord.Visibility = Visibility.Visible;
                                    sndWord.Visibility = Visibility.Visible;
                                    tbSndWord.Text = strW1;
                                }
                                else
                                {
                                    tbSndWord.Visibility = Visibility.Collapsed;
                                    sndWord.Visibility = Visibility.Collapsed;
                                }
                                tbSndChar.Text = tbCurChar.Text;

                                // Strokes are built from the first character of the cell text
                                // only.
                                strokctrl.CreateStrock(tbCurChar.Text[0], strStrok);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 读取识字列表完毕
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Chars_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                Stream xmlStream = e.Result;
                // An empty body skips parsing but still redraws with the previous page number and
                // characters.
                if (xmlStream.Length > 0)
                {
                    XmlReader reader = XmlReader.Create(xmlStream);
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (reader.Name == "xml")
                                {
                                    bool bAttr = reader.MoveToFirstAttribute();
                                    while (bAttr)
                                    {
                                        if (reader.Name == "pg")
                                        {
                                            strPageNum = reader.Value;
                                            // Stops scanning attributes once pg is found.
                                            break;
                                        }
                                        bAttr = reader.MoveToNextAttribute();
                                    }
                                }
                                break;
                            case XmlNodeType.Text:
                                // Every text node overwrites strChars, so the last one in the
                                // reply wins.
                                strChars = reader.Value;
                                break;
                        }
                    }
                }

                // 显示内容
                ViewQuestion();
            }
        }
        #endregion

        /// <summary>
        /// 显示当前问题
        /// </summary>
        private void ViewQuestion()
        {
            // The server's page number is zero-based and shown one-based; for example, pg="0"
            // displays as 1.
            if (App.IsInt(strPageNum))
                tbPageNum.Text = (Convert.ToInt32(strPageNum) + 1).ToString();

            // strChars starts empty, so a first reply with no characters collapses every cell.
            int len = strChars.Length;

            int nCount = cvsCharContain.Children.Count;
            for (int i = 0; i < nCount; i++)
            {
                // i counts all children, so a non-Canvas child also uses up a position in
                // strChars.
                if (cvsCharContain.Children[i].GetType() == typeof(Canvas))
                {
                    Canvas chmain = (Canvas)cvsCharContain.Children[i];
                    // For example, strChars "一二" over four Canvas cells shows 一 and 二 in cells 0
                    // and 1 and collapses cells 2 and 3.
                    if (i < len)
                    {
                        chmain.Visibility = Visibility.Visible;
                        if (chmain.Children.Count > 0)
                        {
                            if (chmain.Children[0].GetType() == typeof(TextBlock))
                            {
                                TextBlock tbMain = (TextBlock)chmain.Children[0];
                                tbMain.Text = strChars.Substring(i, 1);
                                // A selected cell refilled by a new page loses its red mark but
                                // stays the current selection.
                                if (null != tbCurChar && tbCurChar.Equals(tbMain))
                                {  // 原选择，改成黑色显示
                                    tbCurChar.Foreground = new SolidColorBrush(Colors.Black);
                                }
                            }
                        }
                    }
                    else
                    {
                        chmain.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// 开始缩放处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Strok_ScaleStart(object sender, RoutedEventArgs e)
        {
            // Zoom works only when the canvas's RenderTransform is a ScaleTransform; otherwise the
            // request is ignored.
            if (null == strockCanvas.RenderTransform)
                return;

            if (strockCanvas.RenderTransform.GetType() != typeof(ScaleTransform))
                return;

            // The sender must be the TextBlock whose text names the action.
            if (sender.GetType() != typeof(TextBlock))
                return;

            TextBlock tbMain = (TextBlock)sender;

            // 指向缩放集合
            ScaleTransform scaleTransform = (ScaleTransform)strockCanvas.RenderTransform;
            // Scaling about (180, 0) keeps that point of the top edge fixed, so the enlarged
            // strokes grow downward and out to both sides.
            scaleTransform.CenterX = 180;
            scaleTransform.CenterY = 0;

            Storyboard storyboard = new Storyboard();

            DoubleAnimation daXH = new DoubleAnimation() //缩放动画的持续时间
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(1.0)
            };

            System.Windows.Media.Animation.Storyboard.SetTarget(daXH, scaleTransform);//对象

            System.Windows.Media.Animation.Storyboard.SetTargetProperty(daXH, new PropertyPath(ScaleTransform.ScaleXProperty));//属性 

            DoubleAnimation daYH = new DoubleAnimation() //缩放动画的持续时间
            {
                EasingFunction = AnimationFunction,
                Duration = TimeSpan.FromSeconds(1.0)
            };

            System.Windows.Media.Animation.Storyboard.SetTarget(daYH, scaleTransform);//对象

            System.Windows.Media.Animation.Storyboard.SetTargetProperty(daYH, new PropertyPath(ScaleTransform.ScaleYProperty));//属性 

            // 放大 scales from 1 to 2 and 缩小 from 2 to 1 over one second. Because From is set, the
            // animation restarts at that scale even if an earlier zoom is still running.
            if (tbMain.Text == "放大")
            {
                daYH.From = 1.0; daYH.To = 2.0;
                daXH.From = 1.0; daXH.To = 2.0;
            }
            else if (tbMain.Text == "缩小")
            {
                daYH.From = 2.0; daYH.To = 1.0;
                daXH.From = 2.0; daXH.To = 1.0;
            }

            storyboard.Children.Add(daXH);
            storyboard.Children.Add(daYH);

            storyboard.Begin();
        }

        #region 界面事件

        /// <summary>
        /// 窗体加载完毕
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LiveWrite01_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.fsSimsun != null)
            { // 不支持微软雅黑字体
                tbSndChar.FontSource = App.fsSimsun;
                tbSndChar.FontFamily = new FontFamily("simsun");
                tbSndWord.FontSource = App.fsSimsun;
                tbSndWord.FontFamily = new FontFamily("simsun");
            }

            WebClient wcClient = new WebClient();
            wcClient.OpenReadCompleted += new OpenReadCompletedEventHandler(Chars_ReadCompleted);
            // On first load strPageNum is still empty, so the request ends in data=write with no
            // page number, and the reply supplies pg.
            string szUri = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=literacy&data=write" + strPageNum;
            wcClient.OpenReadAsync(new Uri(App.HttpUrl + szUri));

            // 设置字体
            int nCount = cvsCharContain.Children.Count;
            for (int i = 0; i < nCount; i++)
            {
                if (cvsCharContain.Children[i].GetType() == typeof(Canvas))
                {
                    Canvas chmain = (Canvas)cvsCharContain.Children[i];
                    // Each cell gets its own ImageBrush, but all of them share the one static
                    // image.
                    chmain.Background = new ImageBrush() { ImageSource = imgCharBG };
                    if (chmain.Children.Count > 0)
                    {
                        if (chmain.Children[0].GetType() == typeof(TextBlock))
                        {
                            TextBlock tbMain = (TextBlock)chmain.Children[0];
                            if (App.fsSimsun != null)
                                tbMain.FontSource = App.fsSimsun;
                            tbMain.FontFamily = new FontFamily("Simsun");
                        }
                    }
                }
            }

            // Attaches the tracing control to strockCanvas and routes its zoom requests to
            // Strok_ScaleStart.
            strockCanvas.Children.Add(strokctrl);
            strokctrl.Strok_ScaleStart += Strok_ScaleStart;
        }

        /// <summary>
        /// 鼠标在字体上
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Char_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 判断点内容
            int nCount = cvsCharContain.Children.Count;
            for (int j = 0; j < nCount; j++)
            {
                if (cvsCharContain.Children[j].GetType() == typeof(Canvas))
                {
                    Canvas chmain = (Canvas)cvsCharContain.Children[j];
                    if (chmain.Children.Count > 0)
                    {
                        if (chmain.Children[0].GetType() == typeof(TextBlock))
                        {
                            TextBlock tbMain = (TextBlock)chmain.Children[0];
                            // Identifies the clicked cell by reference and stops at the first
                            // match.
                            if (tbMain.Equals(sender))
                            {
                                // The previous selection goes back to black before the new one
                                // turns red.
                                if (null != tbCurChar)
                                    tbCurChar.Foreground = new SolidColorBrush(Colors.Black);

                                tbCurChar = tbMain;
                                tbMain.Foreground = new SolidColorBrush(Colors.Red);

                                // An empty cell is highlighted but sends no request and leaves the
                                // cached sounds as they were.
                                if (tbMain.Text.Length > 0)
                                {
                                    // 显示选中的汉字
                                    WebClient wcSTROK = new WebClient();
                                    wcSTROK.OpenReadCompleted += new OpenReadCompletedEventHandler(Strok_ReadCompleted);
                                    // The character is sent as its decimal UTF-16 code; for
                                    // example, 一 (U+4E00) is sent as data=19968.
                                    string szSTROK = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=strok&data=" + Convert.ToInt32(tbMain.Text[0]);
                                    // Dropping the cached streams makes the sound buttons fetch
                                    // recordings for the new character.
                                    sndStream = null;
                                    sndStreamWord = null;
                                    wcSTROK.OpenReadAsync(new Uri(App.HttpUrl + szSTROK));
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 前后页点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BTN_Click(object sender, RoutedEventArgs e)
        {
            // Until a reply has supplied a numeric pg, both buttons do nothing.
            if (!App.IsInt(strPageNum))
                return;

            int page = Convert.ToInt32(strPageNum);
            // Prev on page 0 leaves page at 0 and requests the same page again.
            if (sender.Equals(btnPrev) && page > 0)
            {
                if (--page < 0) return;
            }
            else if (sender.Equals(btnNext))
            {
                // Without a user id, Next shows a trial-version message and requests nothing,
                // while Prev still works.
                if (App.UserId.Length == 0)
                {
                    MessageBox.Show("您目前使用的为测试版，只能访问一页！");
                    return;
                }
                // strPageNum is not changed here. It updates only when the reply's pg arrives, so
                // a quick second click still starts from the old number.
                page++;
            }

            WebClient wcClient = new WebClient();
            wcClient.OpenReadCompleted += new OpenReadCompletedEventHandler(Chars_ReadCompleted);
            string szUri = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=literacy&data=write" + page;
            wcClient.OpenReadAsync(new Uri(App.HttpUrl + szUri));
        }

        /// <summary>
        /// 发音完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Snd_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        { // 采用外存播放
            if (e.Error == null)
            {
                // Kept in sndStream so later clicks on the sound button replay it without
                // downloading again.
                sndStream = e.Result;
                eleMedia.SetSource(sndStream);
                eleMedia.Play();
            }
        }

        /// <summary>
        /// 发音
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Sound_Play(object sender, MouseButtonEventArgs e)
        { // 采用外存播放
            if (null != sndStream)
            {
                eleMedia.SetSource(sndStream);
                eleMedia.Play();
            }
            else if (null != tbCurChar && tbCurChar.Text.Length > 0)
            {
                WebClient wcSND = new WebClient();
                wcSND.OpenReadCompleted += new OpenReadCompletedEventHandler(Snd_ReadCompleted);
                // The folder name is the character code in lowercase hex; for example, 一 (19968)
                // gives /books/CC/4e00/xchar.wav.mp3 under App.LocalUrl.
                string szSND = "/books/CC/" + Convert.ToString((int)tbCurChar.Text[0], 16) + "/xchar.wav.mp3";
                wcSND.OpenReadAsync(new Uri(App.LocalUrl + szSND));
            }
        }

        /// <summary>
        /// 发音完成
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SndWord_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        { // 采用外存播放
            if (e.Error == null)
            {
                sndStreamWord = e.Result;
                eleMedia.SetSource(sndStreamWord);
                eleMedia.Play();
            }
        }

        /// <summary>
        /// 发音
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Word_Play(object sender, MouseButtonEventArgs e)
        { // 采用外存播放
            // Replays the cached word recording if there is one; otherwise it downloads w1.wav.mp3
            // from the same per-character folder as the character sound.
            if (null != sndStreamWord)
            {
                eleMedia.SetSource(sndStreamWord);
                eleMedia.Play();
            }
            else if (null != tbCurChar && tbCurChar.Text.Length > 0)
            {
                WebClient wcSND = new WebClient();
                wcSND.OpenReadCompleted += new OpenReadCompletedEventHandler(SndWord_ReadCompleted);
                string szSND = "/books/CC/" + Convert.ToString((int)tbCurChar.Text[0], 16) + "/w1.wav.mp3";
                wcSND.OpenReadAsync(new Uri(App.LocalUrl + szSND));
            }
        }
        #endregion
    }
}
