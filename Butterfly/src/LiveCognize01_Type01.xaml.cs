/*
 * Runs a picture recognition quiz: a row of image tiles in cvsImageContain scrolls left one unit
 * per 25 ms tick and wraps around, and a spoken question asks for one of them. The item id list
 * comes from a server as XML; ViewQuestion fills the tiles and picks the question at random, and
 * DownLoadQuestSnd fetches its audio, which the tick plays once the download lands. A click is
 * scored: a right answer fades straight out, and a wrong one first enlarges the correct tile.
 * ViewRightItem_Completed02 then recycles that tile with the next id, or shows and posts the score
 * once the ids are used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Windows.Threading;
using System.Xml;

namespace Butterfly
{
    public partial class LiveCognize01_Type01 : UserControl
    {
        /// <summary>
        /// Shared by every storyboard below; with EaseIn, motion starts slowly and speeds up toward
        /// the end of each 2 s animation.
        /// </summary>
        private IEasingFunction AnimationFunction;
        /// <summary>
        /// Drives both the scrolling and the deferred start of question audio; it is stopped while
        /// an answer is being animated.
        /// </summary>
        private DispatcherTimer dispTimer;
        /// <summary>
        /// ArrId is used as a queue: ids are read from index 0 and removed as tiles are filled, and
        /// an empty ArrId after a round ends the test.
        /// </summary>
        private List<string> ArrName, ArrId;//资源源
        /// <summary>
        /// Compared as a string with each tile Image's Tag, and parsed as an integer in
        /// meObj_PlayEnded, so it must hold digits when that handler runs.
        /// </summary>
        private string strCurId;//当前题目id
        /// <summary>
        /// Stays null until the asynchronous download completes; the tick waits for it to become
        /// non-null before playing.
        /// </summary>
        private Stream QuestStream;//题目语音流
        /// <summary>
        /// Like ErrorStream, cached after the first successful download and reused on later
        /// answers.
        /// </summary>
        private Stream RightStream;//正确播报语音流
        private Stream ErrorStream;//错误播报语音流
        /// <summary>
        /// eleMedia plays the right/wrong feedback, while meObj plays the question audio and,
        /// through MediaEnded, starts a follow-up clip.
        /// </summary>
        private MediaElement eleMedia;
        private MediaElement meObj;
        /// <summary>
        /// Appended to the item-list and score queries; the value "03" also greys the tile
        /// backgrounds on load.
        /// </summary>
        private string strSort;
        /// <summary>
        /// Set while the pointer is over a tile; it pauses only the scrolling, because the tick
        /// checks it after handling question audio.
        /// </summary>
        private bool bTimeStop;
        /// <summary>
        /// nItemSum counts answered clicks and nItemRight counts correct ones; the score is
        /// nItemRight * 100 / nItemSum.
        /// </summary>
        private int nItemSum, nItemRight;
        /// <summary>
        /// bdRight is the tile holding the answer for the current round, and bdRightX is its X at
        /// click time, used to choose which tiles slide left to close its gap.
        /// </summary>
        private Border bdRight;
        private double bdRightX;
        private Storyboard sbReveal;//错误作答时正确图块的放大动画
        /// <summary>
        /// Blocks clicks and hover highlighting while an answer animates; it is cleared on each
        /// click and set again when the next question is ready.
        /// </summary>
        private bool bEnable;
        /// <summary>
        /// Set by OnBeforeClose so that a storyboard finishing after exit does not start another
        /// round.
        /// </summary>
        private bool bClosed;//界面已退出
        /// <summary>
        /// A request flag: whoever wants the question spoken sets it, and the tick consumes it once
        /// QuestStream is ready.
        /// </summary>
        private bool bQuerySnd;
        /// <summary>
        /// Static, so the chosen mode survives when the control is recreated.
        /// </summary>
        private static Boolean bQueryType = false;//true-关闭问音；false-正常启用
        private System.EventHandler mExitCommand;/// The EventHandler for Exit_Command
        /// <summary>
        /// Static, so the background image is created once and shared by every instance.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage s_imgLCBk = null;
        /// <summary>
        /// Raised by Click_Exit; the synchronized accessors serialize adding and removing handlers.
        /// </summary>
        public event System.EventHandler Exit_Command
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.mExitCommand += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.mExitCommand -= value;
            }
        }


        /// <summary>
        /// sort selects the data set requested from the server, for example "03" sends
        /// data=cognize03.
        /// </summary>
        public LiveCognize01_Type01(string sort)
        {
            strSort = sort;
            InitializeComponent();
            this.AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseIn };

            dispTimer = new DispatcherTimer();
            // One unit per tick gives a nominal scroll speed of 40 units per second.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 25);// 每 25ms 发送一次消息
            dispTimer.Tick += new EventHandler(DispatchMessage);

            ArrName = new List<string>(); ArrId = new List<string>();
            bTimeStop = false;
            strCurId = "";
            QuestStream = null;
            ErrorStream = null;
            RightStream = null;

            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8; eleMedia.Visibility = Visibility.Collapsed;

            meObj = new MediaElement();
            // meObj is added to LayoutRoot, and its end event chains to the follow-up clip in
            // meObj_PlayEnded.
            meObj.Volume = 0.8; meObj.Visibility = Visibility.Collapsed; meObj.MediaEnded += new RoutedEventHandler(meObj_PlayEnded); LayoutRoot.Children.Add(meObj);
            nItemSum = 0; nItemRight = 0;
            bdRight = null;
            bEnable = true;
            bClosed = false;
            bQuerySnd = false;
            // Only the first instance builds the image; later ones reuse the static copy.
            if (s_imgLCBk == null) s_imgLCBk = new System.Windows.Media.Imaging.BitmapImage(new Uri(App.LocalUrl + "/books/cognize/bg_cognize01.jpg"));
            mExitCommand = null;
        }
        #region 动画处理
        /// <summary>
        /// Each tick first services a pending question-audio request, then scrolls the tiles unless
        /// the pointer is over one.
        /// </summary>
        private void DispatchMessage(object sender, EventArgs e)
        {
            if (bQuerySnd)
            {
                if (QuestStream != null)
                {
                    // The flag is cleared before playing so one request plays once; while the
                    // stream is still null the flag stays set and the check repeats on every tick.
                    bQuerySnd = false;
                    // In the true mode the question audio plays directly on meObj; otherwise
                    // meQuery plays first, and Query_Step1_Ended is the handler that then hands
                    // QuestStream to meObj.
                    if (bQueryType)
                    {
                        meObj.Stop(); meObj.SetSource(QuestStream); meObj.Play();
                    }
                    else
                    {
                        meQuery.Stop(); meQuery.Play();
                    }
                }
            }
            if (bTimeStop) return;//鼠标停在某图块上，停止移动

            // The casts assume every child is a Border whose RenderTransform is a
            // TranslateTransform; any other child would throw here.
            int nSum = cvsImageContain.Children.Count;
            for (int i = 0; i < nSum; i++)
            {
                Border bdItem = (Border)cvsImageContain.Children[i];
                TranslateTransform tr = (TranslateTransform)bdItem.RenderTransform;
                // Wrap-around: a tile that reaches X -100 jumps to 499 on that tick instead of
                // moving, and on the next tick continues from 498.
                if (tr.X <= -100)
                {
                    tr.X = 499;
                    continue;
                }
                tr.X -= 1;
            }

        }
        #endregion
        #region 获取资源列表，并接收资源流
        /// <summary>
        /// Handles both the item-list response and the reply to the score post, so any items the
        /// server returns refill the tiles. On error, both lists stay cleared and no question is
        /// shown.
        /// </summary>
        private void Cognize01_Type01_ReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            ArrName.Clear(); ArrId.Clear();
            if (e.Error == null)
            {
                Stream responseStream = e.Result;
                if (responseStream.Length > 0)
                {
                    XmlReader reader = XmlReader.Create(responseStream);
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case System.Xml.XmlNodeType.Element:
                                if (reader.Name == "item")
                                {
                                    string nm = ""; string id = "";
                                    Boolean bAttr = reader.MoveToFirstAttribute();
                                    while (bAttr)
                                    {
                                        if (reader.Name == "nm")
                                        {
                                            nm = reader.Value;
                                        }
                                        else if (reader.Name == "id")
                                        {
                                            id = reader.Value;
                                        }
                                        bAttr = reader.MoveToNextAttribute();
                                    }
                                    // An item element missing either attribute, or with an empty
                                    // one, is skipped.
                                    if (nm.Length > 0 && id.Length > 0)
                                    {
                                        ArrName.Add(nm);
                                        ArrId.Add(id);
                                    }
                                }
                                break;
                            case System.Xml.XmlNodeType.Text:
                                break;
                        }
                    }
                    reader.Close();
                }
                // Called even for an empty response; ViewQuestion then returns early because ArrId
                // is empty.
                ViewQuestion();
                responseStream.Close();
            }


        }
        #endregion
        /// <summary>
        /// Fills the first min(tiles, ids) tiles with the next ids, popping each from ArrId, and
        /// makes the tile at a random index the question. For example, with 5 tiles and 12 ids,
        /// nSum is 5, an IndexN of 3 makes the fourth tile's id strCurId, and 7 ids remain for
        /// recycling.
        /// </summary>
        private void ViewQuestion()
        {
            // Counters reset here, so a restart or a refill from the server starts a fresh score.
            nItemSum = 0; nItemRight = 0;
            int nSum = Math.Min(cvsImageContain.Children.Count, ArrId.Count);
            if (nSum <= 0) return;
            // Random.Next() is never negative, so IndexN lies in 0..nSum-1.
            int IndexN = new Random().Next() % nSum;
            for (int i = 0; i < nSum; i++)
            {
                if (cvsImageContain.Children[i].GetType() == typeof(Border))
                {
                    Border bdItem = (Border)cvsImageContain.Children[i];
                    if (bdItem.Child.GetType() == typeof(Image))
                    {
                        Image imgItem = (Image)bdItem.Child;
                        imgItem.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/cognize/" + ArrId[0] + ".jpg"));
                        imgItem.Tag = ArrId[0];
                        if (IndexN == i) strCurId = ArrId[0];
                        ArrId.RemoveAt(0);
                    }
                }
            }
            // The download starts before the flag is set; the tick plays the audio once
            // Quest_Snd_ReadCompleted stores the stream.
            DownLoadQuestSnd();
            bQuerySnd = true;
        }
        #region 获取题目资源服务器获取题目流
        private void DownLoadQuestSnd()
        {
            // Skipped when no question id is set, which leaves any earlier stream in place.
            if (strCurId.Length > 0)
            {
                // Cleared first so a pending play request cannot replay the previous question's
                // audio while the new one loads.
                QuestStream = null;
                WebClient clt = new WebClient();
                clt.OpenReadCompleted += new System.Net.OpenReadCompletedEventHandler(Quest_Snd_ReadCompleted);
                string strQuery = "/books/cognize/" + strCurId + ".mp3";
                clt.OpenReadAsync(new Uri(App.LocalUrl + strQuery));
            }
        }
        /// <summary>
        /// On error QuestStream stays null, so a pending bQuerySnd stays set and nothing plays.
        /// </summary>
        private void Quest_Snd_ReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                QuestStream = e.Result;
            }
        }
        #endregion

        /// <summary>
        /// Starts scrolling and enables clicks, then requests the item list; the response goes to
        /// Cognize01_Type01_ReadCompleted. Click_Restart also calls this.
        /// </summary>
        private void TestStart()
        {
            dispTimer.Start();
            bEnable = true;
            WebClient clt = new WebClient();
            clt.OpenReadCompleted += new System.Net.OpenReadCompletedEventHandler(Cognize01_Type01_ReadCompleted);
            string strQuery = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=cognize&data=cognize" + strSort;
            clt.OpenReadAsync(new Uri(App.HttpUrl + strQuery));
        }
        private void LiveCognize01_Type01_Loaded(object sender, RoutedEventArgs e)
        {
            LayoutRoot.Background = new ImageBrush { ImageSource = s_imgLCBk  };
            // Shows the static mode, which may have been changed by an earlier instance.
            ctlQType.IsChecked = bQueryType;
            TestStart();
            if (strSort == "03")
            {
                SolidColorBrush brush = new SolidColorBrush(Colors.LightGray);
                for (int i = 0; i < cvsImageContain.Children.Count; i++)
                {
                    Border bd = (Border)cvsImageContain.Children[i];
                    if (bd != null) bd.Background = brush;
                }
            }
        }
        #region 播放语音

        /// <summary>
        /// First-play path: the stream is cached and played as soon as it arrives; PlayRightSnd
        /// reuses it on later calls.
        /// </summary>
        private void Right_Snd_ReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                RightStream = e.Result;
                eleMedia.SetSource(RightStream); eleMedia.Play();
            }
        }
        /// <summary>
        /// Plays the cached stream if one exists, otherwise downloads it and plays it on
        /// completion.
        /// </summary>
        private void PlayRightSnd()
        {
            if (RightStream != null)
            {
                eleMedia.SetSource(RightStream); eleMedia.Play();
            }
            else
            {
                WebClient clt = new WebClient();
                clt.OpenReadCompleted += new System.Net.OpenReadCompletedEventHandler(Right_Snd_ReadCompleted);
                string strQuery = "/books/right.mp3";
                clt.OpenReadAsync(new Uri(App.LocalUrl + strQuery));
            }
        }
        private void Error_Snd_ReadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                ErrorStream = e.Result;
                eleMedia.SetSource(ErrorStream); eleMedia.Play();
            }
        }
        /// <summary>
        /// Same cache-or-download pattern as PlayRightSnd, for the wrong-answer sound.
        /// </summary>
        private void PlayErrorSnd()
        {
            if (ErrorStream != null)
            {
                eleMedia.SetSource(ErrorStream); eleMedia.Play();
            }
            else
            {
                WebClient clt = new WebClient();
                clt.OpenReadCompleted += new System.Net.OpenReadCompletedEventHandler(Error_Snd_ReadCompleted);
                string strQuery = "/books/error.mp3";
                clt.OpenReadAsync(new Uri(App.LocalUrl + strQuery));
            }
        }
        #endregion
        /// <summary>
        /// Scrolling pauses on hover even while clicks are disabled, but the blue highlight appears
        /// only when bEnable is set.
        /// </summary>
        private void Option_MouseEnter(object sender, MouseEventArgs e)
        {
            bTimeStop = true;
            if (bEnable && sender.GetType() == typeof(Border))
            {
                Border bdItem = (Border)sender;
                bdItem.BorderBrush = new SolidColorBrush(Colors.Blue);
                bdItem.BorderThickness = new Thickness(2, 2, 2, 2);
            }
        }

        /// <summary>
        /// Resumes scrolling and restores the white border whether or not clicks are enabled.
        /// </summary>
        private void Option_MouseLeave(object sender, MouseEventArgs e)
        {
            bTimeStop = false;
            if (sender.GetType() == typeof(Border))
            {
                Border bdItem = (Border)sender;
                bdItem.BorderBrush = new SolidColorBrush(Colors.White);
                bdItem.BorderThickness = new Thickness(1, 1, 1, 1);
            }
        }

        /// <summary>
        /// Scores one click and starts the answer animation; clicks stay disabled and the timer
        /// stays stopped until ViewRightItem_Completed02 prepares the next question.
        /// </summary>
        private void Item_MouseLeftBottonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() != typeof(Border) || !bEnable) return;
            dispTimer.Stop();
            bEnable = false;
            nItemSum++;
            int nTotal = cvsImageContain.Children.Count;
            int Index = new Random().Next() % nTotal;
            Border bd = (Border)sender;
            Image img = (Image)bd.Child;
            TranslateTransform tr = (TranslateTransform)bd.RenderTransform;
            // A right answer skips the reveal: the tile itself is passed as sender, so sbReveal
            // becomes null in ViewRightItem_Completed.
            if (img.Tag.ToString() == strCurId)
            {
                nItemRight++;
                PlayRightSnd();
                bdRight = bd;
                // Read before any animation moves the tile, so the gap-closing slide uses its
                // position in the row.
                bdRightX = ((TranslateTransform)bdRight.RenderTransform).X;
                ViewRightItem_Completed(bdRight,null);
            }
            else
            {
                // A wrong answer plays the error sound, then finds the correct tile and runs a 2 s
                // reveal: X to 150, Y to -200, and the border and image grown to 180. Its
                // completion chains into the fade.
                PlayErrorSnd();
                for (int i = 0; i < nTotal; i++)
                {
                    if (cvsImageContain.Children[i].GetType() == typeof(Border))
                    {
                        Border bdItem = (Border)cvsImageContain.Children[i];
                        if (bdItem.Child.GetType() == typeof(Image))
                        {
                            Image imgItem = (Image)bdItem.Child;
                            if (imgItem.Tag.ToString() == strCurId)
                            {
                                bdRight = bdItem;
                                // Captured before the reveal moves the tile to X 150, so the later
                                // slide closes the tile's original place in the row.
                                bdRightX = ((TranslateTransform)bdRight.RenderTransform).X;

                                Storyboard sb = new Storyboard();
                                sb.Completed += new EventHandler(ViewRightItem_Completed);

                                DoubleAnimation animation;
                                DoubleAnimation animation1;
                                DoubleAnimation animation2;
                                DoubleAnimation animation3;

                                DoubleAnimation animation4;
                                DoubleAnimation animation5;

                                animation = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation, bdItem.RenderTransform);
                                Storyboard.SetTargetProperty(animation, new PropertyPath(TranslateTransform.XProperty));
                                animation.To = 150;
                                animation1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation1, bdItem.RenderTransform);
                                Storyboard.SetTargetProperty(animation1, new PropertyPath(TranslateTransform.YProperty));
                                animation1.To = -200;
                                

                                animation2 = new DoubleAnimation() {EasingFunction =AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation2, bdItem);
                                Storyboard.SetTargetProperty(animation2, new PropertyPath(Border.WidthProperty));
                                animation2.To = 180;
                                animation3 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation3, bdItem);
                                Storyboard.SetTargetProperty(animation3, new PropertyPath(Border.HeightProperty));
                                animation3.To = 180;
                                animation4 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation4, bdItem.Child);
                                Storyboard.SetTargetProperty(animation4, new PropertyPath(Image.WidthProperty));
                                animation4.To = 180;
                                animation5 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                                Storyboard.SetTarget(animation5, bdItem.Child);
                                Storyboard.SetTargetProperty(animation5, new PropertyPath(Image.HeightProperty));
                                animation5.To = 180;
                                sb.Children.Add(animation);
                                sb.Children.Add(animation1);
                                sb.Children.Add(animation2);
                                sb.Children.Add(animation3);
                                sb.Children.Add(animation4);
                                sb.Children.Add(animation5);
                                sb.Begin();
                                // Only the first tile whose Tag matches the question is revealed.
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs when the fade and slide finish. It picks the next question among the remaining
        /// tiles and recycles the answered tile behind the rightmost one, reset to 100×100. It then
        /// either fills that tile with the next id and resumes, or ends the test.
        /// </summary>
        private void ViewRightItem_Completed02(object sender, EventArgs e)
        {
            // After exit the chain stops here, leaving the timer stopped.
            if (bClosed) return;
            int nSum = cvsImageContain.Children.Count;
            strCurId = "";
            // If Index lands on the recycled tile or on a non-Border child, strCurId stays empty
            // and the fallback below uses the recycled tile.
            int Index = new Random().Next() % nSum;
            // Starting at 0 means that if every remaining tile sits at negative X, the recycled
            // tile goes to X 100.
            double nMaxX = 0;
            for (int i = 0; i < nSum; i++)
            {
                if (cvsImageContain.Children[i].GetType() == typeof(Border))
                {
                    Border bdItem = (Border)cvsImageContain.Children[i];
                    TranslateTransform tr = (TranslateTransform)bdItem.RenderTransform;
                    if (!bdItem.Equals(bdRight))
                    {
                        // The slide's end value becomes the tile's own X before the slide is
                        // stopped below.
                        tr.X = tr.X;
                        // nMaxX becomes the largest X among the remaining tiles, so the recycled
                        // tile is placed one tile width (100) behind the rightmost one. For
                        // example, a maximum X of 380 puts it at 480.
                        if (nMaxX < tr.X) nMaxX = tr.X;

                        if (i == Index)
                        {
                            strCurId = ((Image)bdItem.Child).Tag.ToString();
                        }
                    }
                }
            }

            // Clears any hover highlight left on the answered tile.
            bdRight.BorderThickness = new Thickness(1, 1, 1, 1);
            // The finished storyboards would hold their end values over the local ones set here
            // and over the tick's scrolling, so they are stopped; each slid tile keeps its new X.
            ((Storyboard)sender).Stop();
            // sbReveal is null after a right answer, because no reveal storyboard ran.
            if (sbReveal != null) sbReveal.Stop();
            TranslateTransform tr02 = (TranslateTransform)bdRight.RenderTransform;
            // These lines undo the reveal and the fade, putting the tile back on the row's
            // baseline at full size and opacity.
            tr02.Y = 0;
            tr02.X = nMaxX+100;
            bdRight.Width = 100; bdRight.Height = 100;
            bdRight.Opacity = 1;
            Image imgRight = (Image)bdRight.Child;
            imgRight.Width = 100; imgRight.Height = 100;
            // End of test: the timer stays stopped and bEnable stays false, so the row is frozen
            // until Restart or Exit.
            if (ArrId.Count == 0)
            {
                cvsWin.Visibility = Visibility.Visible;
                int nResult = 0;
                if (nItemSum > 0)
                {
                    // Integer division truncates; for example, 2 right of 3 gives 66. The guard
                    // keeps the score at 0 when nothing was answered.
                    nResult = nItemRight * 100 / nItemSum;
                }
                tbResult.Text = nResult.ToString() + "分";
                WebClient clt = new WebClient();
                clt.OpenReadCompleted += new System.Net.OpenReadCompletedEventHandler(Cognize01_Type01_ReadCompleted);
                // Posts the score as data, under func=cognize plus the sort code; the reply is
                // parsed by the same item-list handler.
                string strQuery = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=cognize" + strSort + "&uid=" + App.UserId + "&data=" + nResult.ToString();
                clt.OpenReadAsync(new Uri(App.HttpUrl + strQuery));
            }
            else
            {
                // The recycled tile takes the next queued id, so each id appears once per test.
                imgRight.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/cognize/" + ArrId[0] + ".jpg"));
                imgRight.Tag = ArrId[0];
                ArrId.RemoveAt(0);
                // Falls back to the recycled tile when the random pick found no question.
                if (strCurId.Length == 0) strCurId = imgRight.Tag.ToString();
                DownLoadQuestSnd();
                bQuerySnd = true;
                // Resumes scrolling and clicks only after the next question is set and its audio
                // download has started.
                dispTimer.Start();
                bEnable = true;
            }


        }
        /// <summary>
        /// 正确答案隐姓
        /// </summary>
        private void ViewRightItem_Completed(object sender, EventArgs e)
        {
            // The correct tile fades to opacity 0 while every tile to its right slides 100 to the
            // left in the same 2 s, closing the gap it leaves.
            // sender is the reveal storyboard after a wrong answer, or the tile after a right one.
            sbReveal = sender as Storyboard;
            // Fades the answered tile while the tiles to its right slide left; on completion
            // ViewRightItem_Completed02 recycles it.
            Storyboard sb = new Storyboard();
            sb.Completed += new EventHandler(ViewRightItem_Completed02);
            DoubleAnimation animation;
            animation    = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
            Storyboard.SetTarget(animation, bdRight);
            Storyboard.SetTargetProperty(animation, new PropertyPath(Border.OpacityProperty));
            animation.To = 0;

            int nSum = cvsImageContain.Children.Count;
            for (int i = 0; i < nSum;i++ )
            {
                if (cvsImageContain.Children[i].GetType() == typeof(Border))
                {
                    Border bdItem = (Border)cvsImageContain.Children[i];
                    TranslateTransform tr = (TranslateTransform)bdItem.RenderTransform;
                    if (!bdItem.Equals(bdRight))
                    {
                        // Only tiles right of the answered tile's original X slide. For example,
                        // with bdRightX 200, a tile at 320 animates to 220, and one at 150 stays
                        // put. Positions are read while the timer is stopped, so they cannot
                        // change before the storyboard begins.
                        if (tr.X > bdRightX)
                        {
                            DoubleAnimation animation1;
                            animation1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2) };
                            Storyboard.SetTarget(animation1, bdItem.RenderTransform);
                            Storyboard.SetTargetProperty(animation1, new PropertyPath(TranslateTransform.XProperty));
                            animation1.To = tr.X-100;
                            sb.Children.Add(animation1);
                        }
                    }
                }
            }
            sb.Children.Add(animation);
            sb.Begin();
        }
        /// <summary>
        /// Marks the control closed so a storyboard still running cannot start a new round, drops
        /// the question stream and stops scrolling.
        /// </summary>
        public void OnBeforeClose()
        {
            bClosed = true;
            QuestStream = null;
            dispTimer.Stop();
        }

        /// <summary>
        /// The second step of the spoken question: once the lead-in clip ends, the question audio
        /// plays on meObj.
        /// </summary>
        private void Query_Step1_Ended(object sender, RoutedEventArgs e)
        {
            meObj.Stop(); meObj.SetSource(QuestStream); meObj.Play();
        }

        /// <summary>
        /// In the normal mode, the end of the question audio starts a follow-up clip chosen by id
        /// range. For example, id "1150" plays meFlag, "1250" plays meCar, and ids outside
        /// 1100–1299 play nothing. A non-numeric id makes Convert.ToInt32 throw.
        /// </summary>
        private void meObj_PlayEnded(object sender, RoutedEventArgs e)
        {
            if (bQueryType) return;
            int nQ = System.Convert.ToInt32(strCurId);
            if (nQ >= 1100 && nQ < 1200)
            {
                meFlag.Stop(); meFlag.Play();
            }
            else if (nQ >= 1200 && nQ < 1300)
            {
                meCar.Stop(); meCar.Play();
            }

        }

        private void QType_Click(object sender, RoutedEventArgs e)
        {
            // A null check state leaves the mode unchanged; a new mode applies from the next
            // question playback.
            if (ctlQType.IsChecked.HasValue) bQueryType = ctlQType.IsChecked.Value;
        }

        /// <summary>
        /// Hides the result panel and reloads the item list; ViewQuestion resets the counters when
        /// the list arrives.
        /// </summary>
        private void Click_Restart(object sender, RoutedEventArgs e)
        {
            cvsWin.Visibility = Visibility.Collapsed;
            TestStart();

        }

        private void Click_Exit(object sender, RoutedEventArgs e)
        {
            cvsWin.Visibility = Visibility.Collapsed;
            // Hides the result panel, then raises Exit_Command with null event args if any handler
            // is attached.
            if (null != mExitCommand) mExitCommand(this, null);
        }

        /// <summary>
        /// Asks the tick to replay the question; it replays the current QuestStream once that is
        /// loaded.
        /// </summary>
        private void TB_RePlay(object sender, MouseButtonEventArgs e)
        {
            bQuerySnd = true;
        }

        /// <summary>
        /// Hover feedback for the clickable text: underline on enter, removed again in
        /// TB_MouseLeave.
        /// </summary>
        private void TB_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.TextDecorations = TextDecorations.Underline;
            }
        }

        private void TB_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.TextDecorations = null;
            }
        }
    }
}
