using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Lorrator.LPAUI.Helpers;
using Lorrator.LPAUI.Models;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.LPAUI.ViewModels
{
    /// <summary>
    /// The result list of one device, newest first, as the DatabaseResultsControl shows it; the
    /// result codes are in the user's result format.
    /// </summary>
    public class DeviceStatusControlResultsViewModel
    {
        public ObservableCollection<ResultRowViewModel> Results { get; } = new ObservableCollection<ResultRowViewModel>();

        /// <summary>
        /// Replaces the list; null empties it.
        /// </summary>
        public void FullResults(List<StatusResult> results)
        {
            Results.Clear();
            AddResults(results);
        }

        /// <summary>
        /// Puts newer results in front, keeping their order, and drops the oldest beyond
        /// StatusCollection.MaxResults.
        /// </summary>
        public void AddResults(List<StatusResult> results)
        {
            if (results == null)
            {
                return;
            }
            for (int i = results.Count - 1; i >= 0; i--)
            {
                Results.Insert(0, new ResultRowViewModel(results[i]));
            }
            while (Results.Count > StatusCollection.MaxResults)
            {
                Results.RemoveAt(Results.Count - 1);
            }
        }

        public void ChangeResultFormat()
        {
            foreach (ResultRowViewModel row in Results)
            {
                row.ChangeResultFormat();
            }
        }
    }

    /// <summary>
    /// One line of the result list.
    /// </summary>
    public class ResultRowViewModel : INotifyPropertyChanged
    {
        private readonly StatusResult result;

        public event PropertyChangedEventHandler PropertyChanged;

        public ResultRowViewModel(StatusResult result)
        {
            this.result = result;
            Result = ResultInfo.FromCounts(result.Count);
        }

        public int TestNumber { get { return result.TestNumber; } }
        public DateTime TestDateTime { get { return result.TestDateTime; } }
        public string Reference { get { return result.Reference; } }
        public double? RH { get { return result.RH; } }
        public double? Temperature { get { return result.Temperature; } }
        public ResultInfo Result { get; private set; }

        public string ResultText
        {
            get { return ResultHelper.Format(UserRegistrySettings.ResultFormat, result.Count); }
        }

        internal void ChangeResultFormat()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ResultText"));
        }
    }
}
