/*
 * Acts as a single shared controller for UDP network discovery. It reports connection events to an
 * optional event listener and answers discovery requests with a response that describes this
 * server. Incoming messages enter through ProcessReceived, which routes each payload to a Visit
 * overload chosen by its runtime type. Initialise must be called before ProcessConnectionInfo or
 * request handling, because both read the stored configuration.
 */
using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Network;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.NetworkDiscoveryProcessor.MessageBusIF;
using System;
using System.Diagnostics;
using System.Net;

namespace Lorrator.NetworkDiscoveryProcessor.Control
{
    class NetworkDiscoveryController
    {
        /// <summary>
        /// Created on first access through Instance and then reused.
        /// </summary>
        private static NetworkDiscoveryController instance;

        /// <summary>
        /// Holds the configuration passed to Initialise and stays null until then; it supplies the
        /// ports, the broadcast flag and the database details.
        /// </summary>
        private NetworkDiscoveryConfiguration configuration;

        public IEventListener EventListener { get; set; }

        public ICommsTalker CommsTalker { get; set; }

        public void ProcessTestMessage(Library.DataEntities.Messages.Test.TestMessage message)
        {
            if (EventListener != null)
            {
                EventListener
                    .ProcessDebug(new EventDebugMessage
                    {
                        Text = String.Format("Network discovery processor received test message: {0}", message.Message)
                    });
            }
        }

        public void Initialise(NetworkDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void Stop()
        {

        }

        /// <summary>
        /// Every event method only logs when EventListener is set, so events raised before a
        /// listener is attached are silently dropped.
        /// </summary>
        public void ProcessConnectionInfo(string message)
        {
            if (EventListener != null)
            {
                EventListener
                    .ProcessDebug(new EventDebugMessage
                    {
                        Text = String.Format("Connection for Network UDP discovery. Port {0}: {1}", configuration.Port, message)
                    });
            }
        }

        /// <summary>
        /// Warnings are reported at info level, while connection failures below are reported at
        /// error level.
        /// </summary>
        public void ProcessConnectionWarning(string reason)
        {
            if (EventListener != null)
            {
                EventListener
                    .ProcessInfo(new EventInfoMessage
                    {
                        Text = String.Format("Connection to Network UDP discovery warning: {0}", reason)
                    });
            }
        }


        public void ProcessConnectionFailure(string reason)
        {
            if (EventListener != null)
            {
                EventListener
                    .ProcessError(new EventErrorMessage
                    {
                        Text = String.Format("Lost connection to Network UDP discovery: {0}", reason)
                    });
            }
        }

        public void ProcessConnectionClosed()
        {
            if (EventListener != null)
            {
                EventListener
                    .ProcessInfo(new EventInfoMessage
                    {
                        Text = "Disconnected UDP Network discovery"
                    });
            }
        }

        /// <summary>
        /// Because the argument is dynamic, the Visit overload is picked at run time: a
        /// NetworkDiscoveryRequestMessage goes to its own overload and any other type falls to the
        /// object overload. An exception from either overload is logged to the listener and to
        /// Trace, and is not rethrown.
        /// </summary>
        public void ProcessReceived(dynamic message)
        {
            try
            {
                Visit(message);
            }
            catch (Exception e)
            {
                string outputText = String.Format("Problem during ProcessReceived in Network discoveryController: {0}", e.Message);
                if (EventListener != null)
                {
                    EventListener
                        .ProcessDebug(new EventDebugMessage
                        {
                            Text = outputText
                        });
                }
                Trace.WriteLine(outputText);
            }
        }

        /// <summary>
        /// Fallback for payload types with no dedicated overload; it only logs the type name.
        /// </summary>
        private void Visit(object payload)
        {
            string outputText = String.Format("Network discovery Controller unknown payload: {0}", payload.GetType().Name);
            if (EventListener != null)
            {
                EventListener
                    .ProcessDebug(new EventDebugMessage
                    {
                        Text = outputText
                    });
            }
            Trace.WriteLine(outputText);
        }

        /// <summary>
        /// Nothing is sent if no CommsTalker is set or if NICHelper finds no local IPv4 interface
        /// on the requester's subnet.
        /// </summary>
        private void Visit(NetworkDiscoveryRequestMessage payload)
        {
            if (CommsTalker != null)
            {
                IPAddress targetAddress = null;


                IPv4NIC nic = NICHelper.IsAddressOnSubNet(NICHelper.IPv4List, payload.RemoteEndPoint.Address);

                if (nic != null)
                {
                    // In broadcast mode the reply goes to the subnet broadcast address of the
                    // matching interface; otherwise it goes straight back to the requester.
                    if (configuration.Broadcast)
                    {
                        targetAddress = nic.BroadcastAddress;
                    }
                    else
                    {
                        targetAddress = payload.RemoteEndPoint.Address;
                    }

                    // ServerAddress is the address of the interface that shares the requester's
                    // subnet, so the client receives an address it can reach.
                    NetworkDiscoveryResponseMessage ndrm =
                        new NetworkDiscoveryResponseMessage
                        {
                            StatusPort = configuration.StatusPort,
                            ServerAddress = nic.Address.ToString(),
                            Database = configuration.Database,
                            DatabaseServer = configuration.DatabaseServer
                        };

                    // A port supplied in the request takes priority. Otherwise the reply uses the
                    // discovery port plus one: for example, configuration.Port 5000 gives a reply
                    // to port 5001.
                    int port;
                    if (payload.AlternativeResponsePort != null)
                    {
                        port = payload.AlternativeResponsePort.Value;
                    }
                    else
                    {
                        port = configuration.Port + 1;
                    }
                    IPEndPoint endPoint = new IPEndPoint(targetAddress, port);


                    CommsTalker.Send(ndrm, endPoint);
                }


            }
        }

        /// <summary>
        /// Lazily creates the shared controller on first read; later reads return the same object.
        /// </summary>
        public static NetworkDiscoveryController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new NetworkDiscoveryController();
                }
                return instance;
            }
        }

        internal void Connected()
        {
        }

        internal void Disconnected()
        {
        }
    }
}
