namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor.Controller
{
    /// <summary>
    /// Settings handed to the device discovery controller.
    /// </summary>
    internal class DeviceDiscoveryConfiguration
    {
        /// <summary>
        /// True sends each reply to the broadcast address of the requester's subnet, false to the
        /// requester itself.
        /// </summary>
        public bool Broadcast { get; set; }

        /// <summary>
        /// UDP port the discovery probes arrive on.
        /// </summary>
        public ushort ListenPort { get; set; }

        /// <summary>
        /// UDP port the replies are sent to.
        /// </summary>
        public ushort ReplyPort { get; set; }
    }
}
