/*
 * Exposes the translatable File menu caption and an Exit command for binding. Initialise must be
 * called after construction, because until then ExitCommand is null and language changes are not
 * followed. Once it is called, the command reports that it can always run. Every change in the
 * language controller then raises PropertyChanged for all properties, so the caption is read again
 * in the new language.
 */
namespace LPAView.ViewModels.FileMenu
{
    using GalaSoft.MvvmLight.Command;
    using System;
    using System.Windows;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using TP.Library.MultiLingual;

    [MLClass]
    public class FileMenuViewModel : INotifyPropertyChanged
    {
        private static readonly MLString fileText = new MLString("_File");
        public event PropertyChangedEventHandler PropertyChanged;

        public MLString FileText
        {
            get { return FileMenuViewModel.fileText; }
        }

        public RelayCommand ExitCommand
        {
            get;
            set;
        }

        public FileMenuViewModel()
        {
        }

        public void Initialise()
        {
            this.ExitCommand = new RelayCommand(new Action(this.ExecuteExit), new Func<bool>(this.CanAlwaysExecute));
            // This is a strong subscription, so the controller keeps a reference to this view
            // model for as long as the controller lives.
            MultiLingualController.Instance.PropertyChanged += new PropertyChangedEventHandler(this.LanguageChanged);
        }

        private void LanguageChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name tells bindings that every property changed, so FileText is
            // fetched again in the current language.
            this.NotifyPropertyChanged(null);
        }

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void ExecuteExit()
        {
        }

        private bool CanAlwaysExecute()
        {
            return true;
        }
    }
}
