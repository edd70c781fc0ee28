namespace Lorrator.LPAStatus.ViewModel
{
	/// <summary>
	/// Holds the single StatusViewModel. It is created with the locator, so the locator must be
	/// created on the UI thread.
	/// </summary>
	public class StatusViewModelLocator
    {
        /// <summary>
        /// Defines the view model.
        /// </summary>
        private StatusViewModel statusViewModel = new StatusViewModel();

        /// <summary>
        /// Initializes a new instance of the StatusViewModelLocator class.
        /// </summary>
        public StatusViewModelLocator()
        {
        }

        /// <summary>
        /// Gets the status view model.
        /// </summary>
        /// <value>The status view model.</value>
        public StatusViewModel StatusViewModel
        {
            get { return statusViewModel; }
        }
    }
}
