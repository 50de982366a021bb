using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SLSolrerexControls
{
    /// <summary>
    /// A two-page book. Sheet 0 is the closed book: item 0 (the cover) alone on the right. Sheet
    /// s of 1 or more shows item 2s-1 on the left and item 2s on the right. The last sheet is the
    /// largest s with 2s-1 below the item count. Only the shown and turning pages are children of
    /// the book, so a page is removed when it goes out of view and gets Loaded again when it comes
    /// back; the pages a turn uncovers join the book when the turn starts, under the turning sheet.
    /// </summary>
    public partial class UCBook : UserControl
    {
        /// <summary>
        /// Raised when a turn has finished and the new spread is shown, with 2s and 2s+1 for the
        /// new sheet s. A handler may start the next turn at once.
        /// </summary>
        public event PageTurnedEventHandler OnPageTurned;
        /// <summary>
        /// Raised only when the user starts a turn on the book itself (a page corner), never for
        /// AnimateToNextPage or AnimateToPreviousPage.
        /// </summary>
        public event EventHandler OnPageTurning;

        // Duration of a turn started by a click on a page corner.
        private const int UserTurnMs = 600;

        private IDataProvider provider;
        private int sheetIndex;
        // The running turn, null when the book stands still; turnStep is +1 or -1.
        private Storyboard turnStoryboard;
        private int turnStep;
        // Two pairs of page slots take turns: the pages a turn uncovers go into the back pair when
        // it starts, so they load while it runs, and that pair comes to the front when it ends. No
        // page moves, so none is loaded twice. slots[front], slots[front + 1] show the sheet.
        private Canvas[] slots;
        private int front;

        public UCBook()
        {
            // Must run first so the markup and the page slots exist before use.
            InitializeComponent();
            slots = new Canvas[] { leftSlot, rightSlot, leftSlot2, rightSlot2 };
        }

        /// <summary>
        /// Binds the pages, goes to the cover (sheet 0) and shows it. A running turn is dropped.
        /// </summary>
        public void SetData(IDataProvider dataProvider)
        {
            StopTurn();
            provider = dataProvider;
            sheetIndex = 0;
            ShowSheet();
        }

        /// <summary>
        /// Setting jumps at once, without animation and without OnPageTurned. The value is kept
        /// within the first and last sheet. A running turn is dropped.
        /// </summary>
        public int CurrentSheetIndex
        {
            get { return sheetIndex; }
            set
            {
                StopTurn();
                sheetIndex = Clamp(value);
                ShowSheet();
            }
        }

        /// <summary>
        /// Turns one sheet forward over the given time. Does nothing on the last sheet or while a
        /// turn is running.
        /// </summary>
        public void AnimateToNextPage(int durationMs)
        {
            BeginTurn(1, durationMs);
        }

        /// <summary>
        /// Turns one sheet back over the given time. Does nothing on the cover or while a turn is
        /// running.
        /// </summary>
        public void AnimateToPreviousPage(int durationMs)
        {
            BeginTurn(-1, durationMs);
        }

        private int LastSheet()
        {
            int count = provider == null ? 0 : provider.GetCount();
            // 2s-1 < count gives s <= count/2.
            return count > 0 ? count / 2 : 0;
        }

        private int Clamp(int sheet)
        {
            int last = LastSheet();
            if (sheet > last) sheet = last;
            if (sheet < 0) sheet = 0;
            return sheet;
        }

        private bool CanTurn(int step)
        {
            if (turnStoryboard != null) return false;
            if (step > 0) return sheetIndex < LastSheet();
            return sheetIndex > 0;
        }

        /// <summary>
        /// The turning sheet swings about the spine: ScaleX 1 to -1 forward, -1 to 1 back.
        /// </summary>
        private void BeginTurn(int step, int durationMs)
        {
            if (!CanTurn(step)) return;
            if (durationMs < 0) durationMs = 0;
            turnStep = step;

            ScaleTransform st = (ScaleTransform)turnSheet.RenderTransform;
            DoubleAnimation da = new DoubleAnimation();
            da.Duration = TimeSpan.FromMilliseconds(durationMs);
            da.From = step > 0 ? 1d : -1d;
            da.To = -da.From;
            st.ScaleX = da.From.Value;
            Storyboard.SetTarget(da, st);
            Storyboard.SetTargetProperty(da, new PropertyPath(ScaleTransform.ScaleXProperty));
            PutSheet(sheetIndex + step, 2 - front);

            Storyboard sb = new Storyboard();
            sb.Children.Add(da);
            sb.Completed += new EventHandler(Turn_Completed);
            turnStoryboard = sb;
            turnSheet.Visibility = Visibility.Visible;
            sb.Begin();
        }

        private void Turn_Completed(object sender, EventArgs e)
        {
            // A turn dropped by SetData or a jump does not count.
            if (sender != turnStoryboard) return;
            // The turn is over before OnPageTurned, so a handler can start the next one.
            turnStoryboard = null;
            turnSheet.Visibility = Visibility.Collapsed;
            sheetIndex = Clamp(sheetIndex + turnStep);
            front = 2 - front;
            ShowSheet();
            if (OnPageTurned != null) OnPageTurned(sheetIndex * 2, sheetIndex * 2 + 1);
        }

        private void StopTurn()
        {
            if (turnStoryboard == null) return;
            Storyboard sb = turnStoryboard;
            turnStoryboard = null;
            sb.Stop();
            turnSheet.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Puts the pages of the current sheet into the front slots, reading the provider again,
        /// and empties and hides the back ones.
        /// </summary>
        private void ShowSheet()
        {
            PutSheet(sheetIndex, front);
            int back = 2 - front;
            slots[back].Children.Clear();
            slots[back + 1].Children.Clear();
            slots[back].Visibility = slots[back + 1].Visibility = Visibility.Collapsed;
        }

        private void PutSheet(int sheet, int pair)
        {
            slots[pair].Visibility = slots[pair + 1].Visibility = Visibility.Visible;
            PutPage(slots[pair], sheet == 0 ? null : GetPage(sheet * 2 - 1));
            PutPage(slots[pair + 1], GetPage(sheet * 2));
        }

        private UIElement GetPage(int index)
        {
            if (provider == null || index < 0 || index >= provider.GetCount()) return null;
            return provider.GetItem(index) as UIElement;
        }

        /// <summary>
        /// A page already in the slot stays, so it is not loaded again. An element has one
        /// parent, so a page is taken out of any other slot before it is added here.
        /// </summary>
        private void PutPage(Canvas slot, UIElement page)
        {
            if (page != null && slot.Children.Count == 1 && slot.Children[0] == page) return;
            slot.Children.Clear();
            if (page == null) return;
            foreach (Canvas c in slots)
                if (c.Children.Contains(page)) c.Children.Remove(page);
            slot.Children.Add(page);
        }

        /// <summary>
        /// The corners turn the page as a user's turn: OnPageTurning first, then the same turn as
        /// AnimateTo*. A click that cannot turn raises nothing.
        /// </summary>
        private void CornerPrev_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UserTurn(-1);
        }

        private void CornerNext_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UserTurn(1);
        }

        private void UserTurn(int step)
        {
            if (!CanTurn(step)) return;
            if (OnPageTurning != null) OnPageTurning(this, EventArgs.Empty);
            BeginTurn(step, UserTurnMs);
        }
    }
}
