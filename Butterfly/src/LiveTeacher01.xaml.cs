/*
 * Plays short animations from one horizontal sprite strip by sliding the image left 150 units per
 * frame. RunAct sets the act, start frame, interval and delay and starts the timer. Each tick
 * first uses up the delay, then steps the frame until the act's last frame, then resets to frame 0
 * and stops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;


namespace Butterfly
{
    public  partial class LiveTeacher01 : UserControl
    {
        private int nAct;
        private int nCurFrame;
        private int nDelay;
        public int nQType;
        /// <summary>
        /// One timer is reused by all acts, and RunAct changes its interval per act.
        /// </summary>
        DispatcherTimer dispTimer;
        public LiveTeacher01()
        {
                dispTimer = new DispatcherTimer();    //新建定时
                dispTimer.Interval = new TimeSpan(0,0,0,0,170);     //设置间隔时间
                dispTimer.Tick += DispatchMessage;     //使用 dispatchMessage响应方法
                nCurFrame = 0;
                nAct = 0;
                nDelay = 0;
                nQType = 0;
                InitializeComponent();
                this.imgFrames.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/tea01.png", UriKind.Absolute));
         }                
        private void DispatchMessage(object sender, EventArgs e)
        {
                if (nDelay > 0)
                {
                    // The delay drops by 170 on every tick even when the interval is 100 ms. A
                    // delay of 340 at 100 ms therefore lasts two ticks, about 200 ms.
                    nDelay -= 170;
                }
                else
                {
                    // The cast requires imgFrames to carry a TranslateTransform.
                    TranslateTransform tt = (TranslateTransform)this.imgFrames.RenderTransform;

                    if (nAct == 1)
                    {
                        // Act 1 starts at frame 0 and ends at frame 16 (X = -2400), or at frame 6
                        // (X = -900) when nQType is 1.
                        if ((nCurFrame < 16&&nQType==0)||(nCurFrame<6&&nQType==1))
                        {
                            nCurFrame += 1;
                            tt.X = -nCurFrame * 150;
                            return;
                        }

                    }
                    else if (nAct == 2)
                    {
                        // Act 2 runs frames 17 to 22, ending at X = -3300.
                        if (nCurFrame < 22)
                        {
                            nCurFrame += 1;
                            tt.X = -nCurFrame * 150;
                            return;
                        }
                    }
                    else if (nAct == 3)
                    {
                        if (nCurFrame < 28)
                        {
                            nCurFrame += 1;
                            tt.X = -nCurFrame * 150;
                            return;
                        }
                    }
                    // Reached on the tick after an act's last frame, or when nAct is not 1 to 3.
                    tt.X = 0;
                    nAct = 0;
                    nCurFrame = 0;
                    dispTimer.Stop();
               }

         }

        /// <summary>
        /// An act other than 1 to 3 starts nothing. If the timer is already running, the first tick
        /// after the delay resets to frame 0 and stops.
        /// </summary>
        public void RunAct(int act,int delay)
        {
            nAct = act;
            nDelay = delay;
            
            if(nAct==1)
            {
                nCurFrame = 0;
                dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 170);
                dispTimer.Start();
            }
            else if(nAct==2)
            {
                nCurFrame = 16;
                dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                dispTimer.Start();
            }
            else if (nAct == 3)
            {
                nCurFrame = 22;
                dispTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
                dispTimer.Start();
            }
            
        }
    }
}
