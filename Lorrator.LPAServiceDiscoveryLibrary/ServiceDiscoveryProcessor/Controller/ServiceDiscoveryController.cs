/*
 * Runs UDP service discovery: once Connected has been called it sends a discovery request, then
 * waits for a response. The request goes once with no destination set, to the broadcast address of
 * one named interface, or to that of every interface. A single shared instance, made by
 * CreateInstance, is driven by the thread class through Connected, ProcessTimer, ProcessReceived
 * and ProcessAction. Initialise must supply the configuration before the first send. Incoming
 * objects are routed by runtime type to VisitNetwork or VisitAction overloads. The first response
 * after a request goes to the connection and status listeners, and handing it to a status listener
 * stops the periodic resend until a lost-connection action turns it back on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Messages;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Network;

namespace Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller
{
    class ServiceDiscoveryController
    {
        /// <summary>
        /// Shared instance, assigned only by CreateInstance; the thread class reads it without null
        /// checks, so CreateInstance must run first.
        /// </summary>
        internal static ServiceDiscoveryController Instance;

        private ServiceDiscoveryConfiguration configuration;

        /// <summary>
        /// While true, each ProcessTimer call counts towards a resend; cleared when a response
        /// reaches a status listener and set again by a lost-connection action.
        /// </summary>
        private bool broadcastDetect = true;
        /// <summary>
        /// Threshold for the total of the timeout values added up in responseTimeout.
        /// </summary>
        private const int ResponseTimeout = 1000;
        /// <summary>
        /// Total of the timeout values passed to ProcessTimer since the last actual send;
        /// SendRequest resets it only when it gets past its connected check.
        /// </summary>
        private int responseTimeout;
        /// <summary>
        /// True from a send until the first response, so later responses to the same request are
        /// ignored.
        /// </summary>
        private bool expectingResponse;
        /// <summary>
        /// Set by Connected and not cleared anywhere here.
        /// </summary>
        private bool connected;

        // ====================================================================
        // Properties
        // --------------------------------------------------------------------
        public IEventListener EventListener { get; set; }
        public ICommsTalker CommsTalker { get; set; }
        public IConnectionListener ConnectionListener { get; set; }
        public IStatusTalker StatusTalker { get; set; }

        // ====================================================================
        // Operations
        // --------------------------------------------------------------------
        public void Initialise(ServiceDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void Stop()
        {
            // Nothing to do
        }

        /// <summary>
        /// The thread calls this for each status message whose socket state is Connected, so each
        /// such status sends a fresh request.
        /// </summary>
        internal void Connected()
        {
            connected = true;
            SendRequest();
        }

        /// <summary>
        /// Silently does nothing until Connected has run and a CommsTalker is set; the
        /// configuration from Initialise is read here.
        /// </summary>
        private void SendRequest()
        {
            if (connected && CommsTalker != null)
            {
                ServiceDiscoveryRequestMessage request = new ServiceDiscoveryRequestMessage()
                {
                    Port = configuration.TransmitPort
                };
                // With Broadcast true a single request is sent with Destination left unset;
                // otherwise one request goes per chosen interface.
                if (!configuration.Broadcast)
                {
                    List<IPv4NIC> nics = NICHelper.IPv4List;
                    if (!String.IsNullOrEmpty(configuration.NIC))
                    {
                        foreach (var nic in nics)
                        {
                            // Only the first interface with a matching name is used; if none match
                            // nothing is sent, yet the counters below are still reset as if it had
                            // been.
                            if (nic.Name == configuration.NIC)
                            {
                                request.Destination = nic.BroadcastAddress;
                                CommsTalker.Send(request);
                                break;
                            }
                        }
                    }
                    else
                    {
                        // One request object is reused; the thread's Send builds a new network
                        // message from Destination on each call, so each interface gets its own
                        // address. Example: two interfaces mean two sends.
                        foreach (var nic in nics)
                        {
                            request.Destination = nic.BroadcastAddress;
                            CommsTalker.Send(request);
                        }
                    }
                }
                else
                {
                    CommsTalker.Send(request);
                }
                // Reset after sending so the next resend comes only after another full
                // ResponseTimeout of ticks.
                responseTimeout = 0;
                expectingResponse = true;
            }
        }

        internal void Disconnected()
        {
        }

        /// <summary>
        /// Adds the caller's tick to the running total. Example: the thread passes 1000 per tick,
        /// so 0 + 1000 reaches ResponseTimeout at once and a request is resent every tick; with a
        /// tick of 500 it would take two ticks. While not connected SendRequest does not reset the
        /// total, so every later tick tries again.
        /// </summary>
        internal void ProcessTimer(int id, int timeout)
        {
            if (broadcastDetect)
            {
                responseTimeout += timeout;
                if (responseTimeout >= ResponseTimeout)
                {
                    // Cleared first; SendRequest sets it again only if it really sends, so an
                    // unsent resend leaves responses ignored.
                    expectingResponse = false;
                    SendRequest();
                }
            }
        }

        /// <summary>
        /// These four reporters only format text for EventListener; the thread's listener discards
        /// them.
        /// </summary>
        public void ProcessConnectionInfo(string message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage()
                {
                    Text = $"Connection for UDP service discovery: {message}"
                });
            }
        }

        public void ProcessConnectionWarning(string reason)
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage()
                {
                    Text = $"Connection to UDP service discovery warning: {reason}"
                });
            }
        }

        public void ProcessConnectionFailure(string reason)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage()
                {
                    Text = $"Lost connection to UDP service discovery: {reason}"
                });
            }
        }

        public void ProcessConnectionClosed()
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage()
                {
                    Text = "Disconnected UDP service discovery"
                });
            }
        }

        /// <summary>
        /// The dynamic cast picks the VisitNetwork overload at run time from the message's actual
        /// type. Any exception, from binding or from a handler, is reported here so it does not
        /// reach the thread's queue loop.
        /// </summary>
        public void ProcessReceived(object message)
        {
            try
            {
                VisitNetwork((dynamic)message);
            }
            catch (Exception ex)
            {
                string reason = $"Problem during ProcessReceived in Service discovery Controller (network): {ex.Message}";
                if (EventListener != null)
                {
                    EventListener.ProcessDebug(new EventDebugMessage()
                    {
                        Text = reason
                    });
                }
                Trace.WriteLine(reason);
            }
        }

        /// <summary>
        /// Fallback for every payload type without its own overload; it only reports the type name.
        /// </summary>
        private void VisitNetwork(object payload)
        {
            string reason = $"Service discovery Controller unknown payload (network): {payload.GetType().Name}";
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage()
                {
                    Text =reason
                });
            }
            Trace.WriteLine(reason);
        }

        /// <summary>
        /// Acts only on the first response after a send. Both listeners are optional and checked
        /// separately.
        /// </summary>
        private void VisitNetwork(NetworkDiscoveryResponseMessage payload)
        {
            if (expectingResponse)
            {
                expectingResponse = false;
                if (ConnectionListener != null)
                {
                    ConnectionListener.DiscoveredServiceName(payload.Server);
                }
                if (StatusTalker != null)
                {
                    // Resending stops only when a status listener took the response; without one,
                    // ticks keep resending and each first response reaches ConnectionListener
                    // again.
                    broadcastDetect = false;
                    StatusTalker.DiscoveredServer(payload);
                }
            }
        }

        /// <summary>
        /// Same runtime-type routing as ProcessReceived, for objects taken from the thread's action
        /// queue.
        /// </summary>
        public void ProcessAction(object message)
        {
            try
            {
                VisitAction((dynamic)message);
            }
            catch (Exception ex)
            {
                string reason = $"Problem during ProcessReceived in Service discovery Controller (action): {ex.Message}";
                if (EventListener != null)
                {
                    EventListener.ProcessDebug(new EventDebugMessage()
                    {
                        Text = reason
                    });
                }
                Trace.WriteLine(reason);
            }
        }

        private void VisitAction(object payload)
        {
            string reason = $"Service discovery Controller unknown payload (action): {payload.GetType().Name}";
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage()
                {
                    Text =reason
                });
            }
            Trace.WriteLine(reason);
        }

        /// <summary>
        /// Turns periodic resending back on and sends at once, provided Connected has already run.
        /// </summary>
        private void VisitAction(LostConnectionToServiceMessage payload)
        {
            broadcastDetect = true;
            SendRequest();
        }

        /// <summary>
        /// Creates the instance only on the first call; later calls, including after a restart,
        /// keep the existing instance and its flags.
        /// </summary>
        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new ServiceDiscoveryController();
            }
        }
    }
}
