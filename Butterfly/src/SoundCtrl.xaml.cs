/*
 * Gives a speaker image a hover effect: on enter its translate transform moves it 32 pixels left,
 * and on leave it moves back to 0.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class SoundCtrl : UserControl
    {
        public SoundCtrl()
        {
            InitializeComponent();
        }

        private void Speaker_Enter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img = (Image)sender;

                // The cast requires the image's RenderTransform to be a TranslateTransform; with
                // no transform set, the null check skips the move.
                TranslateTransform tElement = (TranslateTransform)img.RenderTransform;

                if (tElement != null)
                    tElement.X = -32;
            }
        }

        private void Speaker_Leave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Image))
            {
                Image img = (Image)sender;

                TranslateTransform tElement = (TranslateTransform)img.RenderTransform;

                if (tElement != null)
                    tElement.X = 0;
            }
        }
    }
}
