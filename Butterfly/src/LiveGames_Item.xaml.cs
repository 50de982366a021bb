/*
 * Image tile that, on hover, shows its title panel and raises its drop shadow to 0.7 opacity, then
 * hides the title and clears the shadow when the pointer leaves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Butterfly
{
    public partial class LiveGames_Item : UserControl
    {
        private IEasingFunction AnimationFunction;

        public LiveGames_Item()
        {
            InitializeComponent();
            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
			
        }

        void LCI_MouseEnter(object sender, MouseEventArgs e)
        {
            this.tbTitle.Visibility=Visibility.Visible;
            // The cast expects the control's Effect to be a DropShadowEffect; the same holds on
            // mouse leave.
            DropShadowEffect ds = (DropShadowEffect)this.Effect;
            ds.Opacity = 0.7;
        }

        void LCI_MouseLeave(object sender, MouseEventArgs e)
        {
            this.tbTitle.Visibility = Visibility.Collapsed;
            DropShadowEffect ds = (DropShadowEffect)this.Effect;
            ds.Opacity = 0.0;
        }
		
		
		public void SetTitle(string title)
		{
			// tbTitle's Child must be a TextBlock for this cast to succeed.
			TextBlock txt = (TextBlock)tbTitle.Child;
			txt.Text = title;
		}
		
		public string ImgSource
		{
			// The getter always returns an empty string; the setter appends the value to
			// App.LocalUrl and loads a new BitmapImage from the result.
			get{return "";}
			set
			{ ImgBox.Source = new BitmapImage(new Uri(App.LocalUrl + value)); }
		}
		
		
    }
}
