using Lorrator.Library.Discovery.Protocols;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages;
using System;
using TP.Library.ProtocolHandlers;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor
{
    /// <summary>
    /// Every datagram received is a probe whatever its content; sending is the base handler's
    /// (content bytes to an address and port).
    /// </summary>
    internal class DeviceDiscoveryProtocolHandler : NetworkDiscoveryProtocolHandler
    {
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            bool retValue = base.ReceiveComplete(bytesReceived, socket, callback, socketState);
            if (retValue)
            {
                ReceivedData = new DeviceDiscoveryRequestMessage() { RemoteEndPoint = RemoteEndPoint };
            }
            return retValue;
        }
    }
}
