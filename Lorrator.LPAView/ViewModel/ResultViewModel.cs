/*
 * Represents one device's results as a collapsible, labelled section. It holds column headers and
 * a results view model, which Results fills and ChangeResultFormat redraws in the current format.
 * The constructor sets the label and hooks the headers to language changes. Initialise is a
 * separate step that subscribes to the shared result model, so a "Results" change there is raised
 * again from this object.
 */
namespace Lorrator.LPAView.ViewModel
{
    using Lorrator.LPAUI.ViewModels;
    using Lorrator.LPAView.Models;
    using Lorrator.StatusLibrary.DataEntities;
    using System.Collections.Generic;
    using System.ComponentModel;

    public class ResultViewModel : CollapsibleViewModel
    {
        DeviceStatusControlResultsViewModel deviceStatusControlResultsViewModel = new DeviceStatusControlResultsViewModel();
        public DeviceStatusControlResultsViewModel ResultsViewModel { get { return deviceStatusControlResultsViewModel; } }
        public ResultColumnsViewModel Columns { get; private set; }

        string device;

        public ResultViewModel( string device )
        {
            this.device = device;
            // The "Results for" prefix is a plain string, so it does not change when the language
            // is switched.
            LabelText(string.Format("Results for {0}", device), true);

            Columns = new ResultColumnsViewModel();
            Columns.Initialise();
        }

        public void Initialise()
        {
            // This subscription is strong, so the shared result model keeps this view model alive
            // for as long as the model lives.
            DataModelLocator.ResultModel.PropertyChanged += new PropertyChangedEventHandler(ResultPropertyChanged);
        }

        internal void Results(List<StatusResult> results)
        {
            deviceStatusControlResultsViewModel.FullResults(results);
        }

        internal void ChangeResultFormat()
        {
            deviceStatusControlResultsViewModel.ChangeResultFormat();
        }

        private void ResultPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only the "Results" change is passed on; every other property name from the model
                // is ignored.
                case "Results":
                    NotifyPropertyChanged("Results");
                    break;
            }
        }
    }
}
