/*
 * Displays a number string in tbNum and gives hover feedback by sliding the background image imgBG
 * 48 units left while the pointer is over a Canvas, then back to its resting position when the
 * pointer leaves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class LiveMath01_Num : UserControl
    {
        string strText;

        public LiveMath01_Num()
        {
            // Required to initialize variables
            InitializeComponent();
        }

        /// <summary>
        /// Setting Text updates both the backing field and the visible tbNum; reading returns the
        /// field, not tbNum.Text.
        /// </summary>
        public string Text
        {
            get { return strText; }
            set 
            { 
                strText = value;
                tbNum.Text = value;
            }
        }

        private void Image_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                TranslateTransform tt = (TranslateTransform)imgBG.RenderTransform;
                tt.X = -48;
            }
        }

        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                TranslateTransform tt = (TranslateTransform)imgBG.RenderTransform;
                tt.X = 0;
            }
        }
    }
}
