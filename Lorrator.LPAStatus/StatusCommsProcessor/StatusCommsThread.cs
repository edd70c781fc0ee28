/*
 * Runs the status service connection on one message thread: discovery results, socket events and a
 * 250 ms timer are all funnelled into that thread and handed to the StatusCommsController
 * singleton. A discovered server is queued as a ConnectToStatusService action, which the
 * controller routes back to Connect, where a TCP client is built whose socket events flow into
 * socketQueue. Socket status messages become info, warning or failure reports, after which the
 * socket's state decides between Connected and a full Disconnect; received data goes to the
 * controller as payloads. Start must be called before Stop or Connect, and the controller is wired
 * up only once ThreadStart runs.
 */
namespace Lorrator.LPAStatus.StatusCommsProcessor
{
	using System;
	using System.Net;
	using Lorrator.Library.Discovery.Protocols;
	using Lorrator.Library.ViewModel;
	using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
	using Lorrator.LPAStatus.DataModel;
	using Lorrator.LPAStatus.StatusCommsProcessor.Controller;
	using Lorrator.LPAStatus.StatusCommsProcessor.Interfaces;
	using Lorrator.LPAStatus.StatusCommsProcessor.Messages;
	using Lorrator.LPAStatus.ViewModel;
	using Lorrator.StatusLibrary.DataEntities;
	using Lorrator.StatusLibrary.Protocols;
	using TP.Library.Sockets;
	using TP.Library.Sockets.Connection;
	using TP.Library.Threading;
	using TP.Library.Threading.Sockets;

	public class StatusCommsThread: IStatusTalker, IStatusCommsTalker
    {
        /// <summary>
        /// Inbox filled by DiscoveredServer and drained on the message thread by
        /// ThreadProcessMessage.
        /// </summary>
        private ThreadQueue<object> actionQueue = new ThreadQueue<object>();

        /// <summary>
        /// IDs that tag each event source registered with the message thread; the callbacks here
        /// ignore the id they receive.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int TimerID = 1;
        private const int SocketQueueID = 2;

        /// <summary>
        /// Current connection; replaced on every Connect and closed by the Close calls, but never
        /// set back to null.
        /// </summary>
        private TcpClientSocket statusClient;
        private MessageThread thread;
        private ThreadQueue<SocketMessage> socketQueue;

        /// <summary>
        /// Wires every event source to the thread before starting it; socketQueue is created here,
        /// so Connect depends on Start having run.
        /// </summary>
        internal void Start()
        {
            thread = new MessageThread("Status Interface");
            thread.StartDelegate = ThreadStart;
            thread.StopDelegate = ThreadStop;
            thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage);
            thread.AddTimer(250, TimerID, ThreadTimer);

            socketQueue = new ThreadQueue<SocketMessage>("Status Interface");
            thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage);

            thread.Start();
        }

        internal void Stop()
        {
            thread.Stop();
        }

        /// <summary>
        /// Runs on the message thread: creates the controller and injects this object as its comms
        /// talker and the discovery thread as its discovery talker, which requires
        /// DataModelLocator.CreateInstance to have run. The view model becomes the connection
        /// listener only when the global locator is a StatusViewModelLocator and its view model
        /// implements IConnectionListener; otherwise connection changes reach no listener.
        /// </summary>
        private void ThreadStart()
        {
            StatusCommsController.CreateInstance();


            StatusCommsController.Instance.CommsTalker = this;
            StatusCommsController.Instance.DiscoveryTalker = DataModelLocator.ServiceDiscoveryDataModel.ServiceDiscoveryThread;

            object viewModelLocator = ViewModelLocator.Instance;
            if (viewModelLocator is StatusViewModelLocator)
            {
                object statusViewModel = ((StatusViewModelLocator)viewModelLocator).StatusViewModel;
                if (statusViewModel is IConnectionListener)
                {
                    StatusCommsController.Instance.ConnectionListener = statusViewModel as IConnectionListener;
                }
            }

            //finally intialise the controller
            StatusCommsController.Instance.Initialise();
        }

        /// <summary>
        /// Closes any open client, ignoring errors from the close, then stops the controller.
        /// </summary>
        private void ThreadStop()
        {

            if (statusClient != null)
            {
                try
                {
                    statusClient.Close();
                }
                catch
                { }
            }
            StatusCommsController.Instance.Stop();
        }

        private void ThreadTimer(int id)
        {
            StatusCommsController.Instance.ProcessTimer();
        }

        /// <summary>
        /// Drains the socket queue until Dequeue returns null, so one signal can process several
        /// queued messages.
        /// </summary>
        private void ThreadSocketMessage(int id)
        {
            SocketMessage socketMessage = socketQueue.Dequeue();
            while (socketMessage != null)
            {
                if (socketMessage is StatusSocketMessage)
                {
                    StatusSocketMessage statusSocketMessage = socketMessage as StatusSocketMessage;

                    //besure to update the state of the socket
                    try
                    {
                        // Refreshes the socket's state before it is read below; a failure here is
                        // ignored so the message is still reported.
                        statusSocketMessage.UpdateSocketState();
                    }
                    catch (Exception)
                    { }

                    string message = null;

                    // Maps each status type to a text report; e.g. ConnectFailed with reason R
                    // reports "Connect failed : R" as a warning. Connect, receive and send
                    // failures and a remote close also close the client, and the last three tell
                    // the controller the connection is closed.
                    switch (statusSocketMessage.Type)
                    {
                        case StatusSocketMessage.SocketStatusType.Connected:
                            message = "Connected";

                            StatusCommsController.Instance.ProcessConnectionInfo(message);
                            break;
                        case StatusSocketMessage.SocketStatusType.AddressResolutionFailed:
                            message = "Address resolution failed : " + statusSocketMessage.Reason;

                            StatusCommsController.Instance.ProcessConnectionWarning(message);
                            break;

                        case StatusSocketMessage.SocketStatusType.ConnectFailed:
                            message = "Connect failed : " + statusSocketMessage.Reason;

                            StatusCommsController.Instance.ProcessConnectionWarning(message);

                            //stop trying to connect
                            statusClient.Close();
                            break;

                        case StatusSocketMessage.SocketStatusType.ReceiveFailed:
                            message = "Receive failed : " + statusSocketMessage.Reason;

                            StatusCommsController.Instance.ProcessConnectionFailure(message);

                            //no point in trying to send on this socket again
                            statusClient.Close();
                            StatusCommsController.Instance.ProcessConnectionClosed();
                            break;

                        case StatusSocketMessage.SocketStatusType.SendFailed:
                            message = "Send failed : " + statusSocketMessage.Reason;

                            StatusCommsController.Instance.ProcessConnectionFailure(message);

                            //no point in trying to send on this socket again
                            statusClient.Close();
                            StatusCommsController.Instance.ProcessConnectionClosed();
                            break;

                        case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
                            message = "Remote end point closed";

                            StatusCommsController.Instance.ProcessConnectionInfo(message);

                            //close our connection
                            statusClient.Close();
                            StatusCommsController.Instance.ProcessConnectionClosed();
                            break;

                        default:
                            break;
                    }

                    // Whatever the message type, the socket's state then decides the outcome: only
                    // Connected notifies the controller of a connection, and every other state
                    // runs Disconnect.
                    BaseSocket.ConnectionState state = statusSocketMessage.Socket.State;
                    switch (state)
                    {
                        case BaseSocket.ConnectionState.Disconnected:
                            Disconnect();
                            break;

                        case BaseSocket.ConnectionState.Connected:
                            StatusCommsController.Instance.Connected();
                            break;

                        default:
                            Disconnect();
                            break;

                    }
                }
                else if (socketMessage is DataReceivedSocketMessage)
                {
                    DataReceivedSocketMessage dataReceivedMessage = socketMessage as DataReceivedSocketMessage;

                    // Decoded data goes straight to the controller, which dispatches on its
                    // runtime type.
                    StatusCommsController.Instance.ProcessReceived(dataReceivedMessage.ReceivedData);
                }

                socketMessage = socketQueue.Dequeue();
            }
        }

        /// <summary>
        /// Drains every queued action in order; each payload, such as ConnectToStatusService, is
        /// dispatched by the controller on this thread.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            object payload = actionQueue.Dequeue();
            while (payload != null)
            {
                StatusCommsController.Instance.ProcessReceived(payload);

                payload = actionQueue.Dequeue();
            }
        }


        /// <summary>
        /// Turns the discovery response into an endpoint and queues the connect request, so the
        /// connection itself is made on the message thread rather than on the caller's.
        /// </summary>
        void IStatusTalker.DiscoveredServer(NetworkDiscoveryResponseMessage payload)
        {
            IPEndPoint statusService = NetworkDiscoveryResponseHelper.Server(payload);
            actionQueue.Enqueue(new ConnectToStatusService { StatusService = statusService });
        }

        /// <summary>
        /// Closes the client first, then has the controller report disconnected to the listener and
        /// lost comms to the discovery talker.
        /// </summary>
        private void Disconnect()
        {
            CloseStatusConnection();
            StatusCommsController.Instance.Disconnected();
        }

        private void CloseStatusConnection()
        {
            if (statusClient != null)
            {
                try
                {
                    statusClient.Close();
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// Reached from the controller on the message thread. Any previous client is closed first,
        /// then a new client is built whose events go into socketQueue through the adapter and
        /// whose incoming data is handled by StatusProtocolHandler.
        /// </summary>
        void IStatusCommsTalker.Connect(IPEndPoint endPoint)
        {
            CloseStatusConnection();

            statusClient = new TcpClientSocket();
            statusClient.CallerIF = new ClientSocketAdapter(socketQueue);
            statusClient.DataProtocolHandler = new StatusProtocolHandler();
            statusClient.UserData = this;

            statusClient.Connect(endPoint);
        }
    }
}
