/*
 * Routes MODBus traffic between the command layer, per-device ConnectionControl objects and the
 * LP, event, status and database listeners, through one shared controller from Instance. Connect
 * requests create one ConnectionControl per distinct device, but only once the database has been
 * reported available; requests that arrive earlier are queued and then replayed in order.
 * Connection events and received messages carry the ConnectionControl as userData and are
 * forwarded to it. Requests sent for the LP processor are tracked by connection and transaction
 * ID, so their replies go to the LP listener instead. Timer ticks are passed on to every
 * connection.
 */
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.Interfaces.Messages.Test;
using Lorrator.Library.Interfaces.Devices;
using Lorrator.Library.Helpers;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Hardware;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.LP;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class MODTCPController : ITest, IDatabaseInterface
    {
        /// <summary>
        /// Created on the first read of Instance and shared from then on.
        /// </summary>
        static MODTCPController instance = null;

        MODTCPConfiguration configuration;

        /// <summary>
        /// Grows with each accepted connect request, and nothing here removes entries.
        /// </summary>
        List<ConnectionControl> allConnections = new List<ConnectionControl>();

        /// <summary>
        /// Stays false until the first ProcessDatabaseAvailable, and while it is false connect
        /// requests are parked in allPendingConnectionRequests.
        /// </summary>
        bool databaseAvailable = false;

        List<MODBusConnectRequest> allPendingConnectionRequests = new List<MODBusConnectRequest>();

        /// <summary>
        /// Requests sent for the LP processor, by connection and transaction ID, until their reply.
        /// </summary>
        List<KeyValuePair<ConnectionControl, ushort>> lpRequests = new List<KeyValuePair<ConnectionControl, ushort>>();

        #region IMODTCPController

        public IDatabaseListener DatabaseListener { get; set; }

        #endregion

        #region IController

        /// <summary>
        /// Copied from the configuration by Initialise, so it reads false until that has run.
        /// </summary>
        internal static bool FromConsole { get; private set; }

        /// <summary>
        /// Must run before any connect request is processed, because ProcessConnectRequest reads
        /// RTUReadTimeout and Path from the stored configuration.
        /// </summary>
        public void Initialise(MODTCPConfiguration configuration)
        {
            FromConsole = configuration.FromConsole;
            this.configuration = configuration;
        }

        /// <summary>
        /// Passes the same elapsed time to every connection, in the order the connections were
        /// created.
        /// </summary>
        public void ProcessTimer(int elapsedMilliseconds)
        {
            foreach (ConnectionControl cc in allConnections)
            {
                cc.ProcessTimer(elapsedMilliseconds);
            }
        }

        public void Stop()
        {
        }

        #endregion

        #region IConnection

        /// <summary>
        /// Only produces debug text; when a device is given, its address and protocol are appended
        /// after the word "to".
        /// </summary>
        public void ProcessConnectionInfo(string message, NetworkDeviceInfo networkDeviceInfo)
        {
            if (EventListener != null)
            {
                if(networkDeviceInfo == null)
                    EventListener.ProcessDebug(new EventDebugMessage { Text = string.Format("{0}", message) });
                else
                    EventListener.ProcessDebug(new EventDebugMessage { Text = string.Format("{0} to {1}:{2}", message,networkDeviceInfo.Connection.Address,networkDeviceInfo.Connection.Protocol) });
                
            }
        }

        /// <summary>
        /// userData is the ConnectionControl supplied when the connection was opened, and anything
        /// else is ignored.
        /// </summary>
        public void ProcessConnected(object userData, bool success, string reason)
        {
            ConnectionControl cc = userData as ConnectionControl;
            if (cc != null)
            {
                cc.Connect(success, reason);
            }
        }

        public void ProcessConnectionWarning(string reason)
        {
            if (EventListener != null)
                EventListener.ProcessInfo(new EventInfoMessage { Text = string.Format("Connection to MOD TCP/RTU warning: {0}", reason) });
        }

        public void ProcessConnectionFailure(string reason)
        {
            if (EventListener != null)
                EventListener.ProcessError(new EventErrorMessage { Text = string.Format("Lost connection to MOD TCP/RTU: {0}", reason) });
        }

        public void ProcessConnectionClosed(object userData, string reason)
        {
            ConnectionControl cc = userData as ConnectionControl;

            if (cc != null)
            {
                cc.Disconnected(reason);
            }
        }

        #endregion

        public IEventListener EventListener { get; set; }
        public Library.Interfaces.Messages.Status.IStatusListener StatusListener { get; set; }
        public ILPListener LPListener { get; set; }
        public MessageBusIF.ICommsListener CommsListener { get; set; }
        public IMODCommand CommandListener { get; set; }

        #region IMessageProcessor
        /// <summary>
        /// Replies are handed to the ConnectionControl passed as userData, except the reply to a
        /// request sent for the LP processor, which goes to the LP listener. Other userData is
        /// ignored.
        /// </summary>
        public void ProcessReceived(object userData, object message)
        {
            ConnectionControl cc = userData as ConnectionControl;
            MODBusResponse response = message as MODBusResponse;
            // Remove both tests for the entry and consumes it, so a repeated reply with the same
            // transaction ID falls through to the connection; the pair matches only when both the
            // connection and the ID are equal.
            if (response != null && lpRequests.Remove(new KeyValuePair<ConnectionControl, ushort>(cc, response.TransactionID)))
            {
                Visit(response);
            }
            else if (cc != null)
            {
                cc.Received(message);
            }
        }

        void Visit(object payload)
        {
            string text = string.Format("MODTCP Controller unknown payload: {0}", payload.GetType().Name);
            if (EventListener != null)
                EventListener.ProcessDebug(new EventDebugMessage { Text = text });
            Trace.WriteLine(text);
        }

        void Visit(MODBusResponse payload)
        {
            if (LPListener != null)
                LPListener.ProcessRegisters(payload);
        }

        public void ProcessTestMessage(Library.DataEntities.Messages.Test.TestMessage message)
        {
            if (EventListener != null)
                EventListener.ProcessDebug(new EventDebugMessage { Text = string.Format("MODTCP processor received test message: {0}", message.Message) });
        }

        #endregion

        #region IConnection - Hardware

        internal void Connected()
        {
            if (LPListener != null)
                LPListener.ProcessConnected(new MODTCPConnectedMessage());
        }

        internal void Disconnected()
        {
            if (LPListener != null)
                LPListener.ProcessDisconnected(new MODTCPDisconnectedMessage());
        }

        #endregion

        #region IMODTCPProducer

        internal void ProcessRequest(MODBusRequest message)
        {
            if (CommandListener != null)
            {
                // Picks the first connection whose address matches; if none matches, the request
                // is dropped and nothing is recorded.
                ConnectionControl cc = (from x in allConnections where x.StateParams.ConnectionInfo.Address == message.Address select x).FirstOrDefault();
                // Sent to that instrument; its reply to this transaction goes to the LP listener.
                if (cc != null && CommandListener.Send(cc.StateParams.ConnectionInfo, message))
                {
                    // Recorded only when Send reports success, so a failed send leaves no entry
                    // for ProcessReceived to match.
                    lpRequests.Add(new KeyValuePair<ConnectionControl, ushort>(cc, message.TransactionID));
                }
            }
        }

        /// <summary>
        /// A message has been received from the pathwaysclient containing the parameters of the device.
        /// </summary>
        /// <param name="message"></param>
        internal void ProcessConnectRequest(MODBusConnectRequest message)
        {
            // Without a command listener the request is dropped, not queued.
            if (CommandListener != null)
            {
                if (databaseAvailable)
                {
                    // A device that already matches an existing connection is ignored, so a
                    // duplicate request creates no second connection.
                    if (HardwareExists(message) == null)
                    {
                        // Every protocol uses the configured RTUReadTimeout.
                        int timeout = configuration.RTUReadTimeout;

                        ConnectionParams cp = new ConnectionParams { DatabaseInterface = this, EventListener = EventListener,StatusListener=StatusListener };
                        // The device ID is narrowed to a byte, and the connect message is handed
                        // over together with the configured path and the timeout.
                        ConnectionControl cc = new ConnectionControl((byte)message.DeviceID, CommandListener, cp, message, configuration.Path, timeout);
                        allConnections.Add(cc);
                        // The connection is listed before Initialise runs, so from then on it can
                        // be found by ProcessRequest and HardwareExists.
                        cc.Initialise();
                    }
                }
                else
                {
                    allPendingConnectionRequests.Add(message);
                }
            }
        }

        /// <summary>
        /// Searches the connections in order, compares each ConnectionInfo with DeviceHelper.Equal,
        /// and returns the first match or null.
        /// </summary>
        private ConnectionControl HardwareExists(IDeviceInfo connectionInfo)
        {
            ConnectionControl found = null;
            foreach (ConnectionControl cc in allConnections)
            {
                if (DeviceHelper.Equal(cc.StateParams.ConnectionInfo, connectionInfo))
                {
                    found = cc;
                    break;
                }
            }
            return found;
        }

        internal void ProcessDatabaseAvailable(MODBusDatabaseAvailable message)
        {
            // Only the first notice drains the queue; later notices do nothing.
            if (!databaseAvailable)
            {
                databaseAvailable = true;
                // Replays requests oldest first. Because databaseAvailable is now true, each
                // request goes straight to connection creation, unless CommandListener is null, in
                // which case it is dropped.
                while (allPendingConnectionRequests.Count > 0)
                {
                    MODBusConnectRequest request = allPendingConnectionRequests.First();
                    allPendingConnectionRequests.RemoveAt(0);
                    ProcessConnectRequest(request);
                }
            }
        }

        #endregion

        #region IMODTCPPDatabaseInterface

        /// <summary>
        /// Called through IDatabaseInterface; wraps the batch with its serial number and the
        /// full-download flag and passes it on, or drops it when no database listener is set.
        /// </summary>
        public void ReceivedNewResults(uint serialNumber, List<LogInfoUpload> newResults, bool allResults)
        {
            if (DatabaseListener != null)
            {
                DatabaseNewResults dbr = new DatabaseNewResults { AllResults = allResults, SerialNumber = serialNumber, Results = newResults };
                DatabaseListener.ProcessNewResults(dbr);
            }
        }

        #endregion

        /// <summary>
        /// Lazily creates the single controller on first access.
        /// </summary>
        public static MODTCPController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MODTCPController();
                }

                return instance;
            }
        }
    }
}
