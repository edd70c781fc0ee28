using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Network;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.UploadDiscoveryProcessor.MessageBusIF;
using System;
using System.Diagnostics;
using System.Net;

namespace Lorrator.UploadDiscoveryProcessor.Control
{
    /// <summary>
    /// Answers discovery requests on the upload port as the network discovery controller does,
    /// telling the client where to upload.
    /// </summary>
    class UploadDiscoveryController
    {
        private static UploadDiscoveryController instance;

        private UploadDiscoveryConfiguration configuration;

        public IEventListener EventListener { get; set; }

        public ICommsTalker CommsTalker { get; set; }

        public void ProcessTestMessage(TestMessage message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage { Text = String.Format("Upload discovery processor received test message: {0}", message.Message) });
            }
        }

        public void Initialise(UploadDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void ProcessConnectionInfo(string message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage { Text = String.Format("Connection for Upload UDP discovery. Port {0}: {1}", configuration.Port, message) });
            }
        }

        public void ProcessConnectionFailure(string reason)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage { Text = String.Format("Upload UDP discovery on port {0} failed: {1}", configuration.Port, reason) });
            }
        }

        /// <summary>
        /// Visit is bound at run time on the actual type; any exception is traced and swallowed.
        /// </summary>
        public void ProcessReceived(dynamic message)
        {
            try
            {
                Visit(message);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("Problem during ProcessReceived in Upload discoveryController: {0}", e.Message));
            }
        }

        private void Visit(object payload)
        {
            Trace.WriteLine(String.Format("Upload discovery Controller unknown payload: {0}", payload.GetType().Name));
        }

        /// <summary>
        /// A reply is sent only when the requester's address lies on one of this machine's IPv4
        /// subnets. It names this machine's address on that subnet and, in the port field, the upload
        /// TCP port (the upload discovery port + 3, as the service configures the upload processor).
        /// </summary>
        private void Visit(NetworkDiscoveryRequestMessage payload)
        {
            IPv4NIC nic = NICHelper.IsAddressOnSubNet(NICHelper.IPv4List, payload.RemoteEndPoint.Address);

            if (CommsTalker != null && nic != null)
            {
                IPAddress targetAddress = configuration.Broadcast ? nic.BroadcastAddress : payload.RemoteEndPoint.Address;
                int port = payload.AlternativeResponsePort ?? configuration.Port + 1;

                CommsTalker.Send(new NetworkDiscoveryResponseMessage
                {
                    StatusPort = (ushort)(configuration.Port + 3),
                    ServerAddress = nic.Address.ToString()
                }, new IPEndPoint(targetAddress, port));
            }
        }

        public static UploadDiscoveryController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new UploadDiscoveryController();
                }
                return instance;
            }
        }
    }
}
