/*
 * Lays out a long multiplication of two numbers in columns, one digit per TextBlock on cvsJJLS.
 * The Load handler binds twelve of cvsJJLS's children into five digit arrays, with the units digit
 * at index 0. SetFunc must run only after that binding. It writes both factors, the two partial
 * products and the total, then hides leading zeros. When the second factor is a single digit, the
 * second partial product is zero and collapses, and bdLine2 and the total row are hidden, since
 * the first partial product is already the answer.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using System.Windows.Threading;


namespace Butterfly
{
    public partial class LiveMath_CFLS : UserControl
    {
        //--------------------------------------------------------------------
        // 类成员
        //--------------------------------------------------------------------	
        TextBlock[] arrNum1;
        /// <summary>
        /// arrNum1 and arrNum2 hold the factors' digits, arrNum3 the first partial product (three
        /// places), arrNum4 the second partial product (two places) and arrNum5 the total (three
        /// places); in each, index 0 is the units digit.
        /// </summary>
        TextBlock[] arrNum2;
        TextBlock[] arrNum3;
        TextBlock[] arrNum4;
        TextBlock[] arrNum5;

        //--------------------------------------------------------------------
        // 构造函数
        //--------------------------------------------------------------------	
        public LiveMath_CFLS()
        {
            // The arrays are created empty here, and their elements stay null until
            // LiveMath_CFLS_Load fills them, so SetFunc cannot run before the control has loaded.
            arrNum1 = new TextBlock[2];
            arrNum2 = new TextBlock[2];
            arrNum3 = new TextBlock[3];
            arrNum4 = new TextBlock[2];
            arrNum5 = new TextBlock[3];

            InitializeComponent();
        }

        //--------------------------------------------------------------------
        // 设置算式
        //--------------------------------------------------------------------	
        public void SetFunc(int nNum1, int nNum2)
        {
            // Splits each factor into places: for 12 and 34, arrNum1 gets "2","1" and arrNum2 gets
            // "4","3". Only the units and tens places are written.
            arrNum1[0].Text = (nNum1 % 10).ToString();
            arrNum1[1].Text = ((nNum1 / 10) % 10).ToString();
            arrNum2[0].Text = (nNum2 % 10).ToString();
            arrNum2[1].Text = ((nNum2 / 10) % 10).ToString();

            // The first partial product uses the units digit of nNum2: 12 × 4 = 48 gives
            // "8","4","0".
            int nResult = nNum1 * (nNum2 % 10);
            arrNum3[0].Text = (nResult % 10).ToString();
            arrNum3[1].Text = ((nResult / 10) % 10).ToString();
            arrNum3[2].Text = ((nResult / 100) % 10).ToString();

            // The second partial product uses the tens digit of nNum2: 12 × 3 = 36 gives "6","3".
            // Only two places are written.
            nResult = nNum1 * (nNum2 / 10);
            arrNum4[0].Text = (nResult % 10).ToString();
            arrNum4[1].Text = ((nResult / 10) % 10).ToString();

            // The total: 12 × 34 = 408 gives "8","0","4".
            nResult = nNum1 * nNum2;
            arrNum5[0].Text = (nResult % 10).ToString();
            arrNum5[1].Text = ((nResult / 10) % 10).ToString();
            arrNum5[2].Text = ((nResult / 100) % 10).ToString();

            // 隐藏显示
            for (int i = 0; i < 2; i++)
            {
                // Every block is made visible first, so digits collapsed by an earlier call come
                // back before the zero checks below run again.
                arrNum1[i].Visibility = Visibility.Visible;
                arrNum2[i].Visibility = Visibility.Visible;
                arrNum3[i].Visibility = Visibility.Visible;
                arrNum4[i].Visibility = Visibility.Visible;
                arrNum5[i].Visibility = Visibility.Visible;
            }
            arrNum3[2].Visibility = Visibility.Visible;
            arrNum5[2].Visibility = Visibility.Visible;

            // 设置
            for (int i = 1; i >= 1; i--)
            {
                // Leading-zero suppression walks from the highest place down and stops at the
                // first nonzero digit. For the factors and arrNum3 the loop stops before index 0,
                // so the units digit always stays shown; for 12 × 34, arrNum3[2] ("0") collapses
                // and 48 remains.
                if (arrNum1[i].Text == "0")
                    arrNum1[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }
            for (int i = 1; i >= 1; i--)
            {
                if (arrNum2[i].Text == "0")
                    arrNum2[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }
            for (int i = 2; i >= 1; i--)
            {
                if (arrNum3[i].Text == "0")
                {
                    arrNum3[i].Visibility = Visibility.Collapsed;
                }
                else
                    break;
            }
            // This loop reaches index 0, so a zero partial product hides completely; that happens
            // whenever nNum2's tens digit is 0, e.g. SetFunc(12, 7).
            for (int i = 1; i >= 0; i--)
            {
                if (arrNum4[i].Text == "0")
                    arrNum4[i].Visibility = Visibility.Collapsed;
                else
                    break;
            }

            // 设置竖式
            if (nNum2 < 10)
            {
                // With a single-digit multiplier the first partial product is already the answer,
                // so the second rule line and the whole total row are collapsed.
                bdLine2.Visibility = Visibility.Collapsed;
                for (int i = 2; i >= 0; i--)
                    arrNum5[i].Visibility = Visibility.Collapsed;
            }
            else
            {
                bdLine2.Visibility = Visibility.Visible;
                for (int i = 2; i >= 0; i--)
                {
                    // With a two-digit multiplier the total is shown with leading zeros removed;
                    // the loop can reach index 0, so a total of 0 (nNum1 = 0) hides all three
                    // digits.
                    if (arrNum5[i].Text == "0")
                        arrNum5[i].Visibility = Visibility.Collapsed;
                    else
                        break;
                }
            }
        }

        //--------------------------------------------------------------------
        // 页面加载
        //--------------------------------------------------------------------
        private void LiveMath_CFLS_Load(object sender, RoutedEventArgs e)
        {
            // cvsJJLS's child order puts the higher place first: child 0 is nNum1's tens digit,
            // child 1 its units, and so on up to child 11, the total's units. Reordering the XAML
            // children changes which digit lands where.
            arrNum1[0] = (TextBlock)cvsJJLS.Children[1];
            arrNum1[1] = (TextBlock)cvsJJLS.Children[0];
            arrNum2[0] = (TextBlock)cvsJJLS.Children[3];
            arrNum2[1] = (TextBlock)cvsJJLS.Children[2];
            arrNum3[0] = (TextBlock)cvsJJLS.Children[6];
            arrNum3[1] = (TextBlock)cvsJJLS.Children[5];
            arrNum3[2] = (TextBlock)cvsJJLS.Children[4];
            arrNum4[0] = (TextBlock)cvsJJLS.Children[8];
            arrNum4[1] = (TextBlock)cvsJJLS.Children[7];
            arrNum5[0] = (TextBlock)cvsJJLS.Children[11];
            arrNum5[1] = (TextBlock)cvsJJLS.Children[10];
            arrNum5[2] = (TextBlock)cvsJJLS.Children[9];
        }
    }
}
