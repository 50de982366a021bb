/*
 * Shows one character with up to four readings, each of which may link to a sound that is fetched
 * on first use and kept as a stream for replay. Clicking a reading plays only that reading. Play
 * walks the readings in order: each one ends through Media_PlayEnded, which reports the visit and
 * starts the next. nCurLoading and nCurPlaying tie a pending download and the media end back to
 * the reading that asked for them, and only one download runs at a time.
 */
namespace Butterfly
{
	public partial class LivePage_Char_Item : System.Windows.Controls.UserControl
	{
		public event System.Windows.RoutedEventHandler CharItem_PlayEnded;
		public event System.EventHandler CharItem_Visited;
		private System.Windows.Controls.MediaElement itemMedia;
		/// <summary>
		/// Sound streams and sound names share slot numbers with stkPane's children; an empty name
		/// marks a reading that has no sound.
		/// </summary>
		private System.IO.Stream[] eleStream;
		private string[] eleText;
		public char xChar;
		/// <summary>
		/// Slot of the pending download, or -1 when there is none, which lets PlayItem start a new
		/// one.
		/// </summary>
		private int nCurLoading;
		/// <summary>
		/// Slot started last; Media_PlayEnded colours it back and plays the reading after it.
		/// </summary>
		private int nCurPlaying;
		private System.Windows.Media.Color backColor;
		/// <summary>
		/// True only during a Play sequence; a single click leaves it false, so playback stops
		/// after that reading.
		/// </summary>
		private bool bPlaying;

		public LivePage_Char_Item(char xchar)
		{
			InitializeComponent();
			itemMedia = new System.Windows.Controls.MediaElement();
			itemMedia.Volume = 0.8;
			itemMedia.MediaEnded += Media_PlayEnded;
			eleStream = new System.IO.Stream[4];
			eleText = new string[]{"", "", "", ""};
			nCurLoading = -1;
			nCurPlaying = -1;
			xChar = xchar;
			CharItem_PlayEnded = null;
			CharItem_Visited = null;
			LayoutRoot.Children.Add(itemMedia);
			backColor = System.Windows.Media.Colors.White;
			bPlaying = false;
		}
		/// <summary>
		/// Clearing bPlaying ends a sequence, but a download that is already pending still plays
		/// its reading when it arrives.
		/// </summary>
		public void Stop()
		{
			bPlaying = false;
			itemMedia.Stop();
		}
		/// <summary>
		/// The first two characters go to the two name blocks; an empty name leaves both as they
		/// were.
		/// </summary>
		public void SetItemName(string strname)
		{
			if (strname.Length > 0)
				tbName1.Text = strname.Substring(0, 1);
			if (strname.Length > 1)
				tbName2.Text = strname.Substring(1, 1);
		}
		private void SetItemColor(int nitem, System.Windows.Media.Color clr)
		{
			// Only readings with a sound are coloured; one without keeps its plain look.
			if (nitem < stkPane.Children.Count && eleText[nitem].Length > 0)
			{
				if (stkPane.Children[nitem].GetType() == typeof(System.Windows.Controls.TextBlock))
				{
					System.Windows.Controls.TextBlock tb = (System.Windows.Controls.TextBlock)stkPane.Children[nitem];
					tb.Foreground = new System.Windows.Media.SolidColorBrush (clr);
				}
			}
		}
		private void Sound_DownLoadCompleted(object sender, System.Net.OpenReadCompletedEventArgs e)
		{
			// On error the slot stays null, so a later click tries the download again, and the
			// reading goes on as if its sound had ended.
			if (e.Error == null)
			{
				// Stores the stream in the slot that asked for it, so later clicks replay it
				// without a new download.
				if (nCurLoading != -1)
				{
					eleStream[nCurLoading] = e.Result;
					PlayItem(nCurLoading);
				}
			}

			nCurLoading = -1;
			if (e.Error != null) Media_PlayEnded(this, null);
		}
		private void CharItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// The clicked block is found by its position among stkPane's children, and that
			// position is also its sound slot.
			for (int i = 0; i < stkPane.Children.Count; i++)
			{
				if (stkPane.Children[i].Equals(sender))
				{
					PlayItem(i);
					return;
				}
			}

		}
		public void PlayItem(int index)
		{
			// Only four sound slots exist.
			if (index >= 4)
				return;
			// A reading added without a sound name has nothing to download: it ends at once.
			if (eleText[index].Length == 0)
			{
				nCurPlaying = index;
				Media_PlayEnded(this, null);
				return;
			}
			SetItemColor(index, System.Windows.Media.Colors.Red);
			bdItem.BorderBrush = new System.Windows.Media.SolidColorBrush (System.Windows.Media.Colors.Red);
			if (eleStream[index] == null)
			{
				// While another download is pending, a request for an uncached reading is dropped,
				// and its red highlight is taken back.
				if (nCurLoading == -1)
				{
					nCurPlaying = index;
					nCurLoading = index;
					System.Net.WebClient oWebclient = new System.Net.WebClient();
					oWebclient.OpenReadCompleted += Sound_DownLoadCompleted;
					// The path is built from the character's code in hex, so 'A' gives 41,
					// followed by the sound name and .wav.mp3.
					string strUrl = App.LocalUrl + "/books/cc/" + System.Convert.ToString(xChar, 16) + "/" + eleText[index] + ".wav.mp3";
					oWebclient.OpenReadAsync(new System.Uri (strUrl));
				}
				else
					SetItemColor(index, System.Windows.Media.Colors.Blue);
			}
			else
			{
				// A cached stream is set again and played from the start.
				nCurPlaying = index;
				itemMedia.Stop();
				itemMedia.SetSource(eleStream[index]);
				itemMedia.Play();
			}

		}

		public void Play()
		{
			bPlaying = true;
			PlayItem(0);
		}
		/// <summary>
		/// Since eleText has four slots, a reading with a sound may only be among the first four
		/// added.
		/// </summary>
		public void AddItem(string stritem, string strsound)
		{
			System.Windows.Controls.TextBlock tb = new System.Windows.Controls.TextBlock();
			tb.Text = stritem;
			tb.FontSize = 24;
			if (App.fsSimsun != null)
			{
				tb.FontSource = App.fsSimsun;
				tb.FontFamily = new System.Windows.Media.FontFamily("Simsun");
			}
			tb.Margin = new System.Windows.Thickness (6, 3, 6, 0);
			tb.FontWeight = System.Windows.FontWeights.Bold;
			tb.Opacity = 0.9;
			stkPane.Children.Add(tb);
			if (strsound.Length > 0)
			{
				eleText[stkPane.Children.Count - 1] = strsound;
				tb.Cursor = System.Windows.Input.Cursors.Hand;
				tb.Foreground = new System.Windows.Media.SolidColorBrush (System.Windows.Media.Colors.Blue);
				tb.MouseLeftButtonDown += CharItem_MouseLeftButtonDown;
			}
		}
		public void SetWidth(double width)
		{
			stkPane.Width = width - 20;
		}
		public void SetBackground(System.Windows.Media.Color clr)
		{
			backColor = clr;
			bdItem.Background = new System.Windows.Media.SolidColorBrush (clr);
		}
		/// <summary>
		/// Runs after every reading, whether its sound ended, failed to load or never existed. It
		/// resets the border and the colour, then, during a Play sequence, moves to the next
		/// reading.
		/// </summary>
		private void Media_PlayEnded(object sender, System.Windows.RoutedEventArgs e)
		{

			if (CharItem_Visited != null)
				CharItem_Visited(this, null);
			bdItem.BorderBrush = new System.Windows.Media.SolidColorBrush (backColor);
			SetItemColor(nCurPlaying, System.Windows.Media.Colors.Blue);
			if (bPlaying == false)
				return;
			if (nCurPlaying + 1 < stkPane.Children.Count)
				PlayItem(nCurPlaying + 1);
			else
			{

				// bPlaying is cleared only when a CharItem_PlayEnded handler is attached.
				if (CharItem_PlayEnded != null)
				{
					bPlaying = false;
					CharItem_PlayEnded(this, null);
				}
			}

		}
	}
}
