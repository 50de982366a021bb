/*
 * Runs a timed arithmetic drill: OnStart downloads a problem set for the selected difficulty, and
 * Math03_ReadCompleted parses it into four parallel lists and starts a one-second countdown.
 * ViewFunction shows problem curFunc, answers are typed on the number pad and checked in
 * InputAnswer, and then OnNum_OK fades the problem out before Num_OK2 logs it to the history and
 * moves on. The round ends when the problems run out, the countdown reaches zero or Stop is
 * pressed. The first two of these show a score and report the outcome to the server. The
 * Start/Stop button's label doubles as the flag for whether a round is running.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO;
using System.Xml;

namespace Butterfly
{
    public partial class LiveMath03 : UserControl
    {
        /// <summary>
        /// Raised by OnExitTest2, passing on that mouse event's sender and arguments.
        /// </summary>
        public event EventHandler Test_Close;

        /// <summary>
        /// Parallel lists where entry k of each describes problem k; Ans holds the expected result
        /// computed locally, not read from the server.
        /// </summary>
        private List<int> Num1, Opt, Num2, Ans;
        /// <summary>
        /// Index of the problem on screen: -1 when no round is running, 0 after a set loads, then
        /// incremented by Num_OK2; equal to Num1.Count means all problems are done.
        /// </summary>
        private int curFunc;
        private IEasingFunction AnimationFunction;
        private DispatcherTimer dispTimer;
        /// <summary>
        /// The latest answer-fade storyboard from OnNum_OK, kept so Stop and timeout can halt it.
        /// </summary>
        private Storyboard storyOK;
        private MediaElement eleMedia;
        /// <summary>
        /// The constructor id; "math03" selects addition/subtraction and "math04"
        /// multiplication/division for both answers and symbols, and it prefixes every server
        /// request.
        /// </summary>
        private string MathType;
        /// <summary>
        /// Correct answers in the current round, reset in OnStart and scored out of 15.
        /// </summary>
        private int nRightCount;

        public LiveMath03(string id)
        {
            MathType = id;
            Num1 = new List<int>();
            Num2 = new List<int>();
            Opt = new List<int>();
            Ans = new List<int>();
            curFunc = -1;

            InitializeComponent();

            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };

            dispTimer = new DispatcherTimer();
            // One-second ticks, so each decrement of tbTimer is one second.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            dispTimer.Tick += new EventHandler(DispatchMessage);
            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;
            nRightCount = 0;

            ImageBrush b = new ImageBrush();
            b.ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/math/bg_math03.jpg"));
            LayoutRoot.Background = b;
        }

        /// <summary>
        /// Counts tbTimer down by one per tick; at "0" it ends a running round the same way Stop
        /// does and then reports the score, but does nothing if the button already shows its idle
        /// label.
        /// </summary>
        private void DispatchMessage(object sender, EventArgs e)
        {
            if (tbTimer.Text != "0")
                tbTimer.Text = Convert.ToString(Convert.ToInt32(tbTimer.Text) - 1);
            else if (btnStart.Content.ToString() != "开始")
            {
                dispTimer.Stop();
                if (storyOK != null) storyOK.Stop();
                InvalidateButton(true);
                spFunc.Visibility = Visibility.Collapsed;
                ctlNum.Visibility = Visibility.Collapsed;
                UpdateUserInfo();
            }
        }

        private void UpdateUserInfo()
        {
            // Integer percentage of a fixed 15 problems: 14 right gives 1400 / 15 = 93, and 15
            // gives 100.
            tbResult.Text = (nRightCount * 100 / 15).ToString() + "分";
            cvsWin.Visibility = Visibility.Visible;

            // First match wins: "_grade" needs all 15 right and either radio 3 checked or radio 2
            // with at least 100 seconds left; otherwise "_ok" needs 14+ right without radio 1;
            // otherwise "_fail" needs 10 or fewer without radio 3. Example: radio 2, 15 right, 80
            // s left sends "_ok". Other cases send nothing.
            if (nRightCount == 15 && ((btnRadio3.IsChecked.HasValue && btnRadio3.IsChecked.Value) || (Convert.ToInt32(tbTimer.Text) >= 100 && btnRadio2.IsChecked.HasValue && btnRadio2.IsChecked.Value)))
            {
                WebClient client = new WebClient();
                // No completion handler is attached, so the server's response is never read.
                client.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=" + MathType + "_grade"));
            }
            else if (!(btnRadio1.IsChecked.HasValue && btnRadio1.IsChecked.Value) && nRightCount >= 14)
            {
                WebClient client = new WebClient();
                client.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=" + MathType + "_ok"));
            }
            else if (!(btnRadio3.IsChecked.HasValue && btnRadio3.IsChecked.Value) && nRightCount <= 10)
            {
                WebClient client = new WebClient();
                client.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=" + MathType + "_fail"));
            }
        }

        private void OnExitTest2(object sender, MouseButtonEventArgs e)
        {
            if (Test_Close != null) Test_Close(sender, e);
        }

        /// <summary>
        /// Completion handler for the request made in OnStart; on a download error it leaves the
        /// lists empty and the button idle, so no round starts.
        /// </summary>
        private void Math03_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            Num1.Clear();
            Num2.Clear();
            Opt.Clear();
            Ans.Clear();
            // Set from the root's "tms" attribute; stays 0 when absent or not an integer, which
            // gives the longest time allowance below.
            int nMaxCount = 0;

            if (e.Error == null)
            {
                Stream stream = e.Result;
                // With an empty stream no problems are parsed, but the round still starts and
                // ViewFunction ends it at once with a score of 0.
                if (stream.Length > 0)
                {// stream is available
                    XmlReader reader = XmlReader.Create(stream);

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (reader.Name == "xml")
                                {
                                    bool bFind = reader.MoveToFirstAttribute();
                                    while (bFind)
                                    {
                                        if (reader.Name == "tms")
                                        {
                                            if (App.IsInt(reader.Value)) nMaxCount = Convert.ToInt32(reader.Value);
                                            // Stops scanning attributes once "tms" is found.
                                            break;
                                        }
                                        bFind = reader.MoveToNextAttribute();
                                    }
                                }
                                else if (reader.Name == "func")
                                {
                                    int n1, n2, op;
                                    // Missing or non-integer attributes default to 0; op 0 means +
                                    // or ×, any other op value means - or ÷.
                                    n1 = n2 = op = 0;
                                    bool bFind = reader.MoveToFirstAttribute();
                                    while (bFind)
                                    {
                                        if (reader.Name == "n1")
                                        {
                                            if (App.IsInt(reader.Value)) n1 = Convert.ToInt32(reader.Value);
                                        }
                                        else if (reader.Name == "n2")
                                        {
                                            if (App.IsInt(reader.Value)) n2 = Convert.ToInt32(reader.Value);
                                        }
                                        else if (reader.Name == "op")
                                        {
                                            if (App.IsInt(reader.Value)) op = Convert.ToInt32(reader.Value);
                                        }
                                        bFind = reader.MoveToNextAttribute();
                                    }
                                    // Appended in document order so the four lists stay aligned by
                                    // index.
                                    Num1.Add(n1);
                                    Num2.Add(n2);
                                    Opt.Add(op);

                                    // Integer arithmetic, so a division answer truncates: 7 ÷ 2
                                    // expects 3.
                                    if (MathType == "math03")
                                    {
                                        if (op == 0) Ans.Add(n1 + n2);
                                        else Ans.Add(n1 - n2);
                                    }
                                    else if (MathType == "math04")
                                    {
                                        if (op == 0) Ans.Add(n1 * n2);
                                        else Ans.Add(n1 / n2);
                                    }
                                }
                                break;
                        }
                    }
                    reader.Close();
                }
                stream.Close();

                // start the time to count
                InvalidateButton(false);
                // Countdown starts before tbTimer is set; the first tick comes a second later and
                // reads the new value.
                dispTimer.Start();
                // Cleared so each history child's index equals its problem's index, which
                // SelectFunction relies on.
                spHistory.Children.Clear();
                if (MathType == "math03")
                {
                    // math03 gets 300 - 50·tms seconds (tms 2 gives 200), capped to 120 from tms
                    // 4; every other type gets 500 - 60·tms (tms 3 gives 320), or 240 from tms 4.
                    if (nMaxCount >= 4)
                        tbTimer.Text = "120";
                    else tbTimer.Text = (300 - nMaxCount * 50).ToString();
                }
                else
                {
                    if (nMaxCount >= 4)
                        tbTimer.Text = "240";
                    else tbTimer.Text = (500 - nMaxCount * 60).ToString();
                }
                curFunc = 0;
                ViewFunction();
            }
        }

        /// <summary>
        /// Renders problem curFunc as "n1 op n2=", e.g. 12, op 1, 5 under math03 gives "12-5=";
        /// Num_OK2 builds the history text by appending the typed answer to this string. Past the
        /// last problem it parks the panel at ShowFunction's start offset and ends the round.
        /// </summary>
        private void ViewFunction()
        {
            if (curFunc < Num1.Count)
            {
                tbFunc.Text = Convert.ToString(Num1[curFunc]);
                if (MathType == "math03")
                {
                    if (Opt[curFunc] == 0) tbFunc.Text += "+";
                    else tbFunc.Text += "-";
                }
                else if (MathType == "math04")
                {
                    if (Opt[curFunc] == 0) tbFunc.Text += "×";
                    else tbFunc.Text += "÷";
                }
                tbFunc.Text += Convert.ToString(Num2[curFunc]);
                tbFunc.Text += "=";

                ShowFunction();
            }
            else
            {
                tbFunc.Text = "";
                TranslateTransform t = (TranslateTransform)spFunc.RenderTransform;
                t.Y = -120;

                // Only resets the button if the round is still marked running.
                if (btnStart.Content.ToString() != "开始")
                {
                    InvalidateButton(true);
                }
                dispTimer.Stop();

                UpdateUserInfo();
            }
            // Cleared in both branches so the next problem starts with an empty answer.
            tbAns.Text = "";
        }

        /// <summary>
        /// Slides spFunc down from -120 to 0 while fading it from 0 to 1 over half a second;
        /// spFunc's RenderTransform must be a TranslateTransform, which ViewFunction also casts to.
        /// </summary>
        private void ShowFunction()
        {
            Storyboard story = new Storyboard();
            spFunc.Visibility = Visibility.Visible;

            DoubleAnimation da1 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(da1, spFunc.RenderTransform);
            Storyboard.SetTargetProperty(da1, new PropertyPath(TranslateTransform.YProperty));
            da1.From = -120;
            da1.To = 0;

            DoubleAnimation da2 = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(da2, spFunc);
            Storyboard.SetTargetProperty(da2, new PropertyPath(Canvas.OpacityProperty));
            da2.From = 0;
            da2.To = 1;

            story.Children.Add(da1);
            story.Children.Add(da2);
            story.Begin();
        }

        /// <summary>
        /// Toggles on the button label: when idle it requests a problem set, otherwise it stops the
        /// round without scoring or reporting.
        /// </summary>
        private void OnStart(object sender, EventArgs e)
        {
            if (btnStart.Content.ToString() == "开始")
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(Math03_ReadCompleted);

                // Difficulty index: 0 for radio 1 or none checked, 1 for radio 2, 2 for radio 3,
                // sent as e.g. "math04_2".
                int nType = 0;
                if (btnRadio2.IsChecked.HasValue && btnRadio2.IsChecked.Value) nType = 1;
                else if (btnRadio3.IsChecked.HasValue && btnRadio3.IsChecked.Value) nType = 2;

                client.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=math&data=" + MathType + "_" + nType.ToString()));
                // Reset here, though the round's UI only switches to running once the download
                // succeeds.
                nRightCount = 0;
            }
            else
            {
                InvalidateButton(true);
                spFunc.Visibility = Visibility.Collapsed;
                ctlNum.Visibility = Visibility.Collapsed;
                // Marks that no problem is active.
                curFunc = -1;
                dispTimer.Stop();
                if (storyOK != null) storyOK.Stop();
            }
        }

        /// <summary>
        /// false locks the difficulty radios and shows the running label; true unlocks them and
        /// restores the idle label that other methods compare against.
        /// </summary>
        private void InvalidateButton(bool bInvalid)
        {
            if (bInvalid == false)
            {
                btnRadio1.IsEnabled = false;
                btnRadio2.IsEnabled = false;
                btnRadio3.IsEnabled = false;
                btnStart.Content = "停止";
            }
            else
            {
                btnRadio1.IsEnabled = true;
                btnRadio2.IsEnabled = true;
                btnRadio3.IsEnabled = true;
                btnStart.Content = "开始";
            }
        }

        /// <summary>
        /// Opens the pad only while it is collapsed, so repeated clicks don't restart its fade-in.
        /// </summary>
        private void OnSetAnswer(object sender, MouseButtonEventArgs e)
        {
            if (ctlNum.Visibility == Visibility.Collapsed)
                ShowNumControl(true);
        }

        /// <summary>
        /// Collapses the pad only after its fade-out has finished.
        /// </summary>
        public void Hide_Completed(object sender, EventArgs e)
        {
            ctlNum.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Showing makes the pad visible before fading in so the fade is seen; hiding collapses it
        /// only when the fade completes. IsEnabled changes at once, so the pad stops accepting keys
        /// during the fade-out. Full visibility is opacity 0.7.
        /// </summary>
        private void ShowNumControl(bool bshow)
        {
            Storyboard story = new Storyboard();
            if (!bshow)
            {
                story.Completed += new EventHandler(Hide_Completed);
            }
            else ctlNum.Visibility = Visibility.Visible;
            ctlNum.IsEnabled = bshow;

            DoubleAnimation Opacity = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(Opacity, ctlNum);
            Storyboard.SetTargetProperty(Opacity, new PropertyPath(Canvas.OpacityProperty));
            if (bshow)
            {
                Opacity.From = 0;
                Opacity.To = 0.7;
            }
            else
            {
                Opacity.From = 0.7;
                Opacity.To = 0;
            }

            story.Children.Add(Opacity);
            story.Begin();
        }

        /// <summary>
        /// Child index i doubles as the problem index. The clicked item gets bit 1 set, the others
        /// keep only their high nibble, so an item added with 16 becomes 17 when selected and 16
        /// again when another is picked.
        /// </summary>
        private void SelectFunction(object sender, MouseButtonEventArgs e)
        {
            int nCount = spHistory.Children.Count;
            for (int i = 0; i < nCount; i++)
            {
                if (spHistory.Children[i].GetType() == typeof(LivePage_List_Item))
                {
                    LivePage_List_Item item = (LivePage_List_Item)spHistory.Children[i];
                    if (item.Equals(sender))
                    {
                        item.ItemStyle |= 1;

                        if (MathType == "math03")
                        {
                            // math03 replays the problem on the abacus and the ctlJJLS helper,
                            // passing true for addition.
                            ctlAbacus.Abacus_Run(Num1[i], Num2[i], Opt[i] == 0);
                            ctlJJLS.SetFunc(Num1[i], Num2[i], Opt[i] == 0);
                            ctlJJLS.Visibility = Visibility.Visible;
                        }
                        else if (MathType == "math04")
                        {
                            // math04 shows only the helper matching the operation and hides the
                            // other.
                            if (Opt[i] == 0)
                            {
                                ctlCHUFLS.Visibility = Visibility.Collapsed;
                                ctlCFLS.Visibility = Visibility.Visible;
                                ctlCFLS.SetFunc(Num1[i], Num2[i]);
                            }
                            else
                            {
                                ctlCFLS.Visibility = Visibility.Collapsed;
                                ctlCHUFLS.Visibility = Visibility.Visible;
                                ctlCHUFLS.SetFunc(Num1[i], Num2[i]);
                            }
                        }
                    }
                    else
                        item.ItemStyle &= 0xF0;
                }
            }
        }

        /// <summary>
        /// Runs when the fade from OnNum_OK completes; it logs the problem with the typed answer,
        /// e.g. "12-5=7", in red if wrong, then advances to the next problem.
        /// </summary>
        private void Num_OK2(object sender, EventArgs e)
        {
            LivePage_List_Item item = new LivePage_List_Item();
            item.FontSize = 14;
            int nAns;
            // Rechecks the answer the same way InputAnswer did, since only the typed text survives
            // to this point.
            if (!int.TryParse(tbAns.Text, out nAns) || nAns != Ans[curFunc])
                item.Foreground = new SolidColorBrush(Colors.Red);
            item.Text = tbFunc.Text + tbAns.Text;
            item.ItemStyle = 16;
            item.Data = Convert.ToString(curFunc);
            item.Width = 120;
            item.Cursor = Cursors.Hand;
            item.MouseLeftButtonDown += new MouseButtonEventHandler(SelectFunction);

            spHistory.Children.Add(item);
            curFunc++;
            ViewFunction();
        }

        /// <summary>
        /// Hides the pad and fades the problem from 1 to 0.1 over half a second; its completion
        /// calls Num_OK2.
        /// </summary>
        private void OnNum_OK()
        {
            ShowNumControl(false);

            Storyboard story = new Storyboard();
            storyOK = story;
            story.Completed += new EventHandler(Num_OK2);

            DoubleAnimation OpacityHide = new DoubleAnimation() { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5) };
            Storyboard.SetTarget(OpacityHide, spFunc);
            Storyboard.SetTargetProperty(OpacityHide, new PropertyPath(Canvas.OpacityProperty));
            OpacityHide.From = 1;
            OpacityHide.To = 0.1;

            story.Children.Add(OpacityHide);
            story.Begin();
        }

        /// <summary>
        /// Handles the pad's Num_Input; the sender must be a Button and its content is the key. The
        /// clear label empties the answer, the confirm label scores it, and any other key is
        /// appended, so "1" then "2" gives "12".
        /// </summary>
        private void InputAnswer(object sender, EventArgs e)
        {
            if (sender.GetType() == typeof(Button))
            {
                Button b = (Button)sender;
                string strKey = b.Content.ToString();

                if (strKey == "清除")
                {
                    tbAns.Text = "";
                }
                else if (strKey == "确定")
                {
                    int nAns;
                    // Empty or non-numeric input counts as wrong.
                    if (int.TryParse(tbAns.Text, out nAns) && nAns == Ans[curFunc])
                    {
                        if (App.StreamRight != null)
                        {
                            // Stopping before SetSource starts the new clip from the beginning
                            // even if the previous one is still playing.
                            eleMedia.Stop();
                            eleMedia.SetSource(App.StreamRight);
                            eleMedia.Play();
                        }
                        nRightCount++;
                    }
                    else
                    {
                        if (App.StreamWrong != null)
                        {
                            eleMedia.Stop();
                            eleMedia.SetSource(App.StreamWrong);
                            eleMedia.Play();
                        }
                    }
                    OnNum_OK();
                }
                else
                {
                    tbAns.Text += strKey;
                }
            }
        }

        /// <summary>
        /// Subscribes to the pad's input; under math04 the addition/subtraction helpers are hidden,
        /// while math03 keeps them.
        /// </summary>
        private void LiveMath03_Loaded(object sender, RoutedEventArgs e)
        {
            ctlNum.Num_Input += new EventHandler(InputAnswer);
            if (MathType == "math03")
            {
            }
            else if (MathType == "math04")
            {
                ctlJJLS.Visibility = Visibility.Collapsed;
                ctlAbacus.Visibility = Visibility.Collapsed;
            }
        }

        private void Click_OK(object sender, RoutedEventArgs e)
        {
            // Dismisses the result panel that UpdateUserInfo shows.
            cvsWin.Visibility = Visibility.Collapsed;
        }
    }
}
