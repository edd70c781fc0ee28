/*
 * Discovers network hardware by broadcasting a repeating cycle of discovery packets, then passing
 * the devices it finds on as connect requests. Initialise first picks the broadcast address of the
 * configured NIC. It then loads NetworkDevices.xml from beside the assembly and either connects
 * the listed devices at once or holds them until detection ends. Connected arms the timer
 * callback, and each ProcessTimer tick moves a five-packet send state machine forward through
 * CommsTalker. Lists of connect requests arrive through ProcessReceived and are deduplicated into
 * the queue. After three rounds the queue is handed to the MODTCP listener, and from then on the
 * cycle repeats as one round every 5000 ms of ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Lorrator.HardwareDiscoveryProcessor.MessageBusIF;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.Library.Hardware;
using Lorrator.Library.Helpers;
using Lorrator.Library.Network;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Interfaces.Messages;

namespace Lorrator.HardwareDiscoveryProcessor.Controller
{
    internal class HardwareDiscoveryController
    {
        #region Message Templates

        /// <summary>
        /// The first and second state of each round both send this one shared instance. Its
        /// Broadcast property is overwritten before each send whenever a broadcast address is
        /// known.
        /// </summary>
        private readonly HardwareDiscoveryMessage initialMessage =
            new HardwareDiscoveryMessage
                        {
                            Content = new byte[] { 0x01, 0x01, 0x00, 0x00, 0x00, 0xFF, 0x00, 0x00 },
                            Port = 43282
                        };

        #endregion

        public static HardwareDiscoveryController Instance { get; private set; }

        /// <summary>
        /// Gives the send order within one round. InitialDiscovery moves one step per send, and
        /// Packet5 either restarts the round or ends the discovery phase.
        /// </summary>
        private enum DiscoverTxState
        {
            InitialMessage,
            SecondSend,
            Packet3,
            Packet4,
            Packet5
        }

        private delegate void DiscoveryDelegate(int timerIntervalInMilliseconds);

        /// <summary>
        /// Null until Connected and null again after Disconnected, so ProcessTimer drives discovery
        /// only while connected.
        /// </summary>
        private DiscoveryDelegate discoveryTimer;
        private DiscoverTxState transmitState;

        /// <summary>
        /// Holds devices waiting to be handed to the MODTCP listener at the end of a discovery
        /// phase. SetPeriodic replaces it with an empty list after each hand-off.
        /// </summary>
        private List<MODBusConnectRequest> discoveredDeviceList = new List<MODBusConnectRequest>();
        /// <summary>
        /// Holds every device seen so far, whether configured (ignored ones included) or
        /// discovered. It is never cleared, so it keys the address/DeviceID duplicate check and
        /// each device is queued from discovery at most once.
        /// </summary>
        private List<MODBusConnectRequest> fullDeviceList = new List<MODBusConnectRequest>();
        /// <summary>
        /// Stays null when no NIC is configured or the named one is not found. In that case no
        /// Broadcast value is assigned to outgoing messages here.
        /// </summary>
        private IPAddress broadcast;
        /// <summary>
        /// Counts the rounds left in the current phase: 3 for the first phase, then 1 for each
        /// periodic phase after SetPeriodic. Connected does not reset it.
        /// </summary>
        private int discoveryCount = 3;
        private HardwareDiscoveryConfiguration configuration;
        /// <summary>
        /// Milliseconds still to wait before the next send. InitialDiscovery sends on any tick
        /// where this is zero or below.
        /// </summary>
        private int timerCountDown;

        public IEventListener EventListener { get; set; }
        public IMODTCPListener MODTCPListener { get; set; }
        public ICommsTalker CommsTalker { get; set; }

        /// <summary>
        /// Calls are only compiled into DEBUG builds. The method strips the first case-insensitive
        /// match of the debug build folder segment from the path. The index is found on a
        /// lowercased copy and applied to the original, which relies on lowercasing keeping the
        /// length.
        /// </summary>
        [Conditional("DEBUG")]
        private void RemovePath(ref String dllName)
        {
            int pathIndex = dllName.ToLower().IndexOf("\\modtcpinterface\\bin\\debug");
            if (pathIndex >= 0)
            {
                dllName = dllName.Remove(pathIndex, "\\modtcpinterface\\bin\\debug".Length);
            }
        }

        public void Initialise(HardwareDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;

            // work out which nic card / ipv4 address we are using
            if (!String.IsNullOrEmpty(configuration.NIC))
            {
                try
                {
                    bool failed = true;
                    // Matches the configured name exactly against the IPv4 interfaces. A missing
                    // entry raises an error event rather than an exception.
                    var ipv4NIC = NICHelper.IPv4List.FirstOrDefault(f => f.Name == configuration.NIC);
                    if (ipv4NIC != null)
                    {
                        broadcast = ipv4NIC.BroadcastAddress;
                        failed = false;
                    }
                    if (failed && EventListener != null)
                    {
                        EventListener.ProcessError(new EventErrorMessage
                        {
                            Text = String.Format("Can not retrieve subnet mask for {0}", configuration.NIC)
                        });
                    }
                }
                catch (Exception ex)
                {

                }
            }

            //initialise from device list
            IPAddresses ipList = null;
            try
            {
                string filePath = Assembly.GetExecutingAssembly().Location;
                // Strips only the file name and keeps the trailing separator. For example, a
                // location ending in app.dll loses just those 7 characters, so the devices file is
                // looked for next to the assembly.
                var directory = filePath.Substring(0, filePath.Length - Path.GetFileName(filePath).Length);
                var devicesFilePath = "NetworkDevices.xml";
                filePath = directory + devicesFilePath;

                // A missing file is not an error: ipList stays null and no devices are preloaded.
                if (File.Exists(filePath))
                {
                    ipList = IPAddresses.ReadDevices(filePath);
                }
            }
            catch (Exception ex)
            {
                if (EventListener != null)
                {
                    EventListener.ProcessError(new EventErrorMessage
                    {
                        Text = String.Format("Can not read NetworkDevices.xml: {0}", ex.Message)
                    });
                }
            }


            // When IgnoreList is true, the whole file is discarded.
            if (ipList != null && ipList.IgnoreList == false)
            {
                foreach (var ipDevice in ipList.IPAddressList)
                {
                    try
                    {
                        // IPAddress.Parse throws on a malformed address, which lands in the
                        // per-device catch. That entry is reported, is not added to
                        // fullDeviceList, and the remaining entries still load.
                        var request = new MODBusConnectRequest()
                              {
                                  EquipmentAddress = IPAddress.Parse(ipDevice.Hardware.Address),
                                  DeviceID = ipDevice.Hardware.DeviceID,
                                  Protocol = ipDevice.Hardware.Protocol,
                                  AutoDetected = false,
                                  SubstituteID = ipDevice.SubstituteID
                              };
                        // Added even when the device is marked Ignore, so a later discovery of the
                        // same address and DeviceID is treated as already known and never
                        // connected.
                        fullDeviceList.Add(request);
                        if (EventListener != null)
                        {
                            if (ipDevice.Ignore == true)
                            {
                                EventListener.ProcessInfo(new EventInfoMessage
                                    {
                                        Text = String.Format("Ignore Device: {0}", ipDevice.Hardware.Address)
                                    });
                            }
                            else
                            {
                                EventListener.ProcessInfo(new EventInfoMessage
                                    {
                                        Text = String.Format("Specified Device: {0}:{1}", ipDevice.Hardware.Address, ipDevice.Hardware.Protocol)
                                    });
                            }
                        }

                        // With UseAfterDetection false, non-ignored devices connect immediately.
                        // Otherwise they wait in discoveredDeviceList until the first discovery
                        // phase ends.
                        if (ipList.UseAfterDetection == false)
                        {
                            if (MODTCPListener != null && ipDevice.Ignore == false)
                            {
                                MODTCPListener.ProcessConnectRequest(request);
                            }
                        }
                        else if (ipDevice.Ignore == false)
                        {
                            discoveredDeviceList.Add(request);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (EventListener != null)
                        {
                            // The null-conditional Hardware access also covers entries that have
                            // no Hardware at all.
                            EventListener.ProcessError(new EventErrorMessage
                            {
                                Text = String.Format("Can not use device {0}: {1}", ipDevice.Hardware?.Address, ex.Message)
                            });
                        }
                    }
                }
            }
        }

        internal void Stop()
        {
        }

        public void ProcessConnectionInfo(string message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage
                {
                    Text = String.Format("Connection for UDP discovery: {0}", message)
                });
            }
        }

        public void ProcessConnectionWarning(string reason)
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage
                {
                    Text = String.Format("Connection to UDP discovery warning: {0}", reason)
                });
            }
        }

        public void ProcessConnectionFailure(string reason)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage
                {
                    Text = String.Format("Lost connection to UDP discovery: {0}", reason)
                });
            }
        }

        public void ProcessConnectionClosed()
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage
                {
                    Text = "Disconnected UDP discovery"
                });
            }
        }

        /// <summary>
        /// Restarts the send sequence at the first packet with no wait, so the next timer tick
        /// sends immediately.
        /// </summary>
        internal void Connected()
        {
            timerCountDown = 0;
            transmitState = DiscoverTxState.InitialMessage;
            discoveryTimer = InitialDiscovery;
        }

        internal void Disconnected()
        {
            discoveryTimer = null;
        }

        /// <summary>
        /// The dynamic argument makes overload resolution happen at run time on the payload's
        /// actual type. Byte arrays are ignored, lists of connect requests are merged, and anything
        /// else is logged as unknown. Binder or handler exceptions are logged rather than thrown.
        /// </summary>
        public void ProcessReceived(dynamic message)
        {
            try
            {
                Visit(message);
            }
            catch (Exception ex)
            {
                String txt = String.Format("Problem during ProcessReceived in Upload discoveryController: {0}", ex.Message);
                if (EventListener != null)
                {
                    EventListener.ProcessDebug(new EventDebugMessage
                    {
                        Text = txt
                    });
                }
                // Written to Trace as well, so the message is recorded even without an event
                // listener.
                Trace.WriteLine(txt);
            }
        }

        #region ProcessMessage

        private void Visit(Object payload)
        {
            String txt = String.Format("Hardware Discovery Controller unknown payload: {0}", payload.GetType().Name);
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage
                {
                    Text = txt
                });
            }
            Trace.WriteLine(txt);
        }

        private void Visit(byte[] payload)
        {
        }

        private void Visit(List<MODBusConnectRequest> payloadList)
        {
            foreach (var payload in payloadList)
            {
                // Compares the address as a string plus DeviceID, so the same address with a
                // different DeviceID counts as a new device.
                if (fullDeviceList.FirstOrDefault(x => x.EquipmentAddress.ToString() == payload.EquipmentAddress.ToString() && x.DeviceID == payload.DeviceID) == null)
                {
                    fullDeviceList.Add(payload);
                    // Queued for hand-off at the end of the current phase rather than connected
                    // here.
                    discoveredDeviceList.Add(payload);
                    String txt = String.Format("Hardware Discovery Controller discovered device : {0}/{1}",
                                               payload.EquipmentAddress, payload.DeviceID);
                    if (EventListener != null)
                    {
                        EventListener.ProcessDebug(new EventDebugMessage
                        {
                            Text = txt
                        });
                    }
                    Trace.WriteLine(txt);
                }
            }
        }
               
        public void ProcessTestMessage(TestMessage message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessDebug(new EventDebugMessage
                    {
                        Text = String.Format("Hardware Discovery Controller received test message: {0}", message.Message)
                    });
            }
        }

        #endregion
        #region Timer processing

        /// <summary>
        /// Called once per tick with the elapsed interval. It does nothing unless Connected has set
        /// the delegate.
        /// </summary>
        internal void ProcessTimer(int timerIntervalInMilliseconds)
        {
            if (discoveryTimer != null)
            {
                discoveryTimer(timerIntervalInMilliseconds);
            }
        }

        /// <summary>
        /// Each tick counts the wait down by the interval. Once the wait reaches zero or below, it
        /// sends the packet for the current state and advances. With a 100 ms interval, the 1000 ms
        /// gap between rounds takes 10 ticks (900, 800 … 0), and the send happens on the tenth.
        /// While CommsTalker is null, nothing is sent and the state does not advance.
        /// </summary>
        internal void InitialDiscovery(int timerIntervalInMilliseconds)
        {
            if (timerCountDown > 0)
            {
                timerCountDown -= timerIntervalInMilliseconds;
            }
            if (timerCountDown <= 0 && CommsTalker != null)
            {
                HardwareDiscoveryMessage discoveryMessage = null;
                switch (transmitState)
                {
                    case DiscoverTxState.InitialMessage:
                        discoveryMessage = initialMessage;
                        transmitState = DiscoverTxState.SecondSend;
                        break;
                    case DiscoverTxState.SecondSend:
                        discoveryMessage = initialMessage;
                        transmitState = DiscoverTxState.Packet3;
                        break;
                    case DiscoverTxState.Packet3:
                        discoveryMessage = new HardwareDiscoveryMessage
                                               {
                                                   Content = new byte[] { 0x00, 0x01, 0x00, 0xF6 },
                                                   Port = 30718
                                               };
                        transmitState = DiscoverTxState.Packet4;
                        break;
                    case DiscoverTxState.Packet4:
                        discoveryMessage = new HardwareDiscoveryMessage
                        {
                            Content = new byte[] { 0x00, 0x01, 0x00, 0xF4 },
                            Port = 30718
                        };
                        transmitState = DiscoverTxState.Packet5;
                        break;
                    case DiscoverTxState.Packet5:
                        discoveryMessage = new HardwareDiscoveryMessage
                        {
                            Content = new byte[] { 0x00, 0x00, 0x00, 0xE2 },
                            Port = 30718
                        };
                        // Decrements before testing. Starting from 3, the phase ends on the third
                        // Packet5; starting from 1 after SetPeriodic, it ends on every Packet5.
                        // The Packet5 message is still sent on this tick in both branches.
                        if (--discoveryCount == 0)
                        {
                            if (MODTCPListener != null)
                            {
                                foreach (var discoveryRequest in discoveredDeviceList)
                                {
                                    MODTCPListener.ProcessConnectRequest(discoveryRequest);
                                    if (EventListener != null)
                                    {
                                        // Every queued request is forwarded, but only
                                        // auto-detected ones are announced, because configured
                                        // ones were already announced during Initialise.
                                        if (discoveryRequest.AutoDetected)
                                            EventListener.ProcessInfo(new EventInfoMessage
                                            {
                                                Text = String.Format("Discovered Device: {0}", DeviceHelper.ToString(discoveryRequest))
                                            });
                                    }
                                }
                            }
                            SetPeriodic();
                        }
                        else
                        {
                            transmitState = DiscoverTxState.InitialMessage;
                            // Waits 1000 ms before the next round of the same phase.
                            timerCountDown = 1000;
                        }
                        break;
                }

                if (discoveryMessage != null)
                {
                    if (broadcast != null && discoveryMessage != null)
                    {
                        discoveryMessage.Broadcast = broadcast;
                    }
                    CommsTalker.Send(discoveryMessage);
                }
            }
        }

        /// <summary>
        /// Starts the next phase 5000 ms later with one round and an empty queue. fullDeviceList is
        /// kept, so devices already known are not queued again.
        /// </summary>
        private void SetPeriodic()
        {
            timerCountDown = 5000;
            transmitState = DiscoverTxState.InitialMessage;
            discoveredDeviceList = new List<MODBusConnectRequest>();
            discoveryCount = 1;
        }
        #endregion
        /// <summary>
        /// Creates the instance only when none exists; later calls keep the first one.
        /// </summary>
        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new HardwareDiscoveryController();
            }
        }
    }
}
