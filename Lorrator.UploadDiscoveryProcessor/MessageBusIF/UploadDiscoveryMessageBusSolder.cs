/*
 * Runs upload discovery as a message bus package that answers discovery requests through a UDP
 * server on one dedicated MessageThread. Bus messages pass through UploadDiscoveryMessageBusSolder
 * into the thread's action queue. The thread then dispatches them by payload type to
 * UploadDiscoveryMessageRouter, which hands them to UploadDiscoveryController. Socket events from
 * the UdpServer arrive through a second queue and become controller calls, while a one-second
 * timer reopens the server after a failure. The controller sends replies through the ICommsTalker
 * that the thread registers as itself.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Factories;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.UploadDiscoveryProcessor.Control;
using TP.Library.Sockets;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.UploadDiscoveryProcessor.MessageBusIF
{
    /// <summary>
    /// Adapts the upload discovery thread to the message bus package interface. All work is handed to
    /// UploadDiscoveryThread.
    /// </summary>
    public class UploadDiscoveryMessageBusSolder : IMessagePackage
    {
        /// <summary>
        /// Created in the constructor, so ProcessMessage can queue messages even before Start.
        /// </summary>
        private UploadDiscoveryThread thread = null;

        public UploadDiscoveryMessageBusSolder(UploadDiscoveryConfiguration configuration)
        {
            thread = new UploadDiscoveryThread(configuration);
        }

        #region IMessagePackage Members

        /// <summary>
        /// Only queues the message, and routing happens later on the discovery thread, so the bus
        /// caller never runs controller code itself.
        /// </summary>
        public void ProcessMessage(GenericMessage message)
        {
            thread.Enqueue(message);
        }

        public void Start(IMessageContextSwitch messageContextSwitch)
        {
            thread.Start(messageContextSwitch);
        }

        public void Stop()
        {
            thread.Stop();
        }

        public int StopPriority
        {
            get { return 0; }
        }

        #endregion
    }

    /// <summary>
    /// Target of the dynamic call in ThreadProcessMessage. The runtime picks the Visit overload by
    /// the payload's actual type, so a TestMessage goes to the controller and any other type goes
    /// to the tracing overload.
    /// </summary>
    public class UploadDiscoveryMessageRouter
    {
        //-----------------------------------------------------------------------------------------------------

        internal void Visit(Object payload)
        {
            // Fallback for payloads with no more specific overload; it only traces the type name.
            Trace.WriteLine("Upload Discovery Message Router unknown payload : " + payload.GetType().ToString());
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Visit(TestMessage payload)
        {
            UploadDiscoveryController.Instance.ProcessTestMessage(payload);
        }
    }

    /// <summary>
    /// Owns a single MessageThread. It serves the bus action queue and the socket event queue, and
    /// opens the UDP server, the same request/reply as network discovery (the library's discovery
    /// protocol), with retry on its timer.
    /// </summary>
    internal class UploadDiscoveryThread : ICommsTalker
    {
        /// <summary>
        /// Identifiers handed to MessageThread with each callback; the callbacks in this class
        /// ignore their id argument.
        /// </summary>
        private const Int32 ThreadQueueID = 0;
        private const Int32 TimerID = 1;
        private const Int32 SocketQueueID = 2;

        private UploadDiscoveryConfiguration configuration = null;
        private UploadDiscoveryMessageRouter router = null;
        /// <summary>
        /// Kept from Start until ThreadStart, which builds the controller's event listener from it
        /// on the discovery thread.
        /// </summary>
        private IMessageContextSwitch messageSwitch = null;

        private MessageThread thread = null;
        /// <summary>
        /// Created in ThreadStart and set back to null in ThreadStop; ProcessTimer does nothing
        /// while it is null.
        /// </summary>
        private UdpServer udpServer = null;

        private ThreadQueue<SocketMessage> socketQueue = new ThreadQueue<SocketMessage>("Upload discovery");
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        /// <summary>
        /// Back-off gate checked by ProcessTimer: a failed open sets it to 10 seconds and a lost
        /// connection sets it to 5.
        /// </summary>
        private TimePeriod connectionTimeout = new TimePeriod();

        //-----------------------------------------------------------------------------------------------------

        internal UploadDiscoveryThread(UploadDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new UploadDiscoveryMessageRouter();
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.messageSwitch = messageContextSwitch;

            this.thread = new MessageThread("Upload Discovery Interface");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            // Both queues and the 1000 ms timer are registered before thread.Start launches the
            // thread that waits on them.
            this.thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, 100);
            this.thread.AddEventCallback(this.socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, 100);
            this.thread.AddTimer(1000, TimerID, ProcessTimer, 100);
            this.thread.Start();
        }

        //-----------------------------------------------------------------------------------------------------

        internal void Stop()
        {
            if (this.thread != null)
            {
                // Does nothing if Start was never called, because the thread is only created
                // there.
                this.thread.Stop();
            }
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadStart()
        {
            // The controller's listener, talker and configuration are set before the server
            // exists, so a failure on the first open attempt already has somewhere to be reported.
            UploadDiscoveryController.Instance.EventListener = EventFactory.Listener(this.messageSwitch);
            UploadDiscoveryController.Instance.CommsTalker = this;
            UploadDiscoveryController.Instance.Initialise(configuration);

            this.udpServer = new UdpServer("Upload Discovery Server");
            // The adapter pushes the server's status and data events into socketQueue, which
            // ThreadSocketMessage drains on this thread.
            this.udpServer.DataProtocolHandler = new NetworkDiscoveryProtocolHandler();
            this.udpServer.CallerIF = new ClientSocketAdapter(this.socketQueue);

            // Open straight away instead of waiting for the first timer tick.
            ProcessTimer(0);
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadStop()
        {
            if (this.udpServer != null)
            {
                this.udpServer.Close();
                this.udpServer = null;
            }
        }

        //-----------------------------------------------------------------------------------------------------

        /// <summary>
        /// Opens the server while it is closed and the back-off has elapsed; a failed open waits 10
        /// seconds.
        /// </summary>
        private void ProcessTimer(int id)
        {
            // Example: after a failed open at time t, the ticks at t+1 through t+9 seconds skip,
            // and the first tick after the 10-second period has elapsed tries again. A server that
            // is open or null is left alone.
            if (this.udpServer != null && this.udpServer.State == BaseSocket.ConnectionState.Disconnected && this.connectionTimeout.HasElapsed)
            {
                try
                {
                    // Success is not reported here; it is reported only when the Connected status
                    // event reaches ThreadSocketMessage.
                    this.udpServer.Open(configuration.Port);
                }
                catch (Exception ex)
                {
                    connectionTimeout.InitialiseFromSeconds(10);
                    UploadDiscoveryController.Instance.ProcessConnectionFailure(ex.Message);
                }
            }
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadSocketMessage(int id)
        {
            // Drains the queue until Dequeue returns null, so one signal can cover several queued
            // events.
            SocketMessage message = this.socketQueue.Dequeue();

            while (message != null)
            {
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage status = message as StatusSocketMessage;

                    status.UpdateSocketState();

                    if (status.Type == StatusSocketMessage.SocketStatusType.Connected)
                    {
                        UploadDiscoveryController.Instance.ProcessConnectionInfo("Connected");
                    }
                    else
                    {
                        // A lost server is closed and reopened by the timer after 5 seconds.
                        UploadDiscoveryController.Instance.ProcessConnectionFailure(status.Type + " : " + status.Reason);
                        // udpServer is closed but not set to null, so ProcessTimer can reopen the
                        // same object once the back-off ends.
                        this.udpServer.Close();
                        this.connectionTimeout.InitialiseFromSeconds(5);
                    }
                }
                else if (message is DataReceivedSocketMessage)
                {
                    UploadDiscoveryController.Instance.ProcessReceived((message as DataReceivedSocketMessage).ReceivedData);
                }

                message = this.socketQueue.Dequeue();
            }
        }

        //-----------------------------------------------------------------------------------------------------

        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                // The dynamic call picks the router's Visit overload at run time. Any binding or
                // handler exception is traced, and the loop goes on to the next message, so one
                // bad message does not stop the queue.
                try
                {
                    ((dynamic)router).Visit((dynamic)message.Payload);
                }
                catch (System.Exception ex)
                {
                    Trace.WriteLine("Upload discovery error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        //-----------------------------------------------------------------------------------------------------

        public void Enqueue(GenericMessage item)
        {
            // Only the queue is touched here; the message is routed later on the discovery thread.
            actionQueue.Enqueue(item);
        }

        //-----------------------------------------------------------------------------------------------------

        /// <summary>
        /// Each reply uses its own short-lived UdpClient, with broadcast on for the subnet broadcast
        /// target. Send failures are only traced.
        /// </summary>
        public void Send(NetworkDiscoveryResponseMessage message, IPEndPoint endPoint)
        {
            try
            {
                // The reply bytes are built by the same protocol handler class that the server
                // uses for incoming datagrams.
                Byte[] response = NetworkDiscoveryProtocolHandler.ResponsePacket(message);

                // The client is disposed after each send, so no socket stays open between replies.
                using (UdpClient sender = new UdpClient())
                {
                    sender.EnableBroadcast = true;
                    sender.Send(response, response.Length, endPoint);
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception's message is traced, and the caller is given no sign of the
                // failure.
                Trace.WriteLine(ex.Message);
            }
        }

        //-----------------------------------------------------------------------------------------------------
    }

    /// <summary>
    /// Lets the controller send replies without depending on the thread type.
    /// </summary>
    internal interface ICommsTalker
    {
        /// <summary>
        /// Implemented by UploadDiscoveryThread, which ThreadStart hands to the controller as its
        /// CommsTalker.
        /// </summary>
        void Send(NetworkDiscoveryResponseMessage message, IPEndPoint endpoint);
    }
}
