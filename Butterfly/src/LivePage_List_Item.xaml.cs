/*
 * One entry of a list: a text label inside a bordered control whose look depends on ItemStyle and
 * on the mouse. The hover handlers are attached in Loaded and do nothing while Data is empty, so
 * entries without data never highlight. On leave, the border goes back to what the ItemStyle
 * setter drew, which keeps the two in step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class LivePage_List_Item : UserControl
    {
        /// <summary>
        /// While Data is empty, this entry is not highlighted on hover.
        /// </summary>
        public String Data = "";
        public int nItemStyle = 0;

        public LivePage_List_Item()
        {
            InitializeComponent();
        }

        public int TextColor
        {
            set
            {
                int res = value;
                // 1 gives red, 2 green and 3 blue; any other value leaves the current colour
                // unchanged.
                if( res == 1 ) itemText.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0) );
                else if (res == 2) itemText.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 255, 0));
                else if (res == 3) itemText.Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 255));

            }
        }

        public int ItemStyle
        {
            get
            {
                return nItemStyle;
            }
            set
            {
                nItemStyle = value;
                // Any value with both 0x11 bits draws the gray border, as Item_MouseLeave restores it.
                if ((nItemStyle & 0x11) == 0x11)
                {
                    itemButton.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                    itemButton.BorderBrush = new SolidColorBrush(Colors.Gray);
                }
                else
                {
                    // Without both bits, for example 0x10 or 0x01, no border is shown; the orange
                    // brush is only visible once hover sets a thickness.
                    itemButton.BorderThickness = new Thickness(0, 0, 0, 0);
                    itemButton.BorderBrush = new SolidColorBrush(Colors.Orange);
                }
            }
        }
        public String Text
        {
            set
            {
                itemText.Text = value;
            }
            get
            {
                return itemText.Text;
            }
        }

        /// <summary>
        /// Restores the resting look from ItemStyle: for example, 0x13 &amp; 0x11 = 0x11 gives the
        /// 1 px gray border, while 0x01 gives none.
        /// </summary>
        private void Item_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Data.Length == 0) return;
            if (sender.GetType() == typeof(Border))
            {
                Border b = (Border)sender;
                if ((ItemStyle & 0x11) == 0x11)
                {
                    b.Background = null;
                    b.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                    b.BorderBrush = new SolidColorBrush(Colors.Gray);
                }
                else
                {
                    b.Background = null;
                    b.BorderThickness = new Thickness(0, 0, 0, 0);
                    b.BorderBrush = new SolidColorBrush(Colors.Orange);
                }

            }
        }

        private void Item_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Data.Length == 0) return;
            if (sender.GetType() == typeof(Border))
            {
                Border b = (Border)sender;
                // The hover look is a pale yellow fill with a 1 px orange border, which
                // Item_MouseLeave undoes.
                b.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 176));
                b.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
                b.BorderBrush = new SolidColorBrush(Colors.Orange);

            }
        }

        private void LiveItem_Loaded(object sender, RoutedEventArgs e)
        {
            itemButton.MouseEnter += new MouseEventHandler(Item_MouseEnter);
            itemButton.MouseLeave += new MouseEventHandler(Item_MouseLeave);
        }

    }
}
