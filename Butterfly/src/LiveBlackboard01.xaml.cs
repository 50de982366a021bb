/*
 * Runs one character-recognition question. CreateBB asks the server for a question;
 * BB_ReadCompleted shows the prompt text, puts the correct character and the distractor characters
 * into the option text blocks in random order, starts a one-second timer, and begins downloading
 * the prompt sound and the character's sound. The timer polls until both streams exist, then calls
 * Play. Play raises Quest_Begin and plays either the prompt followed by the character (nQType 0)
 * or the character alone. Clicking an option plays App's right or wrong sound and records the
 * first outcome in m_nRight. Test_Completed is raised only when the correct option is clicked.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Xml;
using System.Windows.Threading;

namespace Butterfly
{
    public partial class LiveBlackboard01 : UserControl
    {
        /// <summary>
        /// Raised with the score as a string in place of the sender and null arguments: "3" if the
        /// first answer was correct, "2" if a wrong click came first.
        /// </summary>
        public event EventHandler Test_Completed = null;
        public event EventHandler Quest_Begin = null;

        string strXChar;
        System.IO.Stream streamXChar;

        MediaElement eleMedia;
        MediaElement eleQuery;
        MediaElement eleReply;

        DispatcherTimer dispTimer;
        /// <summary>
        /// Score for the current board: 0 until the first answering click, then 3 or 2, and
        /// unchanged by later clicks; CreateBB resets it.
        /// </summary>
        int         m_nRight;
        /// <summary>
        /// Static, so once downloaded the prompt sound is shared by every instance and InitData
        /// does not fetch it again.
        /// </summary>
        static System.IO.Stream   streamQuery = null;

        /// <summary>
        /// 0 plays the prompt and then the character; any other value plays only the character.
        /// </summary>
        public int  nQType = 0;

        /// <summary>
        /// Gates option clicks: set once the options are filled, cleared after a correct answer so
        /// further clicks do nothing.
        /// </summary>
        bool bCreated;

        public LiveBlackboard01()
        {
            InitializeComponent();

            strXChar = "";
            streamXChar = null;
            Quest_Begin = null;

            eleReply = new MediaElement();
            eleReply.Volume = 0.8;

            eleMedia = new MediaElement();
            eleMedia.Volume = 0.8;

            eleQuery = new MediaElement();
            eleQuery.Volume = 0.8;
            // Only this element is added to the visual tree; its MediaEnded handler chains on to
            // the character sound.
            eleQuery.Visibility = Visibility.Collapsed;
            eleQuery.MediaEnded += new RoutedEventHandler(Query_Ended);

            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 1);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            this.LayoutRoot.Children.Add(eleQuery);

            m_nRight = 0;
            nQType = 0;
            bCreated = false;
        }

        public void Play()
        {
            // Both downloads must have finished, otherwise the call does nothing.
            if (streamQuery != null && streamXChar != null)
            {
                if (Quest_Begin != null)
                    Quest_Begin(this, null);

                if (nQType == 0)
                    PlayQuery();
                else
                    PlayXChar();
            }
        }

        void DispatchMessage(object sender, EventArgs e)
        {
            if (streamQuery != null && streamXChar != null)
            {
                // Stopped first so the poll fires Play only once per board.
                dispTimer.Stop();
                Play();
            }
        }

        private void Query_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // On error the stream stays null, and the timer keeps polling.
                streamQuery = e.Result;
            }
        }

        private void XChar_DownLoadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                streamXChar = e.Result;
            }
        }

        private void InitData()
        {
            if ( streamQuery == null )
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(Query_DownLoadCompleted);
                string strPath = App.LocalUrl + "/books/cc/query.mp3";
                client.OpenReadAsync(new Uri(strPath));
            }

            // Needs strXChar from the server reply, so nothing is fetched before a board has been
            // created.
            if ( streamXChar == null && strXChar.Length > 0 )
            {
                WebClient client = new WebClient();
                client.OpenReadCompleted += new OpenReadCompletedEventHandler(XChar_DownLoadCompleted);
                // The folder name is the first character's code in lowercase hex, e.g. 'A' (65)
                // gives "41".
                string strPath = App.LocalUrl + "/books/cc/"
                    + Convert.ToString((int)strXChar[0], 16) + "/w1_char.wav.mp3";
                client.OpenReadAsync(new Uri(strPath));
            }
        }

        private void BB_ReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            // Cleared so the timer waits for the new character's sound instead of playing the
            // previous one.
            streamXChar = null;

            if (e.Error == null)
            {
                XmlReader xrResult = XmlReader.Create(e.Result);

                while (xrResult.Read())
                {
                    switch (xrResult.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Each item element rebuilds the board, so a later item replaces an
                            // earlier one.
                            if (xrResult.Name == "item")
                            {
                                bool bFound = xrResult.MoveToFirstAttribute();
                                string strOthers = "";
                                string strQuery = "";

                                while (bFound)
                                {
                                    if (xrResult.Name == "chr")
                                    {
                                        // chr is the correct answer, other holds the distractors
                                        // one per character, and txt is the prompt shown.
                                        strXChar = xrResult.Value;
                                    }
                                    else if (xrResult.Name == "other")
                                    {
                                        strOthers = xrResult.Value;
                                    }
                                    else if (xrResult.Name == "txt")
                                    {
                                        strQuery = xrResult.Value;
                                    }

                                    bFound = xrResult.MoveToNextAttribute();
                                }

                                tbQuery.Text = strQuery;

                                // Example: chr "A" and other "BC" give the list [A, B, C]; each
                                // option text block takes a random remaining entry, which is then
                                // removed so no character repeats.
                                Random r = new Random();
                                List<string> lists = new List<string>();
                                lists.Add(strXChar);
                                for (int i = 0; i < strOthers.Length; ++i)
                                    lists.Add(strOthers.Substring(i, 1));

                                for (int i = 0; i < cvsOptions.Children.Count; ++i)
                                {
                                    if (cvsOptions.Children[i].GetType() == typeof(TextBlock))
                                    {
                                        TextBlock tbChar = (TextBlock)cvsOptions.Children[i];
                                        int nLen = lists.Count;

                                        // With more than one entry left, r.Next() % count picks
                                        // the index; a single entry is taken at index 0.
                                        if (nLen > 1)
                                            nLen = r.Next() % nLen;
                                        else
                                            nLen = 0;

                                        tbChar.Text = lists[nLen];
                                        lists.RemoveAt(nLen);
                                    }
                                }

                                bCreated = true;

                                // Timer starts before the downloads begin, and polling covers
                                // whichever finishes last.
                                dispTimer.Start();
                                InitData();
                            }
                            break;
                    }
                }
                xrResult.Close();
                e.Result.Close();
            }
        }

        private string Encode2URL(string strval)
        {
            // Characters above 127 become four uppercase hex digits (high byte, then low byte);
            // ASCII characters pass through unchanged. Example: U+4E2D gives "4E2D", and "a" stays
            // "a".
            string strcode="";
            int nlen = strval.Length;

            for ( int i = 0; i < nlen; ++i )
            {
                if ( strval[i] > 127 )
                {
                    strcode += string.Format( "{0,2:X2}{1,2:X2}", strval[i]>>8, strval[i]&0xFF );
                }
                else
                    strcode += strval.Substring( i, 1 );
            }

            return strcode;
        }

        public void CreateBB( string strChar, string strOpts )
        {
            m_nRight = 0;

            WebClient client = new WebClient();
            client.OpenReadCompleted += new OpenReadCompletedEventHandler(BB_ReadCompleted);
            // The answer character and the options are sent concatenated in one encoded data
            // parameter together with the user id.
            string strPath = "/asisvc/butterfly.srf?uid=" + App.UserId + "&func=CC&data=" + Encode2URL(strChar + strOpts);
            client.OpenReadAsync(new Uri(App.HttpUrl + strPath));
        }

        private void Query_Ended(object sender, RoutedEventArgs e)
        {
            // When the prompt finishes, the character sound follows.
            PlayXChar();
        }

        private void PlayQuery()
        {
            // A prompt that is already playing is not restarted.
            if( streamQuery != null && eleQuery.CurrentState != MediaElementState.Playing )
            {
                eleQuery.SetSource(streamQuery);
                eleQuery.Play();
            }
        }

        public void PlayXChar()
        {
            if ( streamXChar != null )
            {
                // Stopped before the source is set, so a repeated call starts the sound from the
                // beginning.
                eleMedia.Stop();
                eleMedia.SetSource(streamXChar);
                eleMedia.Play();
            }
        }

        private void Option_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (bCreated && sender.GetType() == typeof(TextBlock))
            {
                TextBlock tbChar = (TextBlock)sender;
                
                // The answer is correct when the option text equals the character from the server.
                if (tbChar.Text == strXChar)
                {
                    if ( App.StreamRight != null )
                    {
                        // Stops the prompt so the reply sound is heard on its own.
                        eleQuery.Stop();

                        if (eleReply.CurrentState != MediaElementState.Playing)
                        {
                            eleReply.SetSource(App.StreamRight);
                            eleReply.Play();
                        }

                        // Only the first answer sets the score.
                        if (m_nRight == 0)
                            m_nRight = 3;

                        if (Test_Completed != null)
                            Test_Completed(this.m_nRight.ToString(), null);

                        //重复点击右边选项
                        bCreated = false;
                    }
                }
                else
                {
                    // A wrong answer leaves bCreated set, so the user can keep trying; it scores 2
                    // only if nothing was recorded before.
                    if ( App.StreamWrong != null )
                    {
                        if (eleReply.CurrentState != MediaElementState.Playing)
                        {
                            eleReply.SetSource(App.StreamWrong);
                            eleReply.Play();
                        }

                        if (m_nRight == 0)
                            m_nRight = 2;
                    }
                }
            }
        }

        private void Option_MouseEnter(object sender, MouseEventArgs e)
        {
            // Options turn red under the pointer and white again when it leaves.
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        private void Option_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.White);
            }
        }

        private void Blackboard_Loaded(object sender, RoutedEventArgs e)
        {
            // When App has loaded the font, it is applied to the prompt and to each option text
            // block; otherwise the defaults remain.
            if (App.fsSimsun != null)
            {
                this.tbQuery.FontSource = App.fsSimsun;
                this.tbQuery.FontFamily = new FontFamily("simsun");

                for (int i = 0; i < cvsOptions.Children.Count; ++i)
                {
                    if (cvsOptions.Children[i].GetType() == typeof(TextBlock))
                    {
                        TextBlock tbChar = (TextBlock)cvsOptions.Children[i];
                        tbChar.FontSource = App.fsSimsun;
                        tbChar.FontFamily = new FontFamily("simsun");
                    }
                }
            }
        }
    }
}
