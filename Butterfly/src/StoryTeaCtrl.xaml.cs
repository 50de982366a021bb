/*
 * Shows a collapsible list of story titles under a clickable header. AddStory appends title
 * entries whose Tag holds the page id and page count. Clicking a title hides the whole control and
 * raises Goto_Story with that tag. A header click first raises I_Active, then toggles the list
 * panel cvsStory and sweeps two gradient stops when it opens. Clear empties the list and closes
 * the panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Butterfly
{
    public partial class StoryTeaCtrl : UserControl
    {
        /// <summary>
        /// This is a plain delegate field, not an event. TB_Click invokes it with the title's tag
        /// string as sender and null event args.
        /// </summary>
        public EventHandler Goto_Story;
        IEasingFunction AnimationFunction;
        /// <summary>
        /// Raised with this control as sender at the start of every header click, before the panel
        /// toggles.
        /// </summary>
        public EventHandler I_Active;
        public StoryTeaCtrl()
        {
            // Required to initialize variables
            InitializeComponent();

            I_Active = null;
            AnimationFunction = new CubicEase()
            {
                EasingMode = EasingMode.EaseOut
            };
            Goto_Story = null;
        }

        private void StoryTea_Loaded(object sender, RoutedEventArgs e)
        {
            // The background image is resolved against App.LocalUrl when the control loads.
            tbnBack.Source = new BitmapImage(new Uri(App.LocalUrl + "/books/storytea.png"));
        }

        private void STC_MouseEnter(object sender, MouseEventArgs e)
        {
            // The header goes from its resting 0.4 opacity to 0.7 while the pointer is over it.
            btnStory.Opacity = 0.7;
        }

        private void STC_MouseLeave(object sender, MouseEventArgs e)
        {
            btnStory.Opacity = 0.4;
        }

        public void Clear()
        {
            stkStory.Children.Clear();
            cvsStory.Visibility = Visibility.Collapsed;
        }

        private void TB_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.Blue);
            }
        }

        private void TB_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private void TB_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                // Without a subscriber the click is ignored and the control stays visible.
                if (Goto_Story != null)
                {
                    // The control hides itself before the handler runs.
                    Visibility = Visibility.Collapsed;
                    Goto_Story(tb.Tag, null);
                }
            }
        }

        public void AddStory(string strTitle, string strPageId, string strPageCount)
        {
            TextBlock tbTitle = new TextBlock();
            tbTitle.Text = strTitle;
            // The tag packs both values, so page id "12" with count "5" gives "12;5". The
            // Goto_Story handler receives this one string and has to split it on ';' to get both
            // values back.
            tbTitle.Tag = strPageId + ";" + strPageCount;
            tbTitle.TextAlignment = TextAlignment.Left;
            tbTitle.Cursor = Cursors.Hand;
            tbTitle.MouseEnter += new MouseEventHandler(TB_MouseEnter);
            tbTitle.MouseLeave += new MouseEventHandler(TB_MouseLeave);
            tbTitle.MouseLeftButtonDown += new MouseButtonEventHandler(TB_Click);
            tbTitle.FontSize = 14;
            // The Simsun font is applied only when App.fsSimsun has been loaded; otherwise the
            // title keeps the default font.
            if (App.fsSimsun != null)
            {
                tbTitle.FontSource = App.fsSimsun;
                tbTitle.FontFamily = new FontFamily("simsun");
            }
            stkStory.Children.Add(tbTitle);
        }

        private void STC_Click(object sender, MouseButtonEventArgs e)
        {
            // close others
            if (I_Active != null) I_Active(this, null);
            
            if (cvsStory.Visibility == Visibility.Collapsed)
            {
                cvsStory.Visibility = Visibility.Visible;
                Storyboard sb = new Storyboard();
                DoubleAnimation da1 = new DoubleAnimation { EasingFunction = this.AnimationFunction, Duration = TimeSpan.FromSeconds(1.0) };
                // Both animated stops come from lgb, which needs at least three gradient stops for
                // indices 1 and 2 to exist.
                Storyboard.SetTarget(da1, lgb.GradientStops[1]);
                Storyboard.SetTargetProperty(da1, new PropertyPath(GradientStop.OffsetProperty));
                // The offsets restart at 1 on every open, so the gradient sweeps from the far end
                // down to 0 over one second using the shared cubic ease-out.
                da1.From = 1.0;
                da1.To = 0.0;
                DoubleAnimation da2 = new DoubleAnimation { EasingFunction = this.AnimationFunction, Duration = TimeSpan.FromSeconds(1.0) };
                Storyboard.SetTarget(da2, lgb.GradientStops[2]);
                Storyboard.SetTargetProperty(da2, new PropertyPath(GradientStop.OffsetProperty));
                da2.From = 1.0;
                da2.To = 0.0;
                
                sb.Children.Add(da1);
                sb.Children.Add(da2);
                sb.Begin();
            }
            else
            {
                // Closing hides the panel at once, with no animation.
                cvsStory.Visibility = Visibility.Collapsed;
            }
            
        }

    }
}
