/*
 * Each locator builds its own MainViewModel when it is constructed, so the two never share an
 * instance. Because MainViewModel captures the current dispatcher, the locator must be created on
 * the UI thread.
 */
namespace Lorrator.LPAView.ViewModel
{
    public class LPAViewViewModelLocator
    {
        private MainViewModel mainViewModel = new MainViewModel();

        public LPAViewViewModelLocator()
        {
        }

        public MainViewModel MainViewModel
        {
            get { return mainViewModel; }
        }
    }

    public class MainViewModelLocator
    {
        private MainViewModel viewModel = new MainViewModel();
        public MainViewModelLocator()
        {
        }

        public MainViewModel MainViewModel
        {
            get { return viewModel; }
        }
    }
}
