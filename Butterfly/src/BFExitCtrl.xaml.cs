/*
 * Slides the exit image sideways in 120-unit steps while the pointer is over it, and back when it
 * leaves, on a 100 ms DispatcherTimer. Mouse enter starts the timer and sets the direction to -1,
 * so each tick moves nCurFrame one step toward -5 and sets the image's X offset to nCurFrame times
 * 120. Mouse leave sets the direction to +1, so ticks step back toward 0, where the timer stops.
 * The image is loaded from the app's local URL and is loaded again if it fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;


namespace Butterfly
{
    public partial class BFExitCtrl : UserControl
    {
        private BitmapImage m_imgBFE;
        private DispatcherTimer dispTimer;
        private int m_nGoto;// 0: no move, +1: goto, -1 goback
        /// <summary>
        /// Current step, from 0 at rest down to -5 fully slid; the X offset is this times 120, so
        /// it ranges from 0 to -600.
        /// </summary>
        private int nCurFrame;
        /// <summary>
		/// 构造函数
		/// </summary>
        public BFExitCtrl()
        {
			// 初始化页面
            InitializeComponent();

            m_imgBFE = new BitmapImage(new Uri(App.LocalUrl + "/books/bfexit.png"));
            // On failure the handler loads the same file again and sets it as the source once
            // more.
            m_imgBFE.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(BFEImage_Failed);
            imgCtrl.Source = m_imgBFE;

            dispTimer= new System.Windows.Threading.DispatcherTimer();
			// One step per 100 ms tick, so a full slide of five steps takes about half a second.
			dispTimer.Interval = new TimeSpan(0,0,0,0,100);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            m_nGoto = 0;
            nCurFrame = 0;
        }

        private void BFEImage_Failed(object sender, EventArgs e)
        {
            m_imgBFE = new BitmapImage(new Uri(App.LocalUrl + "/books/bfexit.png"));
            imgCtrl.Source = m_imgBFE;
        }

        private void DispatchMessage(object sender, EventArgs e)
        {
            TranslateTransform translateTransform;
            if(m_nGoto==1)
            {
                if(nCurFrame<0)
                {
                    nCurFrame++;
                    // The cast expects the image's RenderTransform to be a TranslateTransform.
                    translateTransform = (TranslateTransform)imgCtrl.RenderTransform;
                    if(translateTransform!=null)
                        translateTransform.X= nCurFrame*120;
                }
                else
                {
                    // The stop comes on the tick after reaching 0; from -5 that is five moving
                    // ticks, then a sixth that stops the timer.
                    dispTimer.Stop();
                    m_nGoto=0;
                }
            }
            else if(m_nGoto==-1)
            {
                if (nCurFrame > -5)
                {
                    nCurFrame--;
                    translateTransform = (TranslateTransform)imgCtrl.RenderTransform;
                    if (translateTransform != null)
                        translateTransform.X = nCurFrame * 120;
                }
                else
                {
                    // At -5 the timer keeps running, but with direction 0 its ticks change nothing
                    // until the pointer leaves.
                    m_nGoto = 0;
                }
            }
        }

        private void Exit_MouseEnter(object sender, MouseEventArgs e)
        {
            dispTimer.Start();
            m_nGoto=-1;
        }

        private void Exit_MouseLeave(object sender, MouseEventArgs e)
        {
            // The timer is still running from mouse enter, so only the direction flips; leaving
            // mid-slide returns from whatever frame was reached.
            m_nGoto=1;
        }
    }
}
