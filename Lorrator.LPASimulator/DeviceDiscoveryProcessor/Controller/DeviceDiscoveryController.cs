using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.Library.Network;
using Lorrator.LPASimulator.DataModel;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Interfaces;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor.Controller
{
    /// <summary>
    /// Process-wide controller that answers discovery probes; Instance is null until
    /// CreateInstance is called.
    /// </summary>
    internal class DeviceDiscoveryController
    {
        public static DeviceDiscoveryController Instance { get; private set; }

        public ICommsTalker CommsTalker { get; set; }

        public static void CreateInstance()
        {
            if (Instance == null) Instance = new DeviceDiscoveryController();
        }

        private DeviceDiscoveryConfiguration configuration;

        internal void Initialise(DeviceDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Answers with every simulated device, named by this machine's address on the
        /// requester's subnet; a probe from any other subnet gets no answer.
        /// </summary>
        internal void ProcessRequest(DeviceDiscoveryRequestMessage request)
        {
            IPv4NIC nic = NICHelper.IsAddressOnSubNet(NICHelper.IPv4List, request.RemoteEndPoint.Address);
            if (nic == null || CommsTalker == null) return;

            var devices = new IPAddresses();
            // Serial numbers start at 1 and devices are never removed, so 1 to DeviceCount names
            // them all.
            for (uint serialNumber = 1; serialNumber <= DeviceConnectionDataModel.Instance.DeviceCount; serialNumber++)
            {
                devices.IPAddressList.Add(new IPAddressInfo()
                {
                    Hardware = new ConnectionInfo() { Address = nic.Address.ToString(), DeviceID = serialNumber, Protocol = DeviceProtocol.ProtocolType.Simulator }
                });
            }

            CommsTalker.Send(new DeviceDiscoveryResponseMessage()
            {
                Destination = configuration.Broadcast ? nic.BroadcastAddress : request.RemoteEndPoint.Address,
                Devices = devices
            });
        }
    }
}
