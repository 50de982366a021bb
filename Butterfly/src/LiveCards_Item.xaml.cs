/*
 * Places one card of an elliptical carousel from a single angle and handles its hover feedback.
 * Setting Angle, or animating the registered Angle dependency property, runs AngleChanged.
 * AngleChanged moves the card along the ellipse and derives its scale, stacking order and opacity,
 * so cards near the bottom of the ellipse look closest. The static Opened and Flying flags are
 * shared by every card and mute all hover handling while set. The focused card reports hovering
 * through ShowCard, while the others only show or hide their drop shadow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Butterfly
{
    public partial class LiveCards_Item : UserControl,IFlyCtrl_Item
    {

        /// <summary>
        /// The callback runs for changes made through SetValue or an animation; the CLR Angle
        /// setter below calls AngleChanged directly instead.
        /// </summary>
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register("Angle",
            typeof(double), typeof(LiveCards_Item), new PropertyMetadata(0.0, OnAnglePropertyChanged));

        private IEasingFunction AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
        /// <summary>
        /// Axis holds the ellipse's horizontal and vertical semi-axes, and Center holds its centre
        /// in canvas units.
        /// </summary>
        Size Axis = new Size(300, 80);
        Point Center = new Point(300, 80);

        public LiveCards_Item()
        {
            InitializeComponent();
        }

        public double Angle
        {
            get { return _angle; }
            set
            {
                AngleChanged(_angle, value);
                _angle = value;
            }
        }

        /// <summary>
        /// Opened and Flying are static, so one value holds for every card; while either is true
        /// the hover handlers return at once.
        /// </summary>
        private static bool _opened = false;
        public static bool Opened
        { 
            get { return _opened; }
            set { _opened = value; }
        }

        private static bool _Flying = false;
        public static bool Flying
        {
            get { return _Flying; }
            set { _Flying = value; }
        }

        private double _angle = 0.0f;
        public event EventHandler ItemGetFocus;
        private bool _focused = false;
        public bool Focused
        {
            get { return _focused; }
            set
            { 
               _focused = value;
               // Effect must be a DropShadowEffect. Any change of focus hides the shadow, and
               // setting true also raises ItemGetFocus without a null check, so a handler must be
               // attached before focus is set.
               DropShadowEffect effect = (DropShadowEffect)this.Effect;
               effect.Opacity = 0;
               if (_focused == true)
               {
                   this.ItemGetFocus(this, null);
               }
            }
        }

        public string ImgSource
        {
            get 
            {
                return "";
            }
            set
            {
                ImgBox.Source = new BitmapImage(new Uri(App.LocalUrl + value));
            }
        }

        private static void OnAnglePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LiveCards_Item item = d as LiveCards_Item;
            if (d != null)
            {
                item.AngleChanged((double)e.OldValue, (double)e.NewValue);
            }
        }

        private void AngleChanged(double oldAngle, double newAngle)
        {
            _angle = newAngle;
            double nLeft,nTop;

            // Example: angle π/2 gives (300, 160), the bottom of the ellipse, and the −30/−20
            // offset puts the card at left 270, top 140. Angle 0 gives (600, 80).
            nLeft = Axis.Width * Math.Cos(newAngle) + Center.X;
            nTop = Axis.Height * Math.Sin(newAngle) + Center.Y;

            Canvas.SetLeft(this, nLeft - 30);
            Canvas.SetTop(this, nTop - 20);

            // resizeval equals sin(newAngle): 1 at the bottom and −1 at the top. At π/2 the scale
            // is 3 × 1 = 3, at 0 it is 2 × 0.6 = 1.2, and at −π/2 it is 1 × 0.6 = 0.6, so back
            // cards never shrink below 0.6.
            double resizeval = Math.Cos(newAngle - Math.PI / 2);
            double scaleval = 2 + resizeval;
            if (resizeval < 0.6) scaleval *= 0.6;
            else scaleval *= resizeval;

            // Relies on the XAML defining RenderTransform as a TransformGroup whose first child is
            // a ScaleTransform.
            ScaleTransform st = (ScaleTransform)((TransformGroup)this.RenderTransform).Children[0];
            st.ScaleX = scaleval;
            st.ScaleY = scaleval;

            // Lower cards, which have a larger top, are drawn above higher ones.
            Canvas.SetZIndex(this, (int)nTop);

            // Opacity runs from 0.4 at the top, through 0.7 at the sides, to 1.0 at the bottom.
            Opacity = 0.7 + Math.Cos(newAngle - Math.PI/2)*0.3;
        }

        public event EventHandler ShowCard;

        private void LCI_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Flying || Opened) return;
            // Tag must be set, since ToString is called on it. The card tagged "0" never raises
            // ShowCard and only gets the shadow. ShowCard carries true in its sender slot to mean
            // the pointer entered.
            if (Focused == true && this.Tag.ToString() != "0")
            {
                if (ShowCard != null) ShowCard(true, null);
            }
            else
            {
                DropShadowEffect effect = (DropShadowEffect)this.Effect;
                effect.Opacity = 0.7;
            }
        }

        private void LCI_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Flying || Opened) return;

            if (Focused == true && this.Tag.ToString() != "0")
            {
                // false in the sender slot tells the ShowCard handler the pointer has left.
                if (ShowCard != null) ShowCard(false, null);
            }
            else
            {
                DropShadowEffect effect = (DropShadowEffect)this.Effect;
                effect.Opacity = 0;
            }
        }
    }
}
