/*
 * Partial user control whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SLSolrerexControls
{
    public partial class Page : UserControl
    {
        public Page()
        {
            // Named XAML elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
