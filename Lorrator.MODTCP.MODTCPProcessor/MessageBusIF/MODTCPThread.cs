using System;
using System.Net.Sockets;
using System.Collections.Generic;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.ProtocolHandlers;
using Lorrator.Library.Threading.Serial;
using System.Threading;
using System.IO.Ports;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.Hardware;
using Lorrator.Library.Interfaces.Devices;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.Serial;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    /// <summary>
    /// MODTCPController reaches the hardware through this one instance, because ThreadStart hands
    /// it over as both CommandListener and CommsListener.
    /// </summary>
    class MODTCPThread : ICommsListener, IMODCommand
    {
        #region private const

        // Tread lock protocols
        private const Int32 ThreadQueueID = 0;
        /// <summary>
        /// IDs registered with the MessageThread for each callback: ThreadQueueID (0) is the bus
        /// queue, and these are the timer, the socket queue and the serial queue. The handlers
        /// ignore the id because each callback is registered separately.
        /// </summary>
        private const Int32 TimerID = 1;
        private const Int32 SocketQueueID = 2;
        private const Int32 SerialQueueID = 3;

        /// <summary>
        /// Period of the timer and the timeout given with every callback registration. ProcessTimer
        /// passes this same value to the controller as the period that has passed.
        /// </summary>
        private const int TimeoutPeriod = 100;
        #endregion

        #region private fields
        /// <summary>
        /// Kept from Start so that ThreadStart, which runs later on the new thread, can build the
        /// factory listeners with it.
        /// </summary>
        private IMessageContextSwitch messageContextSwitch;

        // Internal thread objects
        private MODTCPLibrary.DataEntites.Configuration.MODTCPConfiguration configuration;
        /// <summary>
        /// Takes the payload of each bus message; ThreadProcessMessage casts the payload to
        /// dynamic, so the payload's run-time type picks the Visit overload.
        /// </summary>
        private MODTCPMessageRouter router;
        /// <summary>
        /// Created in Start; its start and stop delegates are ThreadStart and ThreadStop, so both
        /// run on the message thread.
        /// </summary>
        private MessageThread thread;
        /// <summary>
        /// Filled by Enqueue; its DataAvailableEvent wakes ThreadProcessMessage on the message
        /// thread.
        /// </summary>
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        /// <summary>
        /// Created only in ThreadStart, when no device is configured and ComPort is set. IsSerial
        /// treats a null value as meaning that no connection is serial.
        /// </summary>
        private SerialComms serialComms;

        /// <summary>
        /// Given to each new FullConnectionInfo, so that its socket's status and data messages come
        /// back to ThreadSocketMessage.
        /// </summary>
        private ThreadQueue<SocketMessage> socketQueue;
        /// <summary>
        /// Given to the SerialAdapter, so that serial status and data messages come back to
        /// ThreadSerialMessage.
        /// </summary>
        private ThreadQueue<SerialMessage> serialQueue;
        /// <summary>
        /// Holds off reconnection. It is set to 10 seconds when a connect attempt in TryConnecting
        /// throws, and to 5 seconds when the serial stream reports Disconnected.
        /// </summary>
        private TimePeriod connectionTimeout = new TimePeriod();

        // Client socket interface
        private List<TcpClientSocket> clientSocketList = new List<TcpClientSocket>();

        /// <summary>
        /// Every network connection requested through IMODCommand.Connect. Entries are never
        /// removed, so a later Connect for the same device reuses its entry. Lookups go through
        /// HardwareExists, which compares keys with DeviceHelper.Equal rather than with the
        /// dictionary's own key equality.
        /// </summary>
        private Dictionary<ConnectionInfo, FullConnectionInfo> allConnections = new Dictionary<ConnectionInfo, FullConnectionInfo>();

        /// <summary>
        /// The connection control of the serial instrument, which gets the serial port's events.
        /// </summary>
        private object serialUserData;

        #endregion

        #region constructor

        /// <summary>
        /// Thread constructor.
        /// </summary>
        internal MODTCPThread(MODTCPLibrary.DataEntites.Configuration.MODTCPConfiguration configuration)
        {
            this.configuration = configuration;

            // Create our local (to thread) objects
            router = new MODTCPMessageRouter();
        }
        #endregion

        #region internal methods

        /// <summary>
        /// Must run before any queued message is handled. It builds the thread, registers the bus
        /// queue, the timer, and the socket and serial queues, and then starts the thread, which
        /// runs ThreadStart.
        /// </summary>
        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            // Stored before the thread starts, because ThreadStart reads it on the new thread.
            this.messageContextSwitch = messageContextSwitch;

            // Create our thread and event handlers
            thread = new MessageThread("MOD TCP hardware Interface");
            thread.StartDelegate = ThreadStart;
            thread.StopDelegate = ThreadStop;
            // The bus queue, socket queue, serial queue and timer all wake callbacks of this one
            // thread, so their handlers are serviced by this thread alone.
            thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, MODTCPThread.TimeoutPeriod);
            // Each tick calls ProcessTimer, which passes the controller the period that has
            // passed.
            thread.AddTimer(TimeoutPeriod, TimerID, ProcessTimer, MODTCPThread.TimeoutPeriod);

            // Create Socket messaging
            socketQueue = new ThreadQueue<SocketMessage>("MOD TCP hardware Interface");
            // The queue must exist before registration, because its DataAvailableEvent is what the
            // thread waits on.
            thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, MODTCPThread.TimeoutPeriod);

            // Create Serial messaging
            serialQueue = new ThreadQueue<SerialMessage>("MOD RTU hardware Interface");
            // Serial status and read data come through this queue once SerialAdapter is wired to
            // it in ThreadStart.
            thread.AddEventCallback(serialQueue.DataAvailableEvent, SerialQueueID, ThreadSerialMessage, MODTCPThread.TimeoutPeriod);

            // Start thread
            thread.Start();
        }

        /// <summary>
        /// Stopping the thread runs ThreadStop, which closes open sockets and the serial port and
        /// then stops the controller.
        /// </summary>
        internal void Stop()
        {
            // Shutdown the thread
            thread.Stop();
        }

        #endregion

        #region thread definitions

        /// <summary>
        /// Thread start implementation
        /// </summary>
        private void ThreadStart()
        {
            // Setup the event listener
            Control.MODTCPController.Instance.EventListener = Library.Factories.EventFactory.Listener(this.messageContextSwitch);

            // Setup the command listener
            Control.MODTCPController.Instance.CommandListener = this;

            // Setup the hardware listener
            Control.MODTCPController.Instance.CommsListener = this;

            // Setup the load profile listener
            Control.MODTCPController.Instance.LPListener = MODTCPLibrary.Factories.LPFactory.Listener(this.messageContextSwitch);

            // Setup the status listener
            Control.MODTCPController.Instance.StatusListener = Library.Factories.StatusFactory.Listener(this.messageContextSwitch);

            // Determine the connection type
            if ((this.configuration.DeviceList == null) || (this.configuration.DeviceList.Count == 0))
            {
                // Any entry in DeviceList means network only, so the serial port is set up only
                // when the list is null or empty and a COM port is named.
                if (!String.IsNullOrEmpty(configuration.ComPort))
                {
                    // Setup the serial port comms
                    serialComms = new SerialComms();
                    // Gives the serial link Modbus RTU framing rather than TCP framing.
                    serialComms.ProtocolHandler = new SerialRTUDataProtocolHandler();
                    // The adapter posts serial events into serialQueue for ThreadSerialMessage to
                    // drain.
                    serialComms.CallerIF = new Library.Threading.Serial.SerialAdapter(serialQueue);

                    // Trigger immediate connection attempt
                    ProcessTimer(0);
                }
            }
            // Setup the database listener
            Control.MODTCPController.Instance.DatabaseListener = MODTCPLibrary.Factories.DatabaseFactory.Listener(this.messageContextSwitch);
            // Initialise/start our controller
            Control.MODTCPController.Instance.Initialise(configuration);

            // The serial instrument (no network address, Modbus unit 1: 0 would be a broadcast,
            // which no instrument answers) is polled in the same way.
            if (serialComms != null)
            {
                // IPAddress.Any is the address that IsSerial looks for, so every IMODCommand call
                // the controller makes for this request goes to the serial port.
                Control.MODTCPController.Instance.ProcessConnectRequest(new MODBusConnectRequest { EquipmentAddress = System.Net.IPAddress.Any, DeviceID = 1, Protocol = DeviceProtocol.ProtocolType.RTU });
            }

            // Each configured device is connected and polled exactly as a connect request is
            // (queued until the database is available).
            if (this.configuration.DeviceList != null)
            {
                foreach (NetworkDeviceInfo device in this.configuration.DeviceList)
                {
                    // Each device's address, Modbus unit and protocol are copied into a request,
                    // just as an incoming connect request would supply them.
                    Control.MODTCPController.Instance.ProcessConnectRequest(new MODBusConnectRequest { EquipmentAddress = device.Connection.EquipmentAddress, DeviceID = device.Connection.DeviceID, Protocol = device.Connection.Protocol });
                }
            }
        }

        /// <summary>
        /// Thread stop implementation
        /// </summary>
        private void ThreadStop()
        {
            // Close all client sockets if connected
            foreach (TcpClientSocket clientSocket in this.clientSocketList)
            {
                // Null entries in the list are skipped.
                if (clientSocket != null)
                {
                    // An exception while closing is swallowed, so that the remaining sockets and
                    // the serial port are still closed and the controller is still stopped.
                    try
                    {
                        // Only sockets that are currently connected are closed.
                        if (clientSocket.State == BaseSocket.ConnectionState.Connected)
                        {
                            clientSocket.UserData = null;
                            clientSocket.Close();
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The serial port exists only when ThreadStart created it.
            if (serialComms != null)
            {
                try
                {
                    // The port is closed only while it reports Connected.
                    if (serialComms.State == SerialComms.ConnectionState.Connected)
                    {
                        serialComms.Close();
                    }
                }
                catch
                {
                }
            }

            // Terminate our base state
            Control.MODTCPController.Instance.Stop();
        }
        /// <summary>
        /// Thread event, trigger the ProcessTimer method of the controller.
        /// </summary>
        private void ProcessTimer(Int32 id)
        {
            // The id is ignored, so the call with 0 from ThreadStart acts like a timer tick and
            // passes the controller TimeoutPeriod.
            Control.MODTCPController.Instance.ProcessTimer(TimeoutPeriod);
        }
        #endregion

        #region private methods

        /// <summary>
        /// Once connectionTimeout has elapsed, each disconnected client socket starts a
        /// non-blocking connect to its device's address on its protocol's port. When the list is
        /// empty, a disconnected serial port is opened instead, and an open one gets its timer
        /// processing. An attempt that throws delays the next one by 10 seconds.
        /// </summary>
        private void TryConnecting()
        {
            if (connectionTimeout != null)
            {
                // Client sockets take precedence over the serial port, as they do in Send.
                if (clientSocketList.Count != 0)
                {
                    foreach (TcpClientSocket ClientSocket in this.clientSocketList)
                    {
                        // All three conditions must hold; a socket that is connecting or connected
                        // is left alone.
                        if ((ClientSocket != null) && (ClientSocket.State == TP.Library.Sockets.BaseSocket.ConnectionState.Disconnected) && (connectionTimeout.HasElapsed))
                        {
                            // Attempt to connect to the device - note this is non blocking
                            try
                            {
                                // A socket without NetworkDeviceInfo user data is skipped.
                                NetworkDeviceInfo device = ClientSocket.UserData as NetworkDeviceInfo;
                                if (device != null)
                                {
                                    // The port number follows from the device's protocol, not from
                                    // the configuration.
                                    Int32 port = DeviceProtocol.Port(device.Connection.Protocol);
                                    ClientSocket.Connect(device.Connection.Address, port);
                                }
                            }
                            catch (Exception)
                            {
                                // A failed attempt pushes the next one at least 10 seconds away.
                                connectionTimeout.InitialiseFromSeconds(10);
                            }
                        }
                    }
                }
                else if (serialComms != null)
                {
                    if (serialComms.State == SerialComms.ConnectionState.Disconnected && connectionTimeout.HasElapsed)
                    {
                        // Attempt to connect to Serial port
                        try
                        {
                            // The same port settings as IMODCommand.Connect: 115200 baud with even
                            // parity.
                            serialComms.Connect(this.configuration.ComPort, 115200, Parity.Even);
                        }
                        catch (Exception)
                        {
                            // A failed open also holds off the next attempt for 10 seconds.
                            connectionTimeout.InitialiseFromSeconds(10);
                        }
                    }
                    else if (serialComms.State == SerialComms.ConnectionState.Connected)
                    {
                        // Push processing through the serial port
                        serialComms.ProcessTimer();
                    }
                }
            }
        }
        #endregion

        #region event processing
        /// <summary>
        /// Thread event, process messages between the socket thread and this thread.
        /// </summary>
        private void ThreadSocketMessage(Int32 id)
        {
            // Handle all incoming messages from the socket
            SocketMessage message = socketQueue.Dequeue();
            // Drains the queue until Dequeue returns null, so one wake handles every message
            // queued since the last one.
            while (message != null)
            {
                // deal with a status message
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage socketStatus = message as StatusSocketMessage;
                    socketStatus.UpdateSocketState();
                    TcpClientSocket socket = socketStatus.Socket as TcpClientSocket;
                    // The socket's UserData carries the FullConnectionInfo of its connection; a
                    // status message for a socket without one, or without device info, is ignored.
                    FullConnectionInfo fullInfo = socket.UserData as FullConnectionInfo;
                    NetworkDeviceInfo device = (fullInfo != null) ? fullInfo.DeviceInfo : null;
                    string console = null;
                    if ((fullInfo != null) && (device != null))
                    {
                        switch (socketStatus.Type)
                        {
                            case StatusSocketMessage.SocketStatusType.Connected:
                                // The console text names the device's address, Modbus unit and
                                // protocol.
                                console = String.Format("Connected to {0}/{1} ({2})", device.Connection.Address, device.Connection.DeviceID, device.Connection.Protocol);
                                // The controller gets the device's UserData, which tells it which
                                // connection became connected.
                                Control.MODTCPController.Instance.ProcessConnected(device.UserData, true, console);
                                break;
                            case StatusSocketMessage.SocketStatusType.AddressResolutionFailed:
                                console = "Address resolution failed : " + socketStatus.Reason;
                                // A failed address resolution is only reported as a warning; the
                                // socket stays as it is and no closure is reported.
                                Control.MODTCPController.Instance.ProcessConnectionWarning(console);
                                break;
                            case StatusSocketMessage.SocketStatusType.ConnectFailed:
                                {
                                    // A failed connect closes the socket and reports the closure,
                                    // but unlike a receive failure it does not call
                                    // ProcessConnectionFailure.
                                    socket.Close();
                                    Control.MODTCPController.Instance.ProcessConnectionClosed(device.UserData, socketStatus.Reason);
                                }
                                break;
                            case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                                console = "Receive failed : " + socketStatus.Reason;
                                // The failure is reported before the socket is closed and the
                                // closure is passed on.
                                Control.MODTCPController.Instance.ProcessConnectionFailure(console);
                                socket.Close();
                                Control.MODTCPController.Instance.ProcessConnectionClosed(device.UserData, socketStatus.Reason);
                                break;
                            case StatusSocketMessage.SocketStatusType.SendFailed:
                                console = "Send failed : " + socketStatus.Reason;
                                // Send failures and a remote close both close the socket and
                                // report the closure with the socket's reason.
                                socket.Close();
                                Control.MODTCPController.Instance.ProcessConnectionClosed(device.UserData, socketStatus.Reason);
                                break;
                            case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                                console = "Remote end point closed";
                                socket.Close();
                                Control.MODTCPController.Instance.ProcessConnectionClosed(device.UserData, socketStatus.Reason);
                                break;
                            default:
                                break;
                        }
                    }
                }
                else if (message is DataReceivedSocketMessage)
                {
                    // Process the message
                    DataReceivedSocketMessage socketData = message as DataReceivedSocketMessage;
                    TcpClientSocket socket = socketData.Socket as TcpClientSocket;
                    FullConnectionInfo fullInfo = socket.UserData as FullConnectionInfo;
                    // The data is passed on with the device's UserData, so the controller can
                    // match the reply to its connection.
                    NetworkDeviceInfo device = fullInfo.DeviceInfo;
                    
                    // Send data to active state
                    Control.MODTCPController.Instance.ProcessReceived(device.UserData, socketData.ReceivedData);
                }
                message = socketQueue.Dequeue();
            }
        }

        /// <summary>
        /// Thread event, process messages between the serial thread and this thread.
        /// </summary>
        private void ThreadSerialMessage(Int32 id)
        {
            // Handle all incoming messages from the serial port
            SerialMessage message = serialQueue.Dequeue();
            // Drains every queued serial message, as ThreadSocketMessage does for sockets.
            while (message != null)
            {
                // deal with a status message
                if (message is StatusSerialMessage)
                {
                    StatusSerialMessage serialStatus = message as StatusSerialMessage;
                    serialStatus.UpdateState();

                    string console = null;
                    switch (serialStatus.Type)
                    {
                        case StatusSerialMessage.SerialStatusType.ConnectComplete:
                            console = "Connected";
                            // The serial connection reports both general connection info and
                            // ProcessConnected, passing the user data stored by
                            // IMODCommand.Connect.
                            Control.MODTCPController.Instance.ProcessConnectionInfo(console, null);
                            Control.MODTCPController.Instance.ProcessConnected(serialUserData, true, console);
                            break;
                        case StatusSerialMessage.SerialStatusType.ConnectFailed:
                            console = "Connect failed : " + serialStatus.Reason;
                            // A failed open is reported as not connected; the port is not closed
                            // here.
                            Control.MODTCPController.Instance.ProcessConnected(serialUserData, false, serialStatus.Reason);
                            break;
                        case StatusSerialMessage.SerialStatusType.ReadFailed:
                            console = "Receive failed : " + serialStatus.Reason;
                            Control.MODTCPController.Instance.ProcessConnectionFailure(console);
                            // Read and write failures report the failure, close the port, and then
                            // report the closure with the stored serial user data.
                            serialComms.Close();
                            Control.MODTCPController.Instance.ProcessConnectionClosed(serialUserData, serialStatus.Reason);
                            break;
                        case StatusSerialMessage.SerialStatusType.WriteFailed:
                            console = "Send failed : " + serialStatus.Reason;
                            Control.MODTCPController.Instance.ProcessConnectionFailure(console);
                            serialComms.Close();
                            Control.MODTCPController.Instance.ProcessConnectionClosed(serialUserData, serialStatus.Reason);
                            break;
                        default:
                            break;
                    }

                    // After every status message, the stream's state is passed on: Connected means
                    // connected, and anything else counts as disconnected. Only a full
                    // Disconnected also starts the 5 second hold-off.
                    SerialComms.ConnectionState state = serialStatus.Stream.State;
                    if (state == SerialComms.ConnectionState.Disconnected)
                    {
                        connectionTimeout.InitialiseFromSeconds(5);
                        Control.MODTCPController.Instance.Disconnected();
                    }
                    else if (state == SerialComms.ConnectionState.Connected)
                    {
                        Control.MODTCPController.Instance.Connected();
                    }
                    else
                    {
                        Control.MODTCPController.Instance.Disconnected();
                    }
                }
                else if (message is DataReadSerialMessage)
                {
                    // Process the message
                    DataReadSerialMessage serialData = message as DataReadSerialMessage;
                    
                    // Send data to active state
                    Control.MODTCPController.Instance.ProcessReceived(serialUserData, serialData.ReceivedData);
                }
                // The next message, or null when the queue is empty, which ends the loop.
                message = serialQueue.Dequeue();
            }
        }

        /// <summary>
        /// Thread event received to end message to route to our state engine.
        /// </summary>
        private void  ThreadProcessMessage(int id)
        {
 	        // Handle all incoming messages
            GenericMessage message = actionQueue.Dequeue();
            while (message != null)
            {
                try
                {
                    // The payload is cast to dynamic, so the overload is chosen at run time from
                    // its actual type. An exception from routing one message is traced below, and
                    // the loop goes on to the next message.
                    router.Visit((dynamic)message.Payload);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Hardware Thread error routing message : " + ex.Message);
                }
                message = actionQueue.Dequeue();
            }
        }
        #endregion

        /// <summary>
        /// Action quest client end processing
        /// </summary>
        public void Enqueue(GenericMessage item)
        {
            // Only queues the message; it is routed later on the message thread, when the queue's
            // event wakes ThreadProcessMessage.
            actionQueue.Enqueue(item);
        }

        #region ICommunsListener implementation
        /// <summary>
        /// Receive data from the hardware
        /// </summary>
        public void Receive(MODTCPLibrary.MODTCP.MODTCPMessage message)
        {
            // No connection is attached to a message arriving here, so the controller gets null
            // user data.
            Control.MODTCPController.Instance.ProcessReceived(null, message);
        }

        /// <summary>
        /// Send data to the hardware
        /// </summary>
        public void Send(MODBusRequest message)
        {
            // Socket mode takes priority; the serial port is used only when no client sockets
            // exist.
            if (clientSocketList.Count != 0)
            {
                // The request goes to the first connected socket whose device address matches the
                // request's address, and the loop stops there. If no socket matches, nothing is
                // sent.
                foreach (TcpClientSocket ClientSocket in this.clientSocketList)
                {
                    if (ClientSocket != null)
                    {
                        // Send the data to the target socket
                        NetworkDeviceInfo info = ClientSocket.UserData as NetworkDeviceInfo;
                        if ((info != null) && (info.Connection.Address == message.Address) && (ClientSocket.State == TP.Library.Sockets.BaseSocket.ConnectionState.Connected))
                        {
                            ClientSocket.Send(message);
                            break;
                        }
                    }
                }
            }
            else if (serialComms != null)
            {
                // Reached only when there are no client sockets and a serial port exists.
                serialComms.Send(message);
            }
        }

        public void Connect(MODBusConnectRequest message)
        {
            if (clientSocketList == null)
            {
                clientSocketList = new List<TcpClientSocket>();
            }
        }


        #endregion

        #region IModCommand events
        /// <summary>
        /// Returns true only when a connection attempt was actually issued. A serial connection
        /// stores userData and opens the port only while it is Disconnected. A network connection
        /// creates and adds a new FullConnectionInfo, or reuses an existing one only if that one is
        /// Disconnected. For example, a second Connect for a device whose first connection is still
        /// open finds the entry, sees Disconnected false, issues nothing and returns false. Any
        /// exception also gives false.
        /// </summary>
        bool IMODCommand.Connect(ConnectionInfo connectionInfo, object userData)
        {
            bool result = false;
            try
            {
                if (IsSerial(connectionInfo))
                {
                    // The user data is stored even when the port is already open, so later serial
                    // events reach the controller with the newest value.
                    serialUserData = userData;
                    if (serialComms.State == SerialComms.ConnectionState.Disconnected)
                    {
                        serialComms.Connect(this.configuration.ComPort, 115200, Parity.Even);
                        result = true;
                    }
                    return result;
                }

                // When no entry matches, the result is a default pair whose Key is null, which is
                // what the check below tests.
                KeyValuePair<ConnectionInfo, FullConnectionInfo> hardware = HardwareExists(connectionInfo);

                FullConnectionInfo fullInfo = null;
                if (hardware.Key != null)
                {
                    // We already have it - ensure it has been closed before attempting to reconnect
                    if (hardware.Value.Disconnected)
                    {
                        fullInfo = hardware.Value;
                    }
                }
                else
                {
                    // Setup the socket and asynchronous receiving
                    fullInfo = new FullConnectionInfo(connectionInfo, userData, socketQueue);

                    // Add to our available connections - these will be processed in the thread event handler
                    allConnections.Add(connectionInfo, fullInfo);
                }

                // fullInfo is null when a matching connection exists but is not disconnected, so
                // nothing is issued.
                if (fullInfo != null)
                {
                    // Issue connect command
                    fullInfo.Connect();
                    result = true;
                }
            }
            catch
            {
            }
            return result;
        }


        /// <summary>
        /// The serial instrument is the connection with no network address (0.0.0.0).
        /// </summary>
        private bool IsSerial(ConnectionInfo connectionInfo)
        {
            return (serialComms != null) && System.Net.IPAddress.Any.Equals(connectionInfo.EquipmentAddress);
        }

        /// <summary>
        /// A linear search using DeviceHelper.Equal; the first match wins. If nothing matches, it
        /// returns the default pair with a null Key.
        /// </summary>
        private KeyValuePair<ConnectionInfo, FullConnectionInfo> HardwareExists(ConnectionInfo connectionInfo)
        {
            KeyValuePair<ConnectionInfo, FullConnectionInfo> result = new KeyValuePair<ConnectionInfo,FullConnectionInfo>();
            
            // Check we already have this configured
            foreach (KeyValuePair<ConnectionInfo, FullConnectionInfo> item in allConnections)
            {
                if (Library.Helpers.DeviceHelper.Equal(item.Key, connectionInfo))
                {
                    result = item;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns whether the request was handed on: serial requests only while the port is open,
        /// and network requests according to FullConnectionInfo.Send. An unknown connection, or an
        /// exception, gives false.
        /// </summary>
        bool IMODCommand.Send(ConnectionInfo connectionInfo, MODBusRequest data)
        {
            bool result = false;
            try
            {
                if (IsSerial(connectionInfo))
                {
                    // As for a socket, nothing is sent unless the port is open.
                    result = (serialComms.State == SerialComms.ConnectionState.Connected);
                    if (result)
                    {
                        serialComms.Send(data);
                    }
                    return result;
                }

                KeyValuePair<ConnectionInfo, FullConnectionInfo> hardware = HardwareExists(connectionInfo);

                if (hardware.Key != null)
                {
                    // Send the command
                    result = hardware.Value.Send(data);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// The serial path always returns true unless Close or Disconnect throws. The network path
        /// returns what FullConnectionInfo.Disconnect reports, and the entry stays in
        /// allConnections, so a later Connect can reuse it.
        /// </summary>
        bool IMODCommand.Disconnect(ConnectionInfo connectionInfo)
        {
            bool result = false;
            try
            {
                if (IsSerial(connectionInfo))
                {
                    // Closed ready for a reopen, as a socket is.
                    serialComms.Close();
                    // The port is closed first and then marked disconnected.
                    serialComms.Disconnect();
                    return true;
                }

                KeyValuePair<ConnectionInfo, FullConnectionInfo> hardware = HardwareExists(connectionInfo);
                if (hardware.Key != null)
                {
                    // Close command ready for a reopen (keeps connection info)
                    result = hardware.Value.Disconnect();
                }

            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Unlike Disconnect, the serial path only closes the port. On the network path, the entry
        /// remains in allConnections after FullConnectionInfo.Close.
        /// </summary>
        bool IMODCommand.Close(ConnectionInfo connectionInfo)
        {
            bool result = false;
            try
            {
                if (IsSerial(connectionInfo))
                {
                    serialComms.Close();
                    return true;
                }

                KeyValuePair<ConnectionInfo, FullConnectionInfo> hardware = HardwareExists(connectionInfo);
                if (hardware.Key != null)
                {
                    // Close command - terminates connection
                    hardware.Value.Close();
                    // True whenever a matching connection was found and Close did not throw.
                    result = true;
                }

            }
            catch
            {
            }

            return result;
        }
        #endregion
    }
}
