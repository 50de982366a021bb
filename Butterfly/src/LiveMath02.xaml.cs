/*
 * A math page control that loads its background image from App.LocalUrl and reports closing to its
 * owner through the Test_Close event. The constructor creates a one-second DispatcherTimer whose
 * tick handler is empty and does not start it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Butterfly
{
    public partial class LiveMath02 : UserControl
    {
        IEasingFunction AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut };
        DispatcherTimer dispTimer;

        /// <summary>
        /// Raised with the original sender and mouse arguments when the exit element is clicked.
        /// </summary>
        public event EventHandler Test_Close;

        public LiveMath02()
        {
            this.InitializeComponent();

            dispTimer = new DispatcherTimer();
            dispTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            dispTimer.Tick += new EventHandler(DispatchMessage);

            this.LayoutRoot.Background = new ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/math/bg_math02.jpg"))
            };          
        }
        void DispatchMessage(object sender, EventArgs e)
        {
        }
        private void OnExitTest2(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens if no handler is attached.
            if (Test_Close != null)
                Test_Close(sender, e);
        }

        private void LiveMath02_Loaded(object sender, RoutedEventArgs e)
        {
        }
     }
}
