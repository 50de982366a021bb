/*
 * Shows a shared exit image and slides it sideways while the pointer is over its canvas. The
 * bitmap is loaded into a static field by the first control built, and every later instance reuses
 * it. The two handlers move the image 22 units left on enter and back to 0 on leave.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;



namespace Butterfly
{
    public partial class ExitCtrl : UserControl
    {
        /// <summary>
        /// Shared by all instances, so only the first constructor requests the image.
        /// </summary>
        static BitmapImage s_imgE = null;
        public ExitCtrl()
        {
            InitializeComponent();
            if (s_imgE == null) s_imgE = new BitmapImage(new Uri(App.LocalUrl + "/books/exit.png"));
            imgCtrl.Source = s_imgE;
        }

        #region 移入移出效果
        private void Exit_MouseEnter(object sender, MouseEventArgs e)
        {
            // Acts only when the sender is a Canvas whose first child is an Image with a
            // TranslateTransform; the cast expects that transform type from markup.
            if (sender.GetType() == typeof(Canvas))
            {
                Canvas cvsTemp = (Canvas)sender;
                if (cvsTemp.Children[0].GetType() == typeof(Image))
                {
                    Image imgTemp = (Image)cvsTemp.Children[0];
                    TranslateTransform tt = (TranslateTransform)imgTemp.RenderTransform;
                    if (tt != null)
                    {
                        tt.X = -22;
                    }
                }
            }
        }

        private void Exit_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(Canvas))
            {
                Canvas cvsTemp = (Canvas)sender;
                if (cvsTemp.Children[0].GetType() == typeof(Image))
                {
                    Image imgTemp = (Image)cvsTemp.Children[0];
                    TranslateTransform tt = (TranslateTransform)imgTemp.RenderTransform;
                    if (tt != null)
                    {
                        tt.X = 0;
                    }
                }
            }
        }
        #endregion

    }
}
