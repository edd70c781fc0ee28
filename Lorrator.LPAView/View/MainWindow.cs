namespace Lorrator.LPAView.View
{
    using System.ComponentModel;
    using System.Windows;
    using TP.Library.MultiLingual;
    using Lorrator.LPAUI.Window;
    using Lorrator.LPAView.Properties;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            Application.Current.MainWindow.Closing += new CancelEventHandler(this.MainWindowClosing);
        }

        #region Override Methods

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The window handle exists by this point but the window is not yet shown, so it opens
            // at the saved place.
            WindowPlacement.SetPlacement(this, Properties.Settings.Default.MainWindowPlacement);
        }

        #endregion Override Methods

        #region WindowEvents

        /// <summary>
        /// Window is closing, record the current location so that the next detection
        /// reappears where it is expected
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            string windowDetail = WindowPlacement.GetPlacement(this);

            // An empty placement is not saved, so the previously stored one is kept.
            if (!string.IsNullOrEmpty(windowDetail))
            {
                // record the primary window location
                LPAView.Properties.Settings.Default.MainWindowPlacement = windowDetail;
                LPAView.Properties.Settings.Default.Save();
            }
        }
        #endregion WindowEvents
    }
}
