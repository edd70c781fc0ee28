/*
 * Answers device discovery probes for the simulator. Start builds a MessageThread with a
 * one-second timer and a callback on the socket queue. ThreadStart then runs on that thread to set
 * up the controller and the UdpServer, whose socket events the adapter pushes into socketQueue.
 * ThreadSocketMessage hands each request to the controller, which replies through
 * ICommsTalker.Send on the same thread. On a socket failure the socket is closed and a back-off is
 * set, and the timer reopens it once the back-off has run out.
 */
using Lorrator.Library.Discovery.Protocols;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Controller;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Interfaces;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages;
using System;
using System.Diagnostics;
using System.Text;
using TP.Library.Helpers;
using TP.Library.Sockets;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.LPASimulator.DeviceDiscoveryProcessor
{
    /// <summary>
    /// Runs discovery on one MessageThread: a UDP socket on the listen port, opened with retry by
    /// the timer, whose probes the controller answers on the same thread.
    /// </summary>
    public class DeviceDiscoveryThread : ICommsTalker
    {
        /// <summary>
        /// The IDs tag the timer and the queue callback on the MessageThread; the callbacks here
        /// ignore them.
        /// </summary>
        private const int TimerID = 1;
        private const int SocketQueueID = 2;
        /// <summary>
        /// Reopening is only checked on each tick, so a back-off ends at the first tick after it
        /// runs out. For example, a 5 second wait reopens after 5 to 6 seconds.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 1000;

        private DeviceDiscoveryConfiguration configuration;
        private MessageThread thread;
        private UdpServer udpServer;
        /// <summary>
        /// The socket adapter fills this queue and the message thread empties it.
        /// </summary>
        private ThreadQueue<SocketMessage> socketQueue = new ThreadQueue<SocketMessage>("Device hardware Interface");
        /// <summary>
        /// A fresh TimePeriod is taken as already elapsed, so the first open is tried at once.
        /// </summary>
        private TimePeriod connectionTimeout = new TimePeriod();

        /// <summary>
        /// Nothing is opened here; all setup waits for Start.
        /// </summary>
        internal DeviceDiscoveryThread(DeviceDiscoveryConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public void Start()
        {
            thread = new MessageThread("Device Discovery Interface");
            thread.StartDelegate = ThreadStart;
            thread.StopDelegate = ThreadStop;
            thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ProcessTimer, 100);
            thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, 100);
            thread.Start();
        }

        /// <summary>
        /// Does nothing if Start was never called.
        /// </summary>
        public void Stop()
        {
            if (thread != null)
            {
                thread.Stop();
            }
        }

        /// <summary>
        /// CommsTalker is set before the socket exists, so every request that reaches the
        /// controller has a way to reply.
        /// </summary>
        private void ThreadStart()
        {
            DeviceDiscoveryController.CreateInstance();
            DeviceDiscoveryController.Instance.CommsTalker = this;
            DeviceDiscoveryController.Instance.Initialise(configuration);

            udpServer = new UdpServer("Device Discovery Server");
            udpServer.DataProtocolHandler = new DeviceDiscoveryProtocolHandler();
            udpServer.CallerIF = new ClientSocketAdapter(socketQueue);
            // The first open is tried straight away instead of waiting for the first timer tick.
            TryConnecting();
        }

        private void ThreadStop()
        {
            // Setting the server to null afterwards also stops TryConnecting, which checks for
            // null, from reopening it.
            if (udpServer != null)
            {
                udpServer.Close();
                udpServer = null;
            }
        }

        private void ProcessTimer(int id)
        {
            TryConnecting();
        }

        private void TryConnecting()
        {
            // Opens only when the socket is down and the back-off has run out; a failed open waits
            // 10 seconds, a lost socket 5.
            if (udpServer != null && udpServer.State == BaseSocket.ConnectionState.Disconnected && connectionTimeout.HasElapsed)
            {
                try
                {
                    udpServer.Open(configuration.ListenPort);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Device discovery failed to open port " + configuration.ListenPort + ": " + ex.Message);
                    // A failed open sets a back-off before the next attempt.
                    connectionTimeout.InitialiseFromSeconds(10);
                }
            }
        }

        /// <summary>
        /// The reply goes to the message's Destination on the configured ReplyPort, as UTF-8 XML of
        /// the device list.
        /// </summary>
        void ICommsTalker.Send(DeviceDiscoveryResponseMessage message)
        {
            // Send errors are only traced; the next probe is answered anyway.
            try
            {
                udpServer.Send(new NetworkDiscoveryMessage()
                {
                    Content = Encoding.UTF8.GetBytes(XmlHelper.ToString(message.Devices)),
                    Destination = message.Destination,
                    Port = configuration.ReplyPort
                });
            }
            catch (Exception ex)
            {
                // This also catches the exception raised if the server has already been closed and
                // set to null.
                Trace.WriteLine(ex.Message);
            }
        }

        private void ThreadSocketMessage(int id)
        {
            // Drains the whole queue on each signal, since one event may stand for several queued
            // messages.
            SocketMessage message = socketQueue.Dequeue();
            while (message != null)
            {
                if (message is StatusSocketMessage)
                {
                    StatusSocketMessage socketMessage = message as StatusSocketMessage;
                    // UpdateSocketState runs for every status message, whichever type it is; only
                    // the failure types below also close the socket.
                    socketMessage.UpdateSocketState();
                    switch (socketMessage.Type)
                    {
                        case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                        case StatusSocketMessage.SocketStatusType.SendFailed:
                        case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                            Trace.WriteLine("Device discovery socket closed: " + socketMessage.Reason);
                            udpServer.Close();
                            connectionTimeout.InitialiseFromSeconds(5);
                            break;
                    }
                }
                else if (message is DataReceivedSocketMessage && (message as DataReceivedSocketMessage).ReceivedData is DeviceDiscoveryRequestMessage)
                {
                    DeviceDiscoveryController.Instance.ProcessRequest((message as DataReceivedSocketMessage).ReceivedData as DeviceDiscoveryRequestMessage);
                }
                message = socketQueue.Dequeue();
            }
        }
    }
}
