using System.Windows;
using System.Windows.Controls;

namespace Lorrator.LPAUI.Controls
{
    /// <summary>
    /// Interaction logic for DropDown.xaml
    /// </summary>
    public partial class DropDown : UserControl
    {
        /// <summary>
        /// Behaviour comes entirely from the XAML.
        /// </summary>
        public DropDown()
        {
            InitializeComponent();
        }
    }
}
