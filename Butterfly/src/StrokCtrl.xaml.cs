/*
 * Shows one character as a stack of stroke images on a canvas and, from a slide-out menu, lets the
 * user play the strokes back, trace them or write freely in ink. CreateStrock resets the control
 * for a character and shows a single preview image. The first menu click calls InitStrokImage,
 * which loads the whole character and one masked image per stroke. InitStrok sets those masks to
 * shown or hidden. WriteOneStrock and OneStrock_Completed then chain one two-second storyboard per
 * stroke, driven by curStrok, while nState keeps the mouse handlers from moving the menu during a
 * demo or trace.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Collections.Generic;
using InkPointErase;

namespace Butterfly
{
    public partial class StrokCtrl : UserControl
    {
        private InkPointErase.InkCollector _inkCollector;
        private IEasingFunction AnimationFunction;
        /// <summary>
        /// Shared by every instance and loaded by the first constructor that finds it null;
        /// StrockLoaded applies it to the stroke canvas.
        /// </summary>
        private static ImageBrush bmpBackground=null;
        /// <summary>
        /// Index 0 holds the unmasked whole-character image; each later index n holds the image of
        /// stroke n, in the order given by strStrokOrder.
        /// </summary>
        private List<Image> strockImages;
        /// <summary>
        /// Stroke being animated, counted from 1; 0 means no stroke chain is running, which
        /// StrokAnimate checks before starting one.
        /// </summary>
        private int curStrok;
        /// <summary>
        /// One letter per stroke giving its writing direction; its length sets how many stroke
        /// images are loaded.
        /// </summary>
        private string strStrokOrder;
        // 0 无动作, 1 演示， 2 跟写
        private int nState;

        public event RoutedEventHandler Strok_ScaleStart;
        public event EventHandler Strok_Visited;

        /// <summary>
        /// When false, ViewMenu drops the fifth menu entry and MI_MouseLeftButtonDown ignores the
        /// scale choices.
        /// </summary>
        public bool bCanScale;
        /// <summary>
        /// Set once the stroke images for the current character exist, or at once in text-only
        /// mode, so InitStrokImage loads them only once per CreateStrock.
        /// </summary>
        private bool bCreated;
        /// <summary>
        /// Lowercase hexadecimal code of the character, used as the folder name of its images; an
        /// empty value marks a cleared control and makes most methods return early.
        /// </summary>
        private string _strCharId;
        private string _strChar;
        /// <summary>
        /// When set before CreateStrock, the character is shown as text in tbStrok and the menu
        /// neither opens on hover nor reacts to clicks.
        /// </summary>
        public bool bOnlyText;
        private bool bFontSet;

        public StrokCtrl()
        {
            if(bmpBackground == null) bmpBackground = new ImageBrush { ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/bg.png")) };

            // Required to initialize variables
            InitializeComponent();

            strockImages = new List<Image>();

            AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            curStrok = 0;
            nState = 0;
            bCanScale = true;

            // The collector works on inkCanvas and draws new ink with the attributes set below:
            // black, six units wide and high.
            _inkCollector = new InkPointErase.InkCollector(inkCanvas);

            //笔参数签名
            System.Windows.Ink.DrawingAttributes da = new System.Windows.Ink.DrawingAttributes();
            da.Color = Colors.Black;
            da.OutlineColor = Colors.Black;
            da.Width = da.Height = 6;
            _inkCollector.DefaultDrawingAttributes = da;
            Strok_ScaleStart = null;
            Strok_Visited = null;

            bCreated = false;
            _strCharId = "";
            bOnlyText = false;
            bFontSet = false;
        }

        private void StrockLoaded(object sender, RoutedEventArgs e)
        {
            strokcanvas.Background = bmpBackground;
        }

        public void CreateStrock(char cChar,string strokorder)
        {
            // SimSun is applied once, to tbStrok and to each TextBlock that is the child of a
            // Border in the menu stack panel; while App.fsSimsun is null the step is retried on
            // every call.
            if(!bFontSet && App.fsSimsun!=null)
            {
                if(menuBorder.Child!=null && menuBorder.Child.GetType() == typeof(StackPanel))
                {
                    StackPanel spmenu = (StackPanel)menuBorder.Child;
                    for(int i = 0; i < spmenu.Children.Count; i++)
                    {
                        if(spmenu.Children[i].GetType() == typeof(Border))
                        {
                            Border border=(Border)spmenu.Children[i];
                            if(border.Child != null && border.Child.GetType() == typeof(TextBlock))
                            {
                                TextBlock tb = (TextBlock)border.Child;
                                tb.FontSource =App.fsSimsun;
                                tb.FontFamily = new FontFamily("simsun");
                            }
                        }
                    }
                }
                tbStrok.Margin = new Thickness(0, 20, 0, 0);
                tbStrok.FontSource = App.fsSimsun;
                tbStrok.FontFamily = new FontFamily("simsun");
                bFontSet = true;
            }

            _strChar = cChar.ToString();
            // For example the character 中 (code 0x4E2D) gives "4e2d", so its images come from
            // /books/cc/4e2d/.
            _strCharId = Convert.ToString((int)cChar, 16);
            if (_strCharId.Length == 0) return;
            // Old ink, stroke images and the stroke position are dropped so nothing from the
            // previous character shows or keeps animating.
            if (inkCanvas.Strokes!= null) inkCanvas.Strokes.Clear();
            inkCanvas.Visibility = Visibility.Collapsed;
            strockImages.Clear();
            int nCount = strokcanvas.Children.Count;
            // Walks backwards because RemoveAt shifts the later children down; only Image children
            // go, so inkCanvas, menuCanvas and tbStrok stay.
            for (int i = nCount-1;i >=0;i--)
            {
                if(strokcanvas.Children[i].GetType() == typeof(Image) )
                {
                    strokcanvas.Children.RemoveAt(i);
                }
            }

            curStrok = 0;
            nState = 0;
            // Cleared so the next menu click rebuilds the stroke images for the new character.
            bCreated = false;
            strStrokOrder = strokorder;

            if(bOnlyText)
            {
                tbStrok.Text = _strChar;
                tbStrok.Visibility = Visibility.Visible;
                bCreated = true;
            }
            else
            {
                tbStrok.Visibility = Visibility.Collapsed;

                // Only the sf.png preview is loaded here, at the same offset as the stroke images;
                // the per-stroke images wait for the first menu click.
                Image imgStrokBg = (Image)XamlReader.Load("<Image xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Canvas.Left=\"11\" Canvas.Top=\"-14\"/>");
                imgStrokBg.Source = new BitmapImage(new Uri(App.LocalUrl+"/books/cc/" + _strCharId + "/sf.png"));
                strockImages.Add(imgStrokBg);
                strokcanvas.Children.Add(imgStrokBg);            
            }
            // Images keep z-index 0, so ink is drawn over the character, the menu over the ink and
            // the text over everything.
            Canvas.SetZIndex(inkCanvas, 1);
            Canvas.SetZIndex(menuCanvas, 2);
            Canvas.SetZIndex(tbStrok, 10);
        }

        private void InitStrokImage()
        {
            if (_strCharId.Length == 0) return;
            // Repeated menu clicks reuse the loaded images; the preview from CreateStrock is
            // removed and replaced by se.png at index 0.
            if (bCreated) return;
            bCreated = true;
            strockImages.Clear();
            int nCount = strokcanvas.Children.Count;
            for (int i = nCount - 1; i >= 0; i--)
            {
                if (strokcanvas.Children[i].GetType() == typeof(Image))
                {
                    strokcanvas.Children.RemoveAt(i);
                }
            }

            Image imgStrokBg = (Image)XamlReader.Load("<Image xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Canvas.Left=\"11\" Canvas.Top=\"-14\"/>");
            imgStrokBg.Source = new BitmapImage(new Uri(App.LocalUrl+"/books/cc/" + _strCharId + "/se.png"));
            strockImages.Add(imgStrokBg);
            strokcanvas.Children.Add(imgStrokBg);
            for(int i = 0; i < strStrokOrder.Length; i++)
            {
                // Each stroke image gets a four-stop mask: stops 0 and 1 are transparent, stops 2
                // and 3 opaque. With the offsets 0, 0, 0, 1 given here the opaque part covers the
                // whole gradient, so the stroke starts fully shown.
                string strokbg = "<Image xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Canvas.Left=\"11\" Canvas.Top=\"-14\" >" +
                               "<Image.OpacityMask><LinearGradientBrush StartPoint=\"0,1\" EndPoint=\"0,0\"><GradientStop Offset=\"0\" Color=\"#00000000\" /><GradientStop Offset=\"0\" Color=\"#00000000\" /><GradientStop Offset=\"0\" Color=\"#FF000000\" /><GradientStop Offset=\"1\" Color=\"#FF000000\" /></LinearGradientBrush></Image.OpacityMask></Image>";

                Image imgStrokBgT = (Image)XamlReader.Load(strokbg);
                // Names are padded to two digits: the first stroke loads s01.png, the tenth
                // s10.png.
                if(i + 1 < 10)
                    imgStrokBgT.Source = new BitmapImage(new Uri(App.LocalUrl+"/books/cc/" + _strCharId + "/s0" + (i + 1) + ".png"));
                else
                    imgStrokBgT.Source = new BitmapImage(new Uri(App.LocalUrl+"/books/cc/" + _strCharId + "/s" + (i + 1) + ".png"));
                strockImages.Add(imgStrokBgT);
                strokcanvas.Children.Add(imgStrokBgT);
            }
        }

        /// <summary>
        /// In a mask only alpha counts, so the colour set here decides how strong the strokes look:
        /// alpha 224 gives a dark stroke, 48 a faint one for tracing.
        /// </summary>
        private void InitStrok(bool bvisible, Color clr)
        {
            if (_strCharId.Length == 0) return;
            // Starts at 1 because the whole-character image at index 0 has no opacity mask.
            for(int i = 1; i < strockImages.Count; i++)
            {
                LinearGradientBrush stoprk = (LinearGradientBrush)strockImages[i].OpacityMask;
                if(bvisible)
                {
                    // With stops 1 and 2 at offset 0 only opaque stops remain, so the stroke is
                    // fully shown; at offset 1 the transparent part reaches the far end and the
                    // stroke is hidden.
                    stoprk.GradientStops[1].Offset = 0;
                    stoprk.GradientStops[2].Offset = 0;
                }
                else
                { 
                    stoprk.GradientStops[1].Offset = 1;
                    stoprk.GradientStops[2].Offset = 1;
                }

                stoprk.GradientStops[2].Color = clr;
                stoprk.GradientStops[3].Color = clr;
            }
        }

        private void StrokAnimate()
        {
            // Starts a chain only when none is running; if one runs, a new menu choice changes
            // only nState and the colours, and the running chain carries on with them.
            if(curStrok == 0)
            {
                curStrok = 1;
                WriteOneStrock();
            }
        }

        private void OneStrock_Completed(object sender, EventArgs e)
        {
            // With the order "hsp" there are four images, so strokes 1 to 3 play and the chain
            // ends after the third.
            if (curStrok + 1 < strockImages.Count)
            {
                curStrok = curStrok + 1;
                WriteOneStrock();
            }
            else
            {
                curStrok = 0;
                // After a trace the menu is brought back, since tracing slid it away and the mouse
                // handlers leave it alone while nState is 2.
                if (nState == 2) ViewMenu(true);
                nState = 0;
            }
        }

        private void WriteOneStrock()
        {
            // A menu choice that sets nState to 0 stops the chain at the next stroke, and curStrok
            // goes back to 0 so that a later demo or trace starts a new chain.
            if (nState == 0 || curStrok >= strockImages.Count)
            {
                curStrok = 0;
                return;
            }
            // Stroke n uses image n and direction letter n-1 of strStrokOrder.
            LinearGradientBrush opacityMask = (LinearGradientBrush)strockImages[curStrok].OpacityMask;
            if(curStrok <= strStrokOrder.Length)
            {
                //h:横 s:竖 p:撇 n:捺 d:点 z:折 t:提
                if (strStrokOrder[curStrok-1] == 'h')
                {
                    // Offset 0 lies at StartPoint and the opaque part grows from EndPoint toward
                    // it, so a horizontal stroke appears from left to right.
                    opacityMask.StartPoint = new Point(1, 0);
                    opacityMask.EndPoint = new Point(0, 0);
                }
                else if (strStrokOrder[curStrok-1] == 's')
                {
                    // Appears from top to bottom.
                    opacityMask.StartPoint = new Point(0, 1);
                    opacityMask.EndPoint = new Point(0, 0);
                }
                else if (strStrokOrder[curStrok-1] == 'p')
                {
                    // Appears from the top right toward the bottom left.
                    opacityMask.StartPoint = new Point(0, 1);
                    opacityMask.EndPoint = new Point(1,0);
                }
                else if (strStrokOrder[curStrok-1] == 't')
                {
                    // Appears from the bottom left toward the top right.
                    opacityMask.StartPoint = new Point(1, 0);
                    opacityMask.EndPoint = new Point(0,1);
                }
                else if (strStrokOrder[curStrok-1] == 'z' || strStrokOrder[curStrok-1] == 'n' || strStrokOrder[curStrok-1] == 'd')
                {
                    // Appears from the top left toward the bottom right; any other letter keeps
                    // the mask's points from its XAML, which give a top-to-bottom reveal.
                    opacityMask.StartPoint = new Point(1,1);
                    opacityMask.EndPoint = new Point(0,0);
                }
            }
            if (opacityMask == null) return;
            Storyboard sboard = new Storyboard();
            // When the storyboard ends, OneStrock_Completed moves on to the next stroke.
            sboard.Completed += new EventHandler(OneStrock_Completed);

            DoubleAnimation firstAnimation = new DoubleAnimation
            {
                EasingFunction = this.AnimationFunction,
                Duration = TimeSpan.FromSeconds(2)
            };
            Storyboard.SetTarget(firstAnimation, opacityMask.GradientStops[1]);
            Storyboard.SetTargetProperty(firstAnimation, new PropertyPath(GradientStop.OffsetProperty));
            // Both inner stops start at the far end, leaving a soft edge 0.05 wide, and slide to 0
            // together over two seconds with an ease-out, so the stroke grows quickly at first and
            // slows as it finishes.
            firstAnimation.From = 0.95;
            firstAnimation.To = 0;

            DoubleAnimation secondAnimation = new DoubleAnimation
            {
                EasingFunction = this.AnimationFunction,
                Duration = TimeSpan.FromSeconds(2)
            };
            Storyboard.SetTarget(secondAnimation, opacityMask.GradientStops[2]);
            Storyboard.SetTargetProperty(secondAnimation, new PropertyPath(GradientStop.OffsetProperty));
            secondAnimation.From = 1;
            secondAnimation.To = 0;

            sboard.Children.Add(firstAnimation);
            sboard.Children.Add(secondAnimation);
            sboard.Begin();
        }

        public bool IsCreated()
        {
            // True once any image is loaded; in text-only mode none is, so it stays false.
            return ((strockImages.Count > 0));
        }
        public void Clear()
        {
            // An empty id makes ViewMenu, InitStrok, InitStrokImage and the menu click handler
            // return at once.
            _strCharId = "";
            tbStrok.Visibility = Visibility.Collapsed;

            strockImages.Clear();
            // Removes every child except the menu, ink canvas and text block, walking backwards so
            // RemoveAt skips none.
            for (int i = strokcanvas.Children.Count-1; i >=0; i--)
            {
                if (!strokcanvas.Children[i].Equals(menuCanvas) &&
                    !strokcanvas.Children[i].Equals(inkCanvas)&& 
                    !strokcanvas.Children[i].Equals(tbStrok))
                    strokcanvas.Children.RemoveAt(i);
            }
        }

        private void ViewMenu(bool bview)
        {
            if (_strCharId.Length == 0) return;
            //菜单复位
            if (!bCanScale)
            {
                // Without scaling, the fifth menu entry is removed; the count check makes this
                // happen only on the first call.
                if (menuBorder.Child.GetType() == typeof(StackPanel))
                {
                    StackPanel spmenu = (StackPanel)menuBorder.Child;
                    if (spmenu.Children.Count == 5) spmenu.Children.RemoveAt(4);
                }
            }

            Storyboard sboard = new Storyboard();            
            DoubleAnimation firstAnimation = new DoubleAnimation
            {
                EasingFunction = this.AnimationFunction,
                Duration = TimeSpan.FromSeconds(1.2)
            };
            // menuBorder's render transform must be a TranslateTransform for this to animate; X 0
            // shows the menu and -52 slides it out of view.
            Storyboard.SetTarget(firstAnimation, menuBorder.RenderTransform);
            Storyboard.SetTargetProperty(firstAnimation, new PropertyPath(TranslateTransform.XProperty));
            if (bview)
            {
                firstAnimation.To = 0;
            }
            else
            {
                firstAnimation.To = -52;
            }

            sboard.Children.Add(firstAnimation);
            sboard.Begin();
        }

        private void StrokCtrl_MouseEnter(object sender, MouseEventArgs e)
        {
            // The menu opens on hover only when no demo or trace is running and the control is not
            // text-only.
            if(nState == 0 && !bOnlyText)
            {
                ViewMenu(true);
            }
        }

        private void StrokCtrl_MouseLeave(object sender, MouseEventArgs e)
        {
            if (nState == 0)
            {
                ViewMenu(false);
            }
        }

        private void StrokCtrl_MouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            if (nState == 0 && inkCanvas.Visibility == Visibility.Collapsed)
            {
                TranslateTransform tt = (TranslateTransform)menuBorder.RenderTransform;
                // A click opens the menu only from the fully hidden X of -52; a click mid-slide
                // closes it. Clicks are ignored while the ink canvas is shown.
                ViewMenu(tt.X == -52);
            }
        }

        private void MI_MouseEnter(object sender, MouseEventArgs e)
        {
            // Menu entries highlight on hover: a Border gets a blue outline and a light yellow
            // fill, a TextBlock blue text; MI_MouseLeave undoes both.
            if(sender.GetType() == typeof(Border) )
            {
                Border border = (Border)sender;
                border.BorderBrush = new SolidColorBrush(Colors.Blue);
                border.Background = new SolidColorBrush(Color.FromArgb(255, 240, 230, 140));
            }
            else if(sender.GetType() == typeof(TextBlock) )
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.Blue);
            }
        }

        private void MI_MouseLeave(object sender, MouseEventArgs e)
        {
            if(sender.GetType() == typeof(Border))
            {
                Border border = (Border)sender;
                border.BorderBrush = null;
                border.Background = null;
            }
            else if(sender.GetType() == typeof(TextBlock))
            {
                TextBlock tb = (TextBlock)sender;
                tb.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        private void MI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ignored after Clear and in text-only mode.
            if (_strCharId.Length == 0 || bOnlyText) return;
			if (sender.GetType() == typeof(Border))
			{
				Border border = (Border) sender;
				if (border.Child != null && border.Child.GetType() == typeof(TextBlock))
				{
					// Stroke images are loaded on the first choice after CreateStrock, and
					// Strok_Visited is raised with null arguments before any choice is handled.
					InitStrokImage();
					if (Strok_Visited != null)
					{
						Strok_Visited(this, null);
					}

					TextBlock tb = (TextBlock) border.Child;
					// Demonstrate: ink is cleared and hidden, all strokes are hidden and then
					// drawn one by one in dark ink.
					if (tb.Text == "演示")
					{
                        if (inkCanvas.Strokes!=null) inkCanvas.Strokes.Clear();
						InitStrok(false, Color.FromArgb(224, 0, 0, 0));
						nState = 1;
						ViewMenu(false);
						StrokAnimate();
						inkCanvas.Visibility = Visibility.Collapsed;
					}
					else if (tb.Text == "跟写")
					{
						// Trace: strokes are drawn faintly, alpha 48, one by one while the ink
						// canvas is shown for writing over them.
						InitStrok(false, Color.FromArgb(48, 0, 0, 0));
						nState = 2;
						ViewMenu(false);
						StrokAnimate();
                        if (inkCanvas.Strokes!=null) inkCanvas.Strokes.Clear();
						inkCanvas.Visibility = Visibility.Visible;
					}
					else if (tb.Text == "写")
					{
						// Write: strokes are hidden and ink is shown with no animation; nState 0
						// also stops a running chain at its next stroke.
						InitStrok(false, Color.FromArgb(224, 0, 0, 0));
						nState = 0;
						ViewMenu(false);
                        if (inkCanvas.Strokes!=null) inkCanvas.Strokes.Clear();
						inkCanvas.Visibility = Visibility.Visible;
					}
					else if (tb.Text == "擦除")
					{
						// Erase: ink is cleared and hidden and every stroke is shown complete
						// again.
						InitStrok(true, Color.FromArgb(224, 0, 0, 0));						
						nState = 0;
                        if (inkCanvas.Strokes!=null) inkCanvas.Strokes.Clear();
						inkCanvas.Visibility = Visibility.Collapsed;
					}
					else if (bCanScale && ((tb.Text == "放大" ) || (tb.Text == "缩小")))
					{
						// The handler gets the TextBlock as sender and sees its label before it
						// flips between enlarge and shrink; with no handler the label stays as it
						// is.
						ViewMenu(false);
						if (Strok_ScaleStart != null)
						{
							Strok_ScaleStart(tb, e);
                            if (tb.Text == "缩小")
                                tb.Text = "放大";
                            else
                                tb.Text = "缩小";
						}
					}
				}
			}
		}
    }
}
