using System;
using System.Linq;
using Lorrator.LPAStatus.ViewModel;
using Lorrator.Library.ViewModel;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.LPAStatus.DataModel
{
    /// <summary>
    /// Methods in this file update the Service Status model to reflect outcomes from 
    /// the communications processor to make them visible on the UI.
    /// </summary>
    public partial class ServiceStatusDataModel
    {
        /// <summary> To prevent the multiple devices from trying too hard, only update
        /// % complete on devices once a second no matter how much information we receive.
        /// </summary>
        private static TimeSpan percentageDelta = new TimeSpan(0,0,1);

        /// <summary>
        /// Devices are keyed by FullInfo.ID; the first report for an ID adds it to the view, later
        /// ones only update it.
        /// </summary>
        internal void Update(DeviceInformation status)
        {
            if (allDevices.TryGetValue(status.FullInfo.ID, out DeviceInformation dev))
            {
                // The latest report is kept, so the Disconnected reset acts on it.
                allDevices[status.FullInfo.ID] = status;
                ViewModel()?.UpdateDevice(status);
            } else
            {
                allDevices[status.FullInfo.ID] = status;
                ViewModel()?.AddDevice(status);
            }
        }

        /// <summary>
        /// A collection for an ID not yet seen through a device report is dropped, since there is
        /// no row to update.
        /// </summary>
        internal void Update(StatusCollection statusCollection)
        {
            if (allDevices.TryGetValue(statusCollection.ID, out DeviceInformation dev))
            {
                ViewModel()?.UpdateDevice(statusCollection);
            }
        }
    }
}
