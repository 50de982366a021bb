/*
 * A WPF user control that draws a column of bead images on cvsBeads and animates regrouping
 * between ten single beads and one bead. Each child image has its own TranslateTransform, and
 * child i normally rests at Y = 90 - i*10, so index 0 is at the bottom and index 9 is at Y 0. Each
 * operation builds a Storyboard and reports its end through the public EventHandler fields, which
 * lets the caller start the next step. TenToOne runs in two phases, lifting the first ten beads
 * and then sliding them sideways, while the following beads drop into the freed slots.
 * RemoveTenBead then deletes those ten without animation. BeadCount is kept beside the children
 * count and is pushed into tbNum.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;


namespace Butterfly
{
    public partial class LiveMath_Abacus_Item : UserControl
    {
        /// <summary>
        /// These handlers are attached to storyboard completion or invoked directly; when a field
        /// is null, nothing is notified. TenToOne_Completed is raised by both TenToOne and TakeOff.
        /// </summary>
        public EventHandler TenToOne_Completed = null;  // 십개가 일개로 되었을 때
        public EventHandler OneToTen_Completed = null;  // 일개가 십개로 되었을 때 모두
        public EventHandler OneToTen2_Completed = null; // 일개가 십개로 되었을 때 한개씩
        public EventHandler AddLastTenToOne_Completed = null;

        /// <summary>
        /// Static, so every instance shares it. It multiplies every duration; for example, 2 turns
        /// the 0.5 s rise in SetNum into 1 s.
        /// </summary>
        public static int RunSpeed = 1;
        /// <summary>
        /// One easing instance is reused by every animation this control creates.
        /// </summary>
        IEasingFunction AnimationFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
        /// <summary>
        /// Can differ from cvsBeads.Children.Count: TakeOff lowers it but keeps the faded images on
        /// the canvas.
        /// </summary>
        int _BeadCount;

        /// <summary>
        /// Assigned from outside. While it is null, count changes only update the field.
        /// </summary>
        public TextBlock tbNum = null;

        public LiveMath_Abacus_Item()
        {
            // Static and loaded by the first instance constructed; every later bead in every
            // instance reuses this bitmap.
            if (imgBead == null)
            {
                imgBead = new BitmapImage(new Uri(App.LocalUrl + "/books/math/bead.png"));
            }
            
            InitializeComponent();

            _BeadCount = 0;
        }

        private static BitmapImage imgBead = null;
        /// <summary>
        /// The setter rewrites tbNum on every assignment, even when the value is unchanged.
        /// </summary>
        public int BeadCount
        {
            get { return _BeadCount; }
            set 
            {
                _BeadCount = value;
                if (tbNum != null) tbNum.Text = _BeadCount.ToString(); // 개수 업데이트
            }
        }

        /// <summary>
        /// Rebuilds the column from scratch. Zero or a negative value leaves the canvas empty, but
        /// BeadCount still takes that value.
        /// </summary>
        public void SetNum(int nNum)
        {
            // 기존 구슬 삭제
            cvsBeads.Children.Clear();
            BeadCount = nNum;

            if (nNum > 0)
            {
                Storyboard PullStory = new Storyboard();
                // Each bead starts at the bottom (Y 90) and rises to its own slot. For nNum = 3
                // the targets are 90, 80 and 70.
                for (int i = 0; i < nNum; i++)
                {
                    // 새로운 구슬 생성
                    Image Bead = new Image();
                    Bead.Source = imgBead;
                    cvsBeads.Children.Add(Bead);

                    var transLateBead = new TranslateTransform();
                    transLateBead.Y = 90;
                    Bead.RenderTransform = transLateBead; // 한개씩 쌓는다.
                    var offsetBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(0.5*RunSpeed) };
                    Storyboard.SetTarget(offsetBeadAnimation, transLateBead);
                    Storyboard.SetTargetProperty(offsetBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
                    offsetBeadAnimation.To = 90 - i * 10;
                    PullStory.Children.Add(offsetBeadAnimation);
                }

                // A single storyboard makes all beads rise together over 0.5*RunSpeed seconds.
                PullStory.Begin();
            }
        }

        public void AddBead(int nCnt)
        {
            // Places beads at once, without animation.
            if (nCnt > 0)
            {
                for (int i = 0; i < nCnt; i++)
                {
                    // 새로운 구슬 생성
                    Image Bead = new Image();
                    Bead.Source = imgBead;
                    cvsBeads.Children.Add(Bead);

                    var transLateBead = new TranslateTransform();
                    // The slot comes from BeadCount, not from the children count. With BeadCount 7
                    // and nCnt 2, the beads land at Y 20 and Y 10.
                    transLateBead.Y = 90 - (BeadCount+i) * 10;
                    Bead.RenderTransform = transLateBead;
                }
                BeadCount += nCnt;
            }
        }

        /// <summary>
        /// Second phase of TenToOne. It needs at least ten children, because indices 0 to 9 are
        /// read directly.
        /// </summary>
        private void TenToOne1_Completed(object sender, EventArgs e)
        {
            Storyboard TenToOneStoryBoard = new Storyboard();
            if (TenToOne_Completed != null) TenToOneStoryBoard.Completed += TenToOne_Completed;

            for (int i = 0; i < 10; i++) // 십개의 구슬은 가운데 구슬로 모인다.
            {
                var xBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
                Storyboard.SetTarget(xBeadAnimation, (cvsBeads.Children[i] as Image).RenderTransform);
                Storyboard.SetTargetProperty(xBeadAnimation, new PropertyPath(TranslateTransform.XProperty));
                xBeadAnimation.To = -30; // 가운데 구슬 중앙값 위치.
                TenToOneStoryBoard.Children.Add(xBeadAnimation);
            }


            // Beads above the first ten fall into the bottom slots they will hold once
            // RemoveTenBead deletes indices 0 to 9; child 12, for example, goes to Y 70. This
            // takes 2 s against 1 s for the sideways move.
            for (int i = 10; i < cvsBeads.Children.Count; i++) // 나머지 구슬은 아래위로 움직인다.
            {
                var yBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2 * RunSpeed) };
                Storyboard.SetTarget(yBeadAnimation, (cvsBeads.Children[i] as Image).RenderTransform);
                Storyboard.SetTargetProperty(yBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
                yBeadAnimation.To = 90 - (i - 10) * 10;
                TenToOneStoryBoard.Children.Add(yBeadAnimation);
            }
            

            TenToOneStoryBoard.Begin(); // 실행
        }

        private void OneToTen1_Completed(object sender, EventArgs e)
        {
            // Forwards the notification with this control as the sender.
            if (OneToTen_Completed != null) OneToTen_Completed(this, e);
        }

        /// <summary>
        /// Moves only the last child, to X 30 and Y 45. BeadCount is not changed, and at least one
        /// child must exist.
        /// </summary>
        public void OneToTen() // 한개->열개 한꺼번에 붙인다.
        {
            Storyboard OneToTenStoryBoard = new Storyboard();
            OneToTenStoryBoard.Completed += OneToTen1_Completed;

            var offsetBead2Animation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
            Storyboard.SetTarget(offsetBead2Animation, (cvsBeads.Children[cvsBeads.Children.Count - 1] as Image).RenderTransform);
            Storyboard.SetTargetProperty(offsetBead2Animation, new PropertyPath(TranslateTransform.YProperty));
            // Evaluates to 45, the same height TenToOne lifts its ten beads to.
            offsetBead2Animation.To = 90 - 90 + 45; // 붙어있는 구슬이랑 같은 중앙으로

            var xBead2Animation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
            Storyboard.SetTarget(xBead2Animation, (cvsBeads.Children[cvsBeads.Children.Count - 1] as Image).RenderTransform);
            Storyboard.SetTargetProperty(xBead2Animation, new PropertyPath(TranslateTransform.XProperty));
            xBead2Animation.To = 30; // 가운데 구슬 중앙값 30
            OneToTenStoryBoard.Children.Add(offsetBead2Animation);
            OneToTenStoryBoard.Children.Add(xBead2Animation);

            OneToTenStoryBoard.Begin();

        }

        public void OneToTen2() // 한개->열개 한개씩 붙인다.
        {
            // Computed before the ten new beads are added. With 3 existing children it is 100 - 30
            // - 45 = 25.
            var nScroll = 100 - cvsBeads.Children.Count * 10 - 45; // 새로운 구슬이 추가될 경우 움직여야 하는 간격

            Storyboard OneToTenScroll = new Storyboard();
            OneToTenScroll.Completed += OneToTen2_2;
            for (int i = 0; i < 10; i++)
            {
                Image Bead = new Image();
                Bead.Source = imgBead;
                cvsBeads.Children.Add(Bead);

                var transLateBead = new TranslateTransform();
                // New beads appear at the lifted, shifted spot used by TenToOne, then slide to X 0
                // and Y nScroll together.
                transLateBead.Y = 45; // 우선 원래 있떤 구슬 중앙값 45
                transLateBead.X = -30; // 가운데 구슬의 중앙값 -30
                Bead.RenderTransform = transLateBead;

                var addTransLate = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
                Storyboard.SetTarget(addTransLate, transLateBead);
                Storyboard.SetTargetProperty(addTransLate, new PropertyPath(TranslateTransform.YProperty));
                addTransLate.To = nScroll;
                var XtransLate = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
                Storyboard.SetTarget(XtransLate, transLateBead);
                Storyboard.SetTargetProperty(XtransLate, new PropertyPath(TranslateTransform.XProperty));
                XtransLate.To = 0;
                OneToTenScroll.Children.Add(addTransLate);
                OneToTenScroll.Children.Add(XtransLate);
            }

            OneToTenScroll.Begin();
            // Updated as soon as the animation starts, so tbNum shows the new total before the
            // beads settle.
            BeadCount += 10;
        }

        /// <summary>
        /// Second phase of OneToTen2. It spreads the last ten children into their index slots. With
        /// 13 children, indices 3 to 12 go to Y 60 down to -30. At least ten children are required.
        /// </summary>
        public void OneToTen2_2(object sender, EventArgs e)
        {
            Storyboard OneToTenStoryBoard = new Storyboard();
            if (OneToTen2_Completed != null) OneToTenStoryBoard.Completed += OneToTen2_Completed;

            for (int i = 1; i <= 10; i++)
            {
                var yBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
                Storyboard.SetTarget(yBeadAnimation, (cvsBeads.Children[cvsBeads.Children.Count - i]).RenderTransform);
                Storyboard.SetTargetProperty(yBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
                yBeadAnimation.To = 90 - (cvsBeads.Children.Count - i) * 10;
                OneToTenStoryBoard.Children.Add(yBeadAnimation);
            }

            OneToTenStoryBoard.Begin();
        }

        public void TenToOne() // 열개 구슬을 하나로
        {
            Storyboard TenToOneStoryBoard = new Storyboard();
            // The second phase, TenToOne1_Completed, always runs; it raises TenToOne_Completed
            // only when a handler is set.
            TenToOneStoryBoard.Completed += TenToOne1_Completed; // ->기존 구슬은 다시 원점으로.

            for (int i = 0; i < 10; i++)
            {
                var yBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
                Storyboard.SetTarget(yBeadAnimation, (cvsBeads.Children[i] as Image).RenderTransform);
                Storyboard.SetTargetProperty(yBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
                yBeadAnimation.To = 90-90+45; // 위로 전부 이동시킨다.
                TenToOneStoryBoard.Children.Add(yBeadAnimation);
            }

            TenToOneStoryBoard.Begin();
        }


        public void AddLastTenToOne() // 마지막 열개를 일개로
        {
            Storyboard TenToOneStoryBoard = new Storyboard();
            // Only this storyboard's completion raises AddLastTenToOne_Completed.
            if (AddLastTenToOne_Completed != null) TenToOneStoryBoard.Completed += AddLastTenToOne_Completed; // 안붙인다. (가운데 구슬-십의자리에서 실행됨)

            Image Bead = new Image();
            Bead.Source = imgBead;
            // The bead is added before the target is computed, so Count - 1 is its own index. For
            // example, with 4 children beforehand it gets index 4 and moves to Y 50.
            cvsBeads.Children.Add(Bead); // 십개를 합치면 다음 구슬이 생성되어 있어야 한다.

            var transLateBead = new TranslateTransform();
            transLateBead.Y = 45; // 우선 원래 있떤 구슬 중앙값 45
            // Starts at X 30, the spot OneToTen moves a bead to, and slides back to X 0.
            transLateBead.X = 30; // 가운데 구슬의 중앙값 30
            Bead.RenderTransform = transLateBead;

            
            var yBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
            Storyboard.SetTarget(yBeadAnimation, transLateBead);
            Storyboard.SetTargetProperty(yBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
            yBeadAnimation.To = 90 - (cvsBeads.Children.Count-1) * 10;

            var xBead2Animation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(1 * RunSpeed) };
            Storyboard.SetTarget(xBead2Animation, transLateBead);
            Storyboard.SetTargetProperty(xBead2Animation, new PropertyPath(TranslateTransform.XProperty));
            xBead2Animation.To = 0;
            TenToOneStoryBoard.Children.Add(yBeadAnimation);
            TenToOneStoryBoard.Children.Add(xBead2Animation);


            TenToOneStoryBoard.Begin();


            // Incremented immediately, while the bead is still moving.
            BeadCount += 1;
        }

        public void RemoveTenBead() // 열개를 제거하여 일개로 만든다.
        {
            // Always removes index 0, ten times, so the first ten beads go. At least ten children
            // are needed. The remaining beads keep their current transforms, which is why
            // TenToOne1_Completed has already placed them at their post-removal slots.
            for (int i = 0; i < 10; i++)
            {
                cvsBeads.Children.RemoveAt(0); // 10개를 지운다.
            }
            BeadCount -= 10; // 10개 감소
        }

        private void TakeOff_Hide_Completed(object sender, EventArgs e)
        {
            // Reuses TenToOne_Completed and passes the storyboard's sender through unchanged.
            if (TenToOne_Completed != null) TenToOne_Completed(sender, e);
        }

        /// <summary>
        /// The last nCnt children fade to 0.3 opacity and rise over 2 s, but stay in cvsBeads. nCnt
        /// must not exceed the children count.
        /// </summary>
        public void TakeOff(int nCnt) // 구슬 가리기. (3을 빼면 7구슬이 남는다.)
        {
            Storyboard TakeOffStoryBoard = new Storyboard();
            TakeOffStoryBoard.Completed += TakeOff_Hide_Completed;

            for (int i = 1; i <= nCnt; i++)
            {
                var yTransform1 = (cvsBeads.Children[cvsBeads.Children.Count - i] as Image).RenderTransform as TranslateTransform;
                var yBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2 * RunSpeed) };
                Storyboard.SetTarget(yBeadAnimation, yTransform1);
                Storyboard.SetTargetProperty(yBeadAnimation, new PropertyPath(TranslateTransform.YProperty));
                // Every chosen bead moves up by the same amount, (11 - Count + nCnt)*10. With 10
                // children and nCnt 3 that is 40, so the beads at Y 0, 10 and 20 end at -40, -30
                // and -20.
                yBeadAnimation.To = yTransform1.Y - ( 11 - cvsBeads.Children.Count + nCnt ) * 10;
                TakeOffStoryBoard.Children.Add(yBeadAnimation);

                var opacityBeadAnimation = new DoubleAnimation { EasingFunction = AnimationFunction, Duration = TimeSpan.FromSeconds(2 * RunSpeed) };
                Storyboard.SetTarget(opacityBeadAnimation, (cvsBeads.Children[cvsBeads.Children.Count - i]as Image));
                Storyboard.SetTargetProperty(opacityBeadAnimation, new PropertyPath(Image.OpacityProperty));
                opacityBeadAnimation.To = 0.3;
                TakeOffStoryBoard.Children.Add(opacityBeadAnimation);
            }


            TakeOffStoryBoard.Begin();

            // Decremented immediately, so BeadCount then counts only the beads that are not faded.
            BeadCount -= nCnt;
        }
    }
}
