/*
 * Shows a column addition or subtraction of two numbers and its result, one digit per TextBlock,
 * and marks carries or borrows in the ones and tens columns. LiveMath_JJLS_Load fills the three
 * digit arrays from the canvas children, so it must run before SetFunc, which writes the digits,
 * hides leading zeros and shows the markers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace Butterfly
{
    public partial class LiveMath_JJLS : UserControl
    {
        /// <summary>
        /// Digit cells per row, with index 0 for ones, 1 for tens and 2 for hundreds; the three
        /// arrays hold the first number, the second number and the result.
        /// </summary>
        private TextBlock[] arrNum1 = new TextBlock[3];
        private TextBlock[] arrNum2 = new TextBlock[3];
        private TextBlock[] arrNum3 = new TextBlock[3];

        public LiveMath_JJLS()
        {
            InitializeComponent();
        }

        public void SetFunc(int nNum1, int nNum2, bool badd)
        {
            // Only the ones, tens and hundreds digits are written; 347 gives "7", "4", "3".
            arrNum1[0].Text = ( nNum1 % 10).ToString();
            arrNum1[1].Text = (nNum1 / 10 % 10).ToString();
            arrNum1[2].Text = ( nNum1 / 100 % 10).ToString();

            arrNum2[0].Text = ( nNum2 % 10).ToString();
            arrNum2[1].Text = (nNum2 / 10 % 10).ToString();
            arrNum2[2].Text = ( nNum2 / 100 % 10).ToString();

            int nResult = 0;
            if ( badd )
            {
                tbSign.Text = "+";
                nResult = nNum1 + nNum2;
            }
            else
            {
                tbSign.Text = "-";
                nResult = nNum1 - nNum2;
            }

            arrNum3[0].Text = ( nResult % 10).ToString();
            arrNum3[1].Text = (nResult / 10 % 10).ToString();
            arrNum3[2].Text = ( nResult / 100 % 10).ToString();

            int i;
            // All cells are shown first so that hiding from an earlier call does not carry over.
            for ( i = 0;  i < 3;  i ++ )
            {
                arrNum1[i].Visibility = Visibility.Visible;
                arrNum2[i].Visibility = Visibility.Visible;
                arrNum3[i].Visibility = Visibility.Visible;
            }

            // Hides leading zeros from hundreds downward and stops at the first non-zero digit; i
            // never reaches 0, so the ones digit always stays. 7 hides hundreds and tens, while
            // 105 keeps its tens 0 because the hundreds digit ends the loop.
            for ( i = 2;  i > 0;  i -- )
            {
                if ( arrNum1[i].Text == "0" )
                    arrNum1[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }
            for ( i = 2;  i > 0;  i -- )
            {
                if ( arrNum2[i].Text == "0" )
                    arrNum2[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }
            for ( i = 2;  i > 0;  i -- )
            {
                if ( arrNum3[i].Text == "0" )
                    arrNum3[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }

            // Markers are reset on each call, then shown only for columns that need them.
            tbJW0.Visibility = Visibility.Collapsed;
            tbJW1.Visibility = Visibility.Collapsed;
            tbTW0.Visibility = Visibility.Collapsed;
            tbTW1.Visibility = Visibility.Collapsed;

            if ( badd )
            {
                int bjw = 0;
                // Ones carry: in 58 + 67, 8 + 7 = 15, so tbJW1 shows and bjw adds 1 to the tens
                // column.
                if ( nNum1 % 10 + nNum2 % 10 >= 10 )
                {
                    bjw = 1;
                    tbJW1.Visibility = Visibility.Visible;
                }
                // The tens check includes the ones carry: 5 + 6 + 1 = 12, so tbJW0 shows.
                if ( nNum1 /10 % 10 + nNum2 /10 % 10 + bjw >= 10 )
                    tbJW0.Visibility = Visibility.Visible;
            }
            else
            {
                int btw = 0;
                // Ones borrow: in 52 - 38, 2 - 8 < 0, so tbTW1 shows and btw takes 1 from the tens
                // column.
                if ( nNum1 % 10  -  nNum2 % 10 < 0 )
                {
                    btw = 1;
                    tbTW1.Visibility = Visibility.Visible;
                }
                // The tens check includes the ones borrow: 5 - 3 - 1 = 1, so tbTW0 stays hidden.
                if ( nNum1 /10 % 10  -  nNum2 /10 % 10  -  btw < 0 )
                    tbTW0.Visibility = Visibility.Visible;
            }
        }

        private void LiveMath_JJLS_Load(object sender, RoutedEventArgs e)
        {
            // Children are taken by position, hundreds first in each group of three, and reversed
            // so that index 0 is the ones digit; reordering the canvas children changes which cell
            // shows which digit.
            arrNum1[0] = (TextBlock)( cvsJJLS.Children[2] );
            arrNum1[1] = (TextBlock)( cvsJJLS.Children[1] );
            arrNum1[2] = (TextBlock)( cvsJJLS.Children[0] );

            arrNum2[0] = (TextBlock)( cvsJJLS.Children[5] );
            arrNum2[1] = (TextBlock)( cvsJJLS.Children[4] );
            arrNum2[2] = (TextBlock)( cvsJJLS.Children[3] );

            arrNum3[0] = (TextBlock)( cvsJJLS.Children[8] );
            arrNum3[1] = (TextBlock)( cvsJJLS.Children[7] );
            arrNum3[2] = (TextBlock)( cvsJJLS.Children[6] );
        }
    }
}
