using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Hardware;
using System;
using System.Linq;
using System.Net;
using System.Text;
using TP.Library.Helpers;
using TP.Library.ProtocolHandlers;

namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// Sends discovery packets as the base handler does, and turns a device's reply (the XML of a
    /// NetworkDevices.xml device list) into one connect request per device. Any other datagram
    /// stays a byte[].
    /// </summary>
    internal class HardwareDiscoveryProtocolHandler : NetworkDiscoveryProtocolHandler
    {
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            bool retValue = base.ReceiveComplete(bytesReceived, socket, callback, socketState);
            // The base handler keeps a datagram it does not know inside an invalid request message.
            var invalid = ReceivedData as Library.DataEntities.Messages.Discovery.NetworkDiscoveryInvalidRequestMessage;
            if (retValue && invalid != null && invalid.Received is byte[])
            {
                ReceivedData = invalid.Received;
                try
                {
                    var devices = (IPAddresses)XmlHelper.FromString(Encoding.UTF8.GetString((byte[])invalid.Received), typeof(IPAddresses));
                    ReceivedData = devices.IPAddressList.Select(x => new MODBusConnectRequest()
                    {
                        EquipmentAddress = IPAddress.Parse(x.Hardware.Address),
                        DeviceID = x.Hardware.DeviceID,
                        Protocol = x.Hardware.Protocol,
                        AutoDetected = true,
                        SubstituteID = x.SubstituteID
                    }).ToList();
                }
                catch (Exception)
                {
                    // Not a device list: the bytes are passed on as they are.
                }
            }
            return retValue;
        }
    }
}
