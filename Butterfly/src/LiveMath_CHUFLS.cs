/*
 * Draws a long division on a canvas of digit text blocks: quotient, divisor and dividend rows,
 * then the product taken off, the difference left, and a second product. The Load handler must run
 * before SetFunc, because it fills the six digit arrays from the canvas children. SetFunc writes
 * every digit, hides leading zeros, hides the second subtraction line when there is only one step,
 * and shifts all rows left when the dividend is short.
 */
namespace Butterfly
{
	public partial class LiveMath_CHUFLS : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Each array holds one row's digit blocks with index 0 as the ones digit; the slots stay
		/// null until the Load handler fills them.
		/// </summary>
		private System.Windows.Controls.TextBlock[] arrNum1;
		private System.Windows.Controls.TextBlock[] arrNum2;
		private System.Windows.Controls.TextBlock[] arrNum3;
		private System.Windows.Controls.TextBlock[] arrNum4;
		private System.Windows.Controls.TextBlock[] arrNum5;
		private System.Windows.Controls.TextBlock[] arrNum6;
		public LiveMath_CHUFLS()
		{
			arrNum1 = new System.Windows.Controls.TextBlock[3];
			arrNum2 = new System.Windows.Controls.TextBlock[2];
			arrNum3 = new System.Windows.Controls.TextBlock[3];
			arrNum4 = new System.Windows.Controls.TextBlock[3];
			arrNum5 = new System.Windows.Controls.TextBlock[3];
			arrNum6 = new System.Windows.Controls.TextBlock[3];
			InitializeComponent();
		}


		/// <summary>
		/// Uses integer division, so a zero nNum2 throws and any remainder is dropped; only the
		/// lowest three digits of each value (two for the divisor) are shown. Example 156 / 12:
		/// quotient 13 gives 3,1,0, divisor 2,1, dividend 6,5,1.
		/// </summary>
		public void SetFunc(int nNum1, int nNum2)
		{
			int nRight = nNum1 / nNum2;
			arrNum1[0].Text = (nRight % 10).ToString();
			arrNum1[1].Text = (nRight / 10 % 10).ToString();
			arrNum1[2].Text = (nRight / 100 % 10).ToString();

			arrNum2[0].Text = (nNum2 % 10).ToString();
			arrNum2[1].Text = (nNum2 / 10 % 10).ToString();

			arrNum3[0].Text = (nNum1 % 10).ToString();
			arrNum3[1].Text = (nNum1 / 10 % 10).ToString();
			arrNum3[2].Text = (nNum1 / 100 % 10).ToString();

			int nTemp = 0;
			// Two-digit quotient: the tens product is written times ten, then what is left, then
			// the ones product. For 156 / 12 that is 1*12*10 = 120, 156 - 120 = 36, and 3*12 = 36.
			if (nRight >= 10)
			{		
				nTemp = (nRight / 10) * nNum2 * 10;
				arrNum4[0].Text = (nTemp % 10).ToString();
				arrNum4[1].Text = (nTemp / 10 % 10).ToString();
				arrNum4[2].Text = (nTemp / 100 % 10).ToString();
			
				nTemp = nNum1 - nTemp;
				arrNum5[0].Text = (nTemp % 10).ToString();
				arrNum5[1].Text = (nTemp / 10 % 10).ToString();
				arrNum5[2].Text = (nTemp / 100 % 10).ToString();

				nTemp = (nRight % 10) * nNum2;
				arrNum6[0].Text = (nTemp % 10).ToString();
				arrNum6[1].Text = (nTemp / 10 % 10).ToString();
				arrNum6[2].Text = (nTemp / 100 % 10).ToString();
			}
			else
			{
				// One-digit quotient: a single product, with both later rows set to zeros that the
				// code below hides or cuts down to one 0.
				nTemp = nRight * nNum2;

				arrNum4[0].Text = (nTemp % 10).ToString();
				arrNum4[1].Text = (nTemp / 10 % 10).ToString();
				arrNum4[2].Text = (nTemp / 100 % 10).ToString();

				arrNum5[0].Text = "0";
				arrNum5[1].Text = "0";
				arrNum5[2].Text = "0";
				arrNum6[0].Text = "0";
				arrNum6[1].Text = "0";
				arrNum6[2].Text = "0";

			}


			// Everything is made visible first so that digits hidden by an earlier call do not
			// stay hidden.
			int i = 0;
			for (i = 0; i < 3; i++)
			{
				arrNum1[i].Visibility = System.Windows.Visibility.Visible;
				arrNum3[i].Visibility = System.Windows.Visibility.Visible;
				arrNum4[i].Visibility = System.Windows.Visibility.Visible;
				arrNum5[i].Visibility = System.Windows.Visibility.Visible;
				arrNum6[i].Visibility = System.Windows.Visibility.Visible;
			}
			arrNum2[0].Visibility = System.Windows.Visibility.Visible;
			arrNum2[1].Visibility = System.Windows.Visibility.Visible;
			// num1
			for (i = 2; i >= 0; i--)
			{
				// Each of these loops walks from the highest digit down, hiding zeros until the
				// first non-zero digit, so a value of 0 hides all of its digits.
				if (arrNum1[i].Text == "0")
					arrNum1[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			// num2
			for (i = 1; i >= 0; i--)
			{
				if (arrNum2[i].Text == "0")
					arrNum2[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			// num3 num4 num5 
			for (i = 2; i >= 0; i--)
			{
				if (arrNum3[i].Text == "0")
					arrNum3[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			for (i = 2; i >= 0; i--)
			{
				if (arrNum4[i].Text == "0")
					arrNum4[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			for (i = 2; i >= 0; i--)
			{
				if (arrNum5[i].Text == "0")
					arrNum5[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			// In a two-step division whose quotient does not end in 0, the trailing 0 of the tens
			// product is hidden, so 120 shows as 12. When the quotient ends in 0, as in 120 / 12 =
			// 10, all of 120 stays.
			if (arrNum4[0].Text == "0")
			{
				if (nRight >= 10 && (nRight % 10) != 0)
				{
					arrNum4[0].Visibility = System.Windows.Visibility.Collapsed;

				}
				
			}

			// num6
			for (i = 2; i >= 0; i--)
			{
				if (arrNum6[i].Text == "0")
					arrNum6[i].Visibility = System.Windows.Visibility.Collapsed;
				else
					break;
			}
			// With one step, or with a quotient ending in 0, the second line and tbZero are
			// hidden. arrNum5[0] is forced visible so that its ones digit shows even when the pass
			// above hid every digit of a zero.
			if (nRight < 10 || nRight % 10 == 0)
			{
				bdLine2.Visibility = System.Windows.Visibility.Collapsed;
				tbZero.Visibility = System.Windows.Visibility.Collapsed;
				arrNum5[0].Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				bdLine2.Visibility = System.Windows.Visibility.Visible;
				tbZero.Visibility = System.Windows.Visibility.Visible;
			}
			int X = 0;
			// Short dividends shift every row left: one digit by 80, two by 40, three or more by
			// 0. The three lines shrink by the same amount from 130, to 50, 90 or 130. Negative
			// values take the one-digit branch.
			if (nNum1 < 10)
			{
				X = -80;
			}
			else if (nNum1 < 100)
			{
				X = -40;
			}
			else if (nNum1 >= 100)
			{
				X = 0;
			}
			// Each RenderTransform must be a TranslateTransform, or the cast throws.
			for (i = 0; i < 3; i++)
			{
				System.Windows.Media.TranslateTransform trans;
				trans = (System.Windows.Media.TranslateTransform)arrNum1[i].RenderTransform;
				trans.X = X;
				trans = (System.Windows.Media.TranslateTransform)arrNum3[i].RenderTransform;
				trans.X = X;
				trans = (System.Windows.Media.TranslateTransform)arrNum4[i].RenderTransform;
				trans.X = X;
				trans = (System.Windows.Media.TranslateTransform)arrNum5[i].RenderTransform;
				trans.X = X;
				trans = (System.Windows.Media.TranslateTransform)arrNum6[i].RenderTransform;
				trans.X = X;
				trans = (System.Windows.Media.TranslateTransform)tbZero.RenderTransform;
				trans.X = X;
			}
			bdLine0.Width = 130 + X;
			bdLine1.Width = 130 + X;
			bdLine2.Width = 130 + X;


		}
		/// <summary>
		/// Maps canvas children by position. Children 0 to 16 run from each row's highest digit, so
		/// the order is reversed to put the ones digit at index 0. Adding or reordering children in
		/// the markup shifts these indices.
		/// </summary>
		private void LiveMath_CHUFLS_Load(object sender, System.Windows.RoutedEventArgs e)
		{
			arrNum1[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[2];
			arrNum1[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[1];
			arrNum1[2] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[0];
			arrNum2[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[4];
			arrNum2[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[3];
			arrNum3[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[7];
			arrNum3[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[6];
			arrNum3[2] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[5];
			arrNum4[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[10];
			arrNum4[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[9];
			arrNum4[2] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[8];
			arrNum5[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[13];
			arrNum5[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[12];
			arrNum5[2] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[11];

			arrNum6[0] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[16];
			arrNum6[1] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[15];
			arrNum6[2] = (System.Windows.Controls.TextBlock)cvsJJLS.Children[14];

		}
	}
}
