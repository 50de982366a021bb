/*
 * Relays clicks from the control's buttons to Num_Input subscribers, passing the clicked button as
 * sender so the subscriber can tell which key was pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class NumCtrl : UserControl
    {
        public event EventHandler Num_Input;

        public NumCtrl()
        {
            // Required to initialize variables
            InitializeComponent();

            Num_Input = null;
        }

        private void OnInputItem(object sender, RoutedEventArgs e)
        {
            // The type must match exactly, so clicks from Button subclasses are not relayed.
            if (sender.GetType() == typeof(Button))
            {
                if (Num_Input != null)
                {
                    Num_Input(sender, e);
                }
            }
        }
    }
}
