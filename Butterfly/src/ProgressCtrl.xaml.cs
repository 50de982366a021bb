/*
 * Starts the Prog storyboard defined in its XAML as soon as the control is loaded, so the
 * animation runs without any caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class ProgressCtrl : UserControl
    {
        public ProgressCtrl()
        {
            InitializeComponent();
        }

        private void ProgressCtrl_Loaded(object sender, RoutedEventArgs e)
        {
            Prog.Begin();
        }
    }
}
