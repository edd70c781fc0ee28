/*
 * Keeps the main window's size and position between runs. The placement saved in user settings is
 * applied once the window's native source exists, and read back and saved when the main window
 * closes.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
using Lorrator.LPAStatus.ViewModel;
using Lorrator.LPAUI.Window;
using Lorrator.Library.ViewModel;

using Lorrator.LPAStatus.Properties;
using Lorrator.LPAUI;

namespace Lorrator.LPAStatus.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            // The handler is attached to the application's main window Closing event.
            Application.Current.MainWindow.Closing += new CancelEventHandler(MainWindowClosing);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Placement is applied here rather than in the constructor because the native window
            // now exists.
            WindowPlacement.SetPlacement(this, Settings.Default.MainWindowPlacement);
        }

        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            var placement = WindowPlacement.GetPlacement(this);

            // An empty placement does not overwrite the saved value.
            if(!string.IsNullOrEmpty(placement))
            {
                Settings.Default.MainWindowPlacement = placement;
                Settings.Default.Save();
            }
        }
    }
}
