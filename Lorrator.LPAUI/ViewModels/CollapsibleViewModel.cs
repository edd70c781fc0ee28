using System.ComponentModel;
using System.Windows;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// A panel with a label and a drop-down that shows or hides its content. The content starts
    /// visible unless ContentInitiallyVisible says otherwise.
    /// </summary>
    public class CollapsibleViewModel : INotifyPropertyChanged
    {
        private string label = string.Empty;
        private bool contentVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public DropDownViewModel DropDownViewModel { get; } = new DropDownViewModel();

        public string Label
        {
            get { return label; }
        }

        public bool ContentInitiallyVisible
        {
            get { return contentVisible; }
            set { ContentVisible = value; }
        }

        /// <summary>
        /// Bound two-way to the drop-down's toggle.
        /// </summary>
        public bool ContentVisible
        {
            get { return contentVisible; }
            set
            {
                if (contentVisible != value)
                {
                    contentVisible = value;
                    NotifyPropertyChanged("ContentVisible");
                    NotifyPropertyChanged("ContentVisibility");
                }
            }
        }

        public Visibility ContentVisibility
        {
            get { return contentVisible ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Sets the label and whether the drop-down shows it.
        /// </summary>
        public void LabelText(string text, bool visible)
        {
            label = text;
            NotifyPropertyChanged("Label");
            DropDownViewModel.DescriptionVisible = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A disabled drop-down is hidden and its content collapsed.
        /// </summary>
        public void DropDownEnabled(bool enabled)
        {
            DropDownViewModel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            if (!enabled)
            {
                ContentVisible = false;
            }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// What the DropDown control shows: itself (Visibility) and its description label.
    /// </summary>
    public class DropDownViewModel : INotifyPropertyChanged
    {
        private Visibility descriptionVisible = Visibility.Collapsed;
        private Visibility visibility = Visibility.Visible;

        public event PropertyChangedEventHandler PropertyChanged;

        public Visibility DescriptionVisible
        {
            get { return descriptionVisible; }
            set
            {
                descriptionVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DescriptionVisible"));
            }
        }

        public Visibility Visibility
        {
            get { return visibility; }
            set
            {
                visibility = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visibility"));
            }
        }
    }
}
