/*
 * Plays a short animation by sliding a horizontal strip of frames, each LetterWidth wide, past the
 * visible area. A click starts a 200 ms timer. Each tick moves imgStrok one frame to the left
 * until frame 15, and the next tick jumps back to frame 0 and stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Butterfly
{
    public partial class StrokCtrl2 : UserControl
    {
        int nStrokIndex;
        DispatcherTimer dispTimer;
        string _strokFile;

        int _letterWidth;

        public StrokCtrl2()
        {
            InitializeComponent();

            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 200);
            dispTimer.Tick += new EventHandler(Timer_DispatchMessage);

            nStrokIndex = 0;
            _letterWidth = 108;

        }

        public int LetterWidth
        {
            get { return _letterWidth; }
            set
            {
                _letterWidth = value;
            }
        }

        public string StrokFile
        {
            get { return _strokFile; }
            set
            {
                _strokFile = value;
                // The path is appended directly to App.LocalUrl, and the image reloads on every
                // set.
                imgStrok.Source = new BitmapImage(new Uri(App.LocalUrl + value));
            }
        }

        private void Timer_DispatchMessage(object sender, EventArgs e)
        {
            // With the default width of 108, frame 15 sits at x = -1620; the sixteenth tick, about
            // 3.2 seconds after the click, returns the strip to 0.
            if (nStrokIndex >= 15)
            {
                nStrokIndex = 0;
                dispTimer.Stop();
            }
            else
            {
                nStrokIndex++;
            }
            Canvas.SetLeft(imgStrok, -nStrokIndex * _letterWidth);
        }

        private void MLB_Strok2(object sender, MouseButtonEventArgs e)
        {
            dispTimer.Start();
        }
    }
}
