/*
 * Code-behind for a results control that re-fits its grid view columns to their content each time
 * the view becomes visible.
 */
using Lorrator.LPAUI.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Lorrator.LPAUI.Controls
{
    /// <summary>
    /// Interaction logic for DatabaseResultsControl.xaml
    /// </summary>
    public partial class DatabaseResultsControl : UserControl
    {
        public DatabaseResultsControl()
        {
            InitializeComponent();
        }

        private void ResultViewIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if( (bool)e.NewValue == true)
            {
                foreach(var item in this.gridView.Columns)
                {
                    // Assigning the measured width and then NaN makes each column change value
                    // twice, so WPF recomputes its auto width for the current rows; assigning NaN
                    // to a column already at NaN would change nothing.
                    item.Width = item.ActualWidth;
                    item.Width = double.NaN;
                }
            }
        }
    }
}
