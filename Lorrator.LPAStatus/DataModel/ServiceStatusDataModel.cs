using System;
using System.Collections.Generic;
using Lorrator.LPAStatus.ViewModel;
using Lorrator.Library.ViewModel;
using Lorrator.StatusLibrary.DataEntities;
using Lorrator.LPAStatus.StatusCommsProcessor;

namespace Lorrator.LPAStatus.DataModel
{
    /// <summary>
    /// Implements the dataModel particular to the Status Service and status UI
    /// </summary>
    public partial class ServiceStatusDataModel
    {
        /// <summary> The communications processor that performs opening, closing, and I/O
        /// on the communications connection.
        /// </summary>
        public StatusCommsThread StatusCommsThread { get; }
        /// <summary> Maintains a picture of what stuff we could talk to.
        /// </summary>
        private readonly Dictionary<string, DeviceInformation> allDevices = new Dictionary<string, DeviceInformation>();

        /// <summary> The states of the connection to the service.
        /// </summary>
        internal enum ConnectionState
        {
            /// <summary>Actively looking for a service discovery service to talk to specifically</summary>
            Disconnected,
            /// <summary>We have discovered where we can connect to, do it.</summary>
            Discovered,
            /// <summary>Yup, we're connected.</summary>
            Connected,
        }

        /// <summary>
        /// Created in the disconnected state, because the enum default of Connection is
        /// Disconnected until discovery reports a service.
        /// </summary>
        internal ServiceStatusDataModel()
        {
            StatusCommsThread = new StatusCommsThread();
        }

        internal void Discovered()
        {
            // A discovery only moves a disconnected model forward, so a repeat broadcast never
            // demotes a live connection back to Discovered.
            if (Connection == ConnectionState.Disconnected)
            {
                Connection = ConnectionState.Discovered;
            }
        }
        internal void Connected()
        {
            // Connected may be reached from either Disconnected or Discovered; calling it again
            // leaves the state unchanged.
            if (Connection != ConnectionState.Connected)
            {
                Connection = ConnectionState.Connected;
            }
        }
        internal void Disconnected()
        {
            // The state is dropped even when no view model is available, so the next discovery can
            // start a fresh connection.
            Connection = ConnectionState.Disconnected;
            StatusViewModel vm = ViewModel();

            if (vm != null)
            {
                // One timestamp is taken for the whole pass, so every device shows the same
                // disconnection time.
                DateTime disconnectedTime = DateTime.UtcNow;

                foreach (var device in allDevices)
                {
                    DeviceInformation di = device.Value;
                    // Progress is reset because it cannot be trusted once reports stop; devices
                    // stay in allDevices and reappear as updates on reconnection.
                    di.FullInfo.PercentageComplete = 0;
                    di.DisconnectedTime = disconnectedTime;
                    vm.UpdateDevice(di);
                }
            }
        }

        /// <summary>
        /// Returns null whenever the locator instance is not a StatusViewModelLocator, and callers
        /// must then skip the UI update.
        /// </summary>
        private StatusViewModel ViewModel()
        {
            StatusViewModel viewModel = null;
            object o = ViewModelLocator.Instance;
            if (o is StatusViewModelLocator)
            {
                viewModel = ((StatusViewModelLocator)o).StatusViewModel;
            }
            return viewModel;
        }
        /// <summary>
        /// The current state of the connection to the service.
        /// </summary>
        internal ConnectionState Connection { get; private set; }
    }
}
