/*
 * Runs a character-recognition quiz. It fetches a list of items from the server, shows each
 * character with its options on ctlBB, scores the answers and reports the results back through
 * further server requests. The constructor creates a one-second timer and asks the server for the
 * question type. The Loaded handler wires ctlBB's events and calls BeginTest, which fetches the
 * items. Each answer event from ctlBB records a right or wrong character, plays a reaction on
 * ctlTC and starts the timer; the tick then shows the next question or, after the last one,
 * submits the results and shows the score panel.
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
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml;

namespace Butterfly
{
    public partial class LiveLiteracy01 : UserControl
    {
        /// <summary>
        /// Raised by OnExitTest2; Click_Exit calls it with this control as sender and null event
        /// args.
        /// </summary>
        public event EventHandler Test_Close;
        /// <summary>
        /// Static, so the background image is created once and shared by every instance of this
        /// control.
        /// </summary>
        private static BitmapImage s_imgLLBk = null;

        /// <summary>
        /// Gives a one-second pause between an answer and the next question:
        /// BlackboardTestCompleted starts it and each tick stops it first.
        /// </summary>
        private DispatcherTimer dispTimer = null ;
        /// <summary>
        /// Parallel lists: arrChar[i] and arrOptions[i] come from the same item element, so they
        /// are added and cleared together and share an index.
        /// </summary>
        private List<string> arrChar = null ;
        private List<string> arrOptions = null ;
        /// <summary>
        /// Index of the question on screen, or -1 until the item list has been parsed.
        /// </summary>
        private int nCurChar = -1 ;

        /// <summary>
        /// Holds distinct correct characters not yet sent; UpdateRightInfo sends and clears them in
        /// batches.
        /// </summary>
        private string m_strCharRight;
        /// <summary>
        /// Holds the full arrChar strings of wrong answers, concatenated; BeginTest resets it and
        /// DispatchMessage sends it at the end.
        /// </summary>
        private string m_strCharError;
        private int m_nRightCount;

        public LiveLiteracy01()
        {
            InitializeComponent();
            arrChar = new List<string>();
            arrOptions = new List<string>();
            nCurChar = -1;
            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            m_strCharRight = "";
            m_nRightCount = 0;

            if ( s_imgLLBk == null )
                s_imgLLBk = new BitmapImage(new Uri(App.LocalUrl + "/books/literacy/bg_literacy.jpg"));

            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(QuestionType_ReadCompleted);
            // Only whether the reply is empty matters (see QuestionType_ReadCompleted); its
            // content is not parsed.
            wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId.ToString() + "&func=questtype"));
        }

        private void QuestionType_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // On a failed request neither control's nQType is changed.
            if ( e.Error == null )
            {
                // Any non-empty reply selects type 1 and checks the box; an empty reply selects
                // type 0.
                if ( e.Result.Length > 0 )
                {
                    ctlBB.nQType = 1;
                    ctlTC.nQType = 1;
                    ctlQType.IsChecked = true;
                }
                else
                {
                    ctlBB.nQType = 0;
                    ctlTC.nQType = 0;
                }
            }
        }
        private void DispatchMessage(object sender, EventArgs e)
        {
            // Stopping first makes each Start yield a single tick, so every answer waits the full
            // second again.
            dispTimer.Stop();

            // With 10 items, nCurChar 8 moves to 9 and shows it; a tick at 9 ends the test.
            if ( nCurChar + 1 < arrChar.Count )
            {
                nCurChar ++ ;
                ViewQuestion();
            }
            else
            {
                // '\0' forces a send of correct characters still batched, even if there are fewer
                // than five.
                UpdateRightInfo( '\0' );

                // 结束，提交数据
                WebClient wc = new WebClient();
                string s = "";
                // Each character is sent as its decimal code point, joined by semicolons; "ab"
                // becomes "97;98".
                for ( int i = 0;  i < m_strCharError.Length;  i ++ )
                {
                    if ( s.Length > 0 )
                        s += ";" ;
                    s += Convert.ToInt32( m_strCharError[i] ).ToString() ;
                }
                wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId.ToString() + "&func=charerror&data=" + s));

                // 显示计分
                tbResult.Text = ( m_nRightCount * 100 / arrChar.Count).ToString() + "分";
                // The score above uses integer math, m_nRightCount * 100 / arrChar.Count, so 7
                // right out of 9 gives 77.
                cvsWin.Visibility = Visibility.Visible;
            }
        }

        private void OnExitTest2(object sender, MouseButtonEventArgs e)
        {
            if (Test_Close != null)
                Test_Close(sender, e);
        }

        private void LiveLiteracy01_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // Clearing first means a restart replaces the previous list instead of appending to
            // it.
            arrChar.Clear();
            arrOptions.Clear();

            if ( e.Error == null )
            {
                // 根据题目添加
                XmlReader xmlr = XmlReader.Create(e.Result);
                while (xmlr.Read())
                {
                    switch (xmlr.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ( xmlr.Name == "item" )
                            {
                                // Attributes are scanned in any order; only char and other are
                                // kept, and a repeated one overwrites the earlier value.
                                bool bConti = xmlr.MoveToFirstAttribute();
                                string strChar = "";
                                string strOS = "";
                                while ( bConti )
                                {
                                    if ( xmlr.Name == "char" )
                                    {
                                        strChar = xmlr.Value;
                                    }
                                    else if ( xmlr.Name == "other" )
                                    {
                                        strOS = xmlr.Value;
                                    }

                                    bConti = xmlr.MoveToNextAttribute();			// 循环属性
                                }

                                // Items missing either attribute or with an empty value are
                                // skipped, keeping the two lists aligned.
                                if ( strChar.Length > 0  &&  strOS.Length > 0 )
                                {
                                    arrChar.Add( strChar );
                                    arrOptions.Add( strOS );
                                }
                            }
                            break;
                    }
                }
                xmlr.Close();

                // 生成题目界面
                nCurChar = 0;
                // Starts at the first item; if none were parsed, ViewQuestion returns without
                // drawing.
                ViewQuestion();
                e.Result.Close();
            }
        }

        private void ViewQuestion()
        {
            // Guards against an empty list or an index past the end.
            if ( nCurChar >= arrChar.Count )
                return ;

            ctlBB.CreateBB( arrChar[nCurChar], arrOptions[nCurChar] );
        }

        private void BlackboardTestCompleted(object sender, EventArgs e)
        {
            // ctlBB reports the outcome through its sender's string form: "2" is a wrong answer,
            // "3" a right one, and any other value only starts the timer.
            if ( sender.ToString() == "2" )
            {
                // Records the whole item string, while the right branch batches only its first
                // character.
                m_strCharError += arrChar[nCurChar];
                ctlTC.RunAct(2, 0);
            }
            else if ( sender.ToString() == "3" )
            {
                m_nRightCount ++ ;
                // Counts every right answer, but UpdateRightInfo may drop the character if it is
                // already pending.
                UpdateRightInfo( arrChar[nCurChar][0] );

                ctlTC.RunAct(3, 0);
            }

            // The next question, or the end of the test, follows one tick later in
            // DispatchMessage.
            dispTimer.Start();
        }

        private void BeginTest()
        {
            WebClient wc = new WebClient();
            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(LiveLiteracy01_ReadCompleted);
            string url = "/asisvc/butterfly.srf?uid=" + App.UserId.ToString() + "&func=literacy&data=literacy01";
            wc.OpenReadAsync(new Uri(App.HttpUrl + url));

            // Counters are reset right after the request is sent, before its reply can arrive, so
            // the new run starts from zero.
            m_strCharRight = "";
            m_nRightCount = 0;
            m_strCharError = "";
        }

        private void BB_Quest_Begin(object sender, EventArgs e)
        {
            ctlTC.RunAct(1, 0);
        }

        private void LiveLiteracy01_Loaded(object sender, RoutedEventArgs e)
        {
            // 绑定消息，测试过程中输入等词汇、以及过程控制等
            ctlBB.Quest_Begin += new EventHandler( BB_Quest_Begin );
            ctlBB.Test_Completed += new EventHandler(BlackboardTestCompleted);

            LayoutRoot.Background = new ImageBrush() { ImageSource = s_imgLLBk };
            // The handlers above must be attached before BeginTest, since its reply draws the
            // first question on ctlBB.
            BeginTest();
        }

        public void UpdateRightInfo( char chr )
        {
            // A '\0' argument adds nothing and only forces a send of what is pending.
            if ( chr != '\0' )
            {
                // 判断是否已经存在
                if ( m_strCharRight.IndexOf(chr) >= 0 )
                    return;

                // Duplicates are dropped only within the pending batch, since the batch is emptied
                // after each send.
                m_strCharRight += chr.ToString();
            }

            // && binds tighter than ||, so this sends when flushing a non-empty batch or when the
            // batch reaches five characters, e.g. the fifth distinct right character sends all
            // five.
            if ( chr == '\0'  &&  m_strCharRight.Length > 0  ||  m_strCharRight.Length > 4 )
            {
                // 提交后台数据
                WebClient wc = new WebClient();
                string s = "";
                for ( int i = 0;  i < m_strCharRight.Length;  i ++ )
                {
                    if ( s.Length > 0 )
                        s += ";" ;

                    // Encoded like the error list in DispatchMessage: code points joined by
                    // semicolons.
                    s += Convert.ToInt32( m_strCharRight[i] ).ToString() ;
                }
                wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId.ToString() + "&func=charright&data=" + s));

                // Cleared right after the request is started; its reply is not handled.
                m_strCharRight = "";
            }
        }

        private void Click_Restart(object sender, RoutedEventArgs e)
        {
            cvsWin.Visibility = Visibility.Collapsed;
            // Repeats the same request as Loaded; the lists are rebuilt when the reply arrives.
            BeginTest();
        }

        private void Click_Exit(object sender, RoutedEventArgs e)
        {
            cvsWin.Visibility = Visibility.Collapsed;
            OnExitTest2(this, null);
        }

        private void TeaRepeat(object sender, MouseButtonEventArgs e)
        {
            ctlBB.Play();
        }

        private void Click_QType(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; null counts as unchecked and selects type 0.
            if ( ctlQType.IsChecked.HasValue  &&  ctlQType.IsChecked.Value == true )
            {
                ctlBB.nQType = 1;
                ctlTC.nQType = 1;
            }
            else
            {
                ctlBB.nQType = 0;
                ctlTC.nQType = 0;
            }

            WebClient wc = new WebClient();
            // Sends the new type, 0 or 1, to the server; the reply is not handled.
            wc.OpenReadAsync(new Uri(App.HttpUrl + "/asisvc/butterfly.srf?uid=" + App.UserId.ToString() + "&func=questtype&data=" + ctlBB.nQType.ToString()));
        }
    }
}
