/*
 * Animates column-by-column addition and subtraction of numbers of up to three digits on an
 * abacus, with three bead columns for the first operand and three for the second. Abacus_Run loads
 * the digits and resets state, Run_Start starts a DispatcherTimer, and each tick (DispatchMessage)
 * works on the column at nCurIdx, ones first. Bead items report finished animations through events
 * wired in the Loaded handler, and those handlers either move nCurIdx up and restart the timer or
 * restart it for the same column, so timer ticks and completion events take turns driving the
 * sequence. Carries pass upward through bLastTenToOne; borrows work by asking a higher column to
 * break one bead into ten.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using InkPointErase;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using SLSolrerexControls;
using System.Windows.Browser;

namespace Butterfly
{
    public partial class LiveMath_Abacus : UserControl
    {
        /// <summary>
        /// Index 0 is the ones column, 1 tens, 2 hundreds; the Loaded handler fills it from cvsMain
        /// children in reverse order, so the canvas must keep that child order.
        /// </summary>
        private LiveMath_Abacus_Item[] arrNum1 = new LiveMath_Abacus_Item[3];
        /// <summary>
        /// Second-operand bead columns in the same index order; in add mode they slide up into the
        /// matching arrNum1 column.
        /// </summary>
        private LiveMath_Abacus_Item[] arrNum2 = new LiveMath_Abacus_Item[3];
        private TextBlock[] arrTBNum1 = new TextBlock[3];
        private DispatcherTimer dispTimer;
        /// <summary>
        /// Digits of the second operand, ones first; 58 gives {8, 5, 0}.
        /// </summary>
        private int[] arrN2 = new int[3];
        /// <summary>
        /// DispatchMessage acts only while this is 1; Abacus_Run and every step that moves to the
        /// next column set it.
        /// </summary>
        private int nStep;
        private int nCurIdx;
        private bool bAdd;
        private IEasingFunction AnimationFunction;
        /// <summary>
        /// Set for a column after its beads reached ten and were exchanged, telling the next column
        /// up to take one extra bead on its turn.
        /// </summary>
        private bool[] bLastTenToOne = new bool[3];
        public LiveMath_Abacus()
        {
            InitializeComponent();
            bAdd = true;
            this.bLastTenToOne[0] = false;
            this.bLastTenToOne[1] = false;
            this.bLastTenToOne[2] = false;
            dispTimer = new DispatcherTimer();
            // One-second default between steps; Run_Speed changes it.
            dispTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
            dispTimer.Tick += new EventHandler(DispatchMessage);
            nStep = 0;
            nCurIdx = 0;
            AnimationFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
            this.LayoutRoot.Background = new ImageBrush() { ImageSource = new BitmapImage(new Uri(App.LocalUrl + "/books/math/abacus.png")) };
        }
        void DispatchMessage(object sender, EventArgs e)
        {
            // The timer is stopped before any animation so no further tick runs until a completion
            // handler starts it again.
            if (nStep == 1)
            {
                dispTimer.Stop();
                if (bAdd)
                {
                    // A column is animated even with a zero digit when the column below carried,
                    // so the carry still gets added.
                    if (arrN2[nCurIdx] > 0 || (nCurIdx > 0 && bLastTenToOne[nCurIdx - 1]))
                    {
                        Storyboard storyboard = new Storyboard();
                        storyboard.Completed += new EventHandler(Step1_Add_Completed);
                        // Carry-only columns get a 0.1 s move instead of the 2 s slide.
                        DoubleAnimation animation = new DoubleAnimation()
                        {
                            EasingFunction = this.AnimationFunction,
                            Duration = TimeSpan.FromSeconds(arrN2[nCurIdx] == 0 ? 0.1 : 2),
                        };
                        Storyboard.SetTarget(animation, arrNum2[nCurIdx].RenderTransform);
                        Storyboard.SetTargetProperty(animation, new PropertyPath(TranslateTransform.YProperty));
                        // With 7 beads already in the first-operand column, To = (11 - 7) * 10 =
                        // 40.
                        animation.To = (11 - arrNum1[nCurIdx].BeadCount) * 10;//增加还能上升的大小 
                        storyboard.Children.Add(animation);
                        storyboard.Begin();
                    }
                    else
                    {
                        // On the hundreds column there is no next column, so the run ends here
                        // with the timer stopped.
                        if (nCurIdx < 2)
                        {
                            nCurIdx++;
                            nStep = 1;
                            dispTimer.Start();
                        }
                    }
                }
                else
                {
                    if (arrN2[nCurIdx] == 0)
                    {
                        if (nCurIdx < 2)
                        {
                            nCurIdx++;
                            nStep = 1;
                            dispTimer.Start();
                        }
                    }
                    else
                    {
                        // With enough beads the digit is removed directly; otherwise the next
                        // column up breaks a bead into ten, or the one above it when the next is
                        // empty, and Step_OneToTen_Completed plus later ticks finish the borrow.
                        if (arrNum1[nCurIdx].BeadCount >= arrN2[nCurIdx])
                        {
                            arrNum1[nCurIdx].TakeOff(arrN2[nCurIdx]);
                        }
                        else
                        {
                            if (arrNum1[nCurIdx + 1].BeadCount > 0)
                                arrNum1[nCurIdx + 1].OneToTen();
                            else
                                arrNum1[nCurIdx + 2].OneToTen();
                        }
                    }
                }
            }
        }
        public void Step1_Add_Completed(object sender, EventArgs e)
        {
            // The slid beads join the first operand's column, and the second-operand column is
            // emptied and moved back to Y = 0 so the next run starts from rest.
            arrNum1[nCurIdx].AddBead(arrNum2[nCurIdx].BeadCount);
            arrNum2[nCurIdx].SetNum(0);
            TranslateTransform tt = (TranslateTransform)this.arrNum2[nCurIdx].RenderTransform;
            tt.Y = 0;
            // A pending carry is cleared before AddLastTenToOne so that, when its completion calls
            // back into this method, the second pass skips this branch and goes on to the ten
            // check.
            if (nCurIdx > 0 && bLastTenToOne[nCurIdx - 1])
            {
                bLastTenToOne[nCurIdx - 1] = false;
                arrNum1[nCurIdx].AddLastTenToOne();
                arrNum1[nCurIdx - 1].RemoveTenBead();
            }
            else if (arrNum1[nCurIdx].BeadCount >= 10)
            {
                arrNum1[nCurIdx].TenToOne();
                bLastTenToOne[nCurIdx] = true;
            }
            else
            {
                bLastTenToOne[nCurIdx] = false;
                if (nCurIdx < 2)
                {
                    nCurIdx++;
                    nStep = 1;
                    dispTimer.Start();
                }
            }
        }
        /// <summary>
        /// Re-enters the add completion so a column that just took a carry is itself checked for
        /// reaching ten.
        /// </summary>
        public void Step_AddLastTenToOne_Completed(object sender, EventArgs e)
        {
            Step1_Add_Completed(sender, e);
        }
        public void Step_TenToOne_Completed(object sender, EventArgs e)
        {
            if (nCurIdx < 2)
            {
                nCurIdx++;
                nStep = 1;
                dispTimer.Start();
            }
        }
        public void Step_OneToTen_Completed(object sender, EventArgs e)
        {
            // The sender is compared with each column to find which one broke a bead; the column
            // below receives ten through OneToTen2, and the sender loses one bead from its canvas
            // and its count. The ones column has nothing below, so the loop stops at index 1.
            for (int i = 2; i > 0; i--)
            {
                if (sender.Equals(arrNum1[i]))
                {
                    arrNum1[i - 1].OneToTen2();
                    this.arrNum1[i].cvsBeads.Children.RemoveAt(this.arrNum1[i].cvsBeads.Children.Count - 1);
                    this.arrNum1[i].BeadCount -= 1;
                }
            }
        }
        public void Step_OneToTen2_Completed(object sender, EventArgs e)
        {
            // Restarts ticks with nCurIdx unchanged so the same column retries its subtraction;
            // after a borrow from two columns up, the next tick finds the middle column now holds
            // beads and borrows from it.
            dispTimer.Start();
        }
        private void LiveMath_Abacus_Loaded(object sender, RoutedEventArgs e)
        {
            arrNum1[0] = (LiveMath_Abacus_Item)cvsMain.Children[2];
            arrNum1[1] = (LiveMath_Abacus_Item)cvsMain.Children[1];
            arrNum1[2] = (LiveMath_Abacus_Item)cvsMain.Children[0];
            arrNum1[0].TenToOne_Completed += new EventHandler(Step_TenToOne_Completed);//注册完成事件
            arrNum1[1].TenToOne_Completed += new EventHandler(Step_TenToOne_Completed);
            arrNum1[2].TenToOne_Completed += new EventHandler(Step_TenToOne_Completed);
            arrNum1[0].OneToTen_Completed += new EventHandler(Step_OneToTen_Completed);
            arrNum1[1].OneToTen_Completed += new EventHandler(Step_OneToTen_Completed);
            arrNum1[2].OneToTen_Completed += new EventHandler(Step_OneToTen_Completed);
            arrNum1[0].OneToTen2_Completed += new EventHandler(Step_OneToTen2_Completed);
            arrNum1[1].OneToTen2_Completed += new EventHandler(Step_OneToTen2_Completed);
            arrNum1[2].OneToTen2_Completed += new EventHandler(Step_OneToTen2_Completed);
            arrNum1[0].AddLastTenToOne_Completed += new EventHandler(Step_AddLastTenToOne_Completed);
            arrNum1[1].AddLastTenToOne_Completed += new EventHandler(Step_AddLastTenToOne_Completed);
            arrNum1[2].AddLastTenToOne_Completed += new EventHandler(Step_AddLastTenToOne_Completed);

            // Second-operand columns and digit labels also come from fixed child positions, again
            // in reverse order.
            arrNum2[0] = (LiveMath_Abacus_Item)cvsMain.Children[5];
            arrNum2[1] = (LiveMath_Abacus_Item)cvsMain.Children[4];
            arrNum2[2] = (LiveMath_Abacus_Item)cvsMain.Children[3];
            arrTBNum1[0] = (TextBlock)cvsMain.Children[8];
            arrTBNum1[1] = (TextBlock)cvsMain.Children[7];
            arrTBNum1[2] = (TextBlock)cvsMain.Children[6];
            // Each first-operand column is given its digit label.
            arrNum1[0].tbNum = arrTBNum1[0];
            arrNum1[1].tbNum = arrTBNum1[1];
            arrNum1[2].tbNum = arrTBNum1[2];
        }
        public void Abacus_Run(int nNum1, int nNum2, bool badd)
        {
            // nNum1 = 347 puts 7, 4 and 3 in the ones, tens and hundreds columns; digits above the
            // hundreds are dropped.
            arrNum1[0].SetNum(nNum1 % 10);
            arrNum1[1].SetNum((nNum1 / 10) % 10);
            arrNum1[2].SetNum((nNum1 / 100) % 10);
            arrTBNum1[0].Text = (nNum1 % 10).ToString();
            arrTBNum1[1].Text = ((nNum1 / 10) % 10).ToString();
            arrTBNum1[2].Text = ((nNum1 / 100) % 10).ToString();
            this.bAdd = badd;
            arrTBNum1[0].Visibility = Visibility.Visible;
            arrTBNum1[1].Visibility = Visibility.Visible;
            arrTBNum1[2].Visibility = Visibility.Visible;
            arrN2[0] = nNum2 % 10;
            arrN2[1] = (nNum2 / 10) % 10;
            arrN2[2] = (nNum2 / 100) % 10;
            if (bAdd)
            {
                arrNum2[0].SetNum(arrN2[0]);
                arrNum2[1].SetNum(arrN2[1]);
                arrNum2[2].SetNum(arrN2[2]);
            }
            else
            {
                // In subtract mode the second operand is shown with no beads; its digits in arrN2
                // are taken straight off the first operand's columns.
                arrNum2[0].SetNum(0);
                arrNum2[1].SetNum(0);
                arrNum2[2].SetNum(0);
            }
            this.bLastTenToOne[0] = false;
            this.bLastTenToOne[1] = false;
            this.bLastTenToOne[2] = false;
            // Step 1 at the ones column is armed, but ticks only begin when Run_Start starts the
            // timer.
            nStep = 1;
            nCurIdx = 0;
            dispTimer.Stop();

            this.btnClc.IsEnabled = true;
        }
        private void Run_Speed(object sender, RoutedEventArgs e)
        {
            if (sender.GetType() == typeof(RadioButton))
            {
                RadioButton rb = (RadioButton)sender;
                // Content "慢" selects slow mode: item animations use RunSpeed 3 and ticks come
                // every 4 s; any other radio button restores 1 and 1 s.
                if (rb.Content.ToString() == "慢")
                {
                    LiveMath_Abacus_Item.RunSpeed = 3;
                    dispTimer.Interval = new TimeSpan(0, 0, 0, 4, 0);
                }
                else
                {
                    LiveMath_Abacus_Item.RunSpeed = 1;
                    dispTimer.Interval = new TimeSpan(0, 0, 0, 1, 0);
                }
            }
        }
        private void Run_Start(object sender, RoutedEventArgs e)
        {
            // btnClc stays disabled during the run until the next Abacus_Run enables it again.
            this.btnClc.IsEnabled = false;
            dispTimer.Start();
        }
    }
}
