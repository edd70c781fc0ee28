/*
 * LPMessageBusSolder is the bus-facing package and hands every bus message to one LPThread.
 * LPThread runs a single MessageThread serving three sources. Bus messages queued in actionQueue
 * are dispatched by runtime payload type to LPMessageRouter, which calls the controller singleton.
 * Socket status and data events arrive through socketQueue from a TCP client, and a periodic timer
 * retries the connection while it is down. An optional FileSystemWatcher feeds request files to
 * the controller from its own thread. Start builds the queues and registrations; ThreadStart, on
 * the message thread, then wires the controller's listeners and creates the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using TP.Library.Helpers;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using TP.Library.ProtocolHandlers;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using System.Threading;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCP.LPProcessor.Controller;
using Lorrator.MODTCPLibrary.Interfaces;
using Lorrator.MODTCPLibrary.Factories;
using System.IO;
using Microsoft.CSharp;
using Lorrator.Library.Factories;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.MODTCPLibrary.DataEntites.Messages.LP;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.Library.DataEntities.Messages.Test;

namespace Lorrator.MODTCP.LPProcessor.MessageBusIF
{
    public class LPMessageBusSolder : IMessagePackage
    {
        private LPThread thread;

        public LPMessageBusSolder(DataServiceConfiguration configuration)
        {
            thread = new LPThread(configuration);
        }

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

        public int StopPriority => 0;
    }

    /// <summary>
    /// Each overload is picked at run time by the dynamic call in ThreadProcessMessage. A payload
    /// type with no matching overload lands on Visit(object), which only traces its type name.
    /// </summary>
    internal class LPMessageRouter
    {
        internal void Visit(object payload)
        {
            System.Diagnostics.Trace.WriteLine("LP Message Router unknown payload : " + payload.GetType().ToString());
        }

        internal void Visit(TestMessage payload)
        {
            LPController.Instance.ProcessTestMessage(payload);
        }

        internal void Visit(MODBusResponse payload)
        {
            LPController.Instance.ProcessRegisters(payload);
        }

        internal void Visit(MODTCPConnectedMessage payload)
        {
            LPController.Instance.ProcessMODTCPConnectedMessage(payload);
        }

        internal void Visit(MODTCPDisconnectedMessage payload)
        {
            LPController.Instance.ProcessMODTCPDisconnectedMessage(payload);
        }
    }

    internal class LPThread : ICommsListener
    {
        /// <summary>
        /// These IDs tag each registration on the MessageThread and are passed back to the handler
        /// as id; the handlers here do not read it.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int TimerID = 1;
        private const int SocketQueueID = 2;
		/// <summary>
		/// Text files act only as triggers; the request itself is read from the .xml file with the
		/// same base name.
		/// </summary>
		private const string ScanExtension = "*.txt";
		/// <summary>
		/// Interval for the TryReconnecting timer; whether a tick actually connects is gated by
		/// connectionTimeout.
		/// </summary>
		private const int ReconnectTimeout = 1000;

        private IMessageContextSwitch messageSwitch;
        private DataServiceConfiguration configuration;
        private LPMessageRouter router;
        private MessageThread thread;
		private FileSystemWatcher folderWatcher;
		private object scanLock = new object();
        private TcpClientSocket clientSocket;
        private ThreadQueue<SocketMessage> socketQueue;
		private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
		/// <summary>
		/// Backoff gate for reconnects: it is set to 10 seconds after Connect throws and 5 seconds
		/// after a status leaves the socket disconnected.
		/// </summary>
		private TimePeriod connectionTimeout = new TimePeriod();

        internal LPThread(DataServiceConfiguration configuration)
        {
            this.configuration = configuration;
            router = new LPMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            messageSwitch = messageContextSwitch;
            thread = new MessageThread("LP Data Service Interface");
            thread.StartDelegate = ThreadStart;
            thread.StopDelegate = ThreadStop;
            thread.AddEventCallback(actionQueue.DataAvailableEvent, ThreadQueueID, ThreadProcessMessage, 100);
            thread.AddTimer(ReconnectTimeout, TimerID, TryReconnecting, 100);

            // Created here, before the thread starts, because ThreadStart hands this queue to the
            // socket adapter.
            socketQueue = new ThreadQueue<SocketMessage>("LP Data Service Interface");
            thread.AddEventCallback(socketQueue.DataAvailableEvent, SocketQueueID, ThreadSocketMessage, 100);

			// Folder scanning is optional. If the watcher cannot be created, for example because
			// the folder is missing, it stays null and the rest of the service still starts.
			if (!string.IsNullOrEmpty(configuration.FolderScan))
			{
				try
				{
					folderWatcher = new FileSystemWatcher(configuration.FolderScan, ScanExtension);
					folderWatcher.NotifyFilter = NotifyFilters.CreationTime | NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.Security;
					folderWatcher.EnableRaisingEvents = true;
					folderWatcher.Created += OnCreated;
				}
				catch
				{
					folderWatcher = null;
				}
			}

			thread.Start();
        }

        internal void Stop()
        {
            thread.Stop();
        }

        private void ThreadStart()
        {
            // Wiring runs before the socket is built and the first connect is tried, so connection
            // events always find the listeners set. Initialise comes last, so the controller's
            // configuration stays null until then.
            LPController.Instance.EventListener = EventFactory.Listener(messageSwitch);
            LPController.Instance.CommsListener = this;
            LPController.Instance.MODTCPListener = MODTCPFactory.Listener(messageSwitch);

            // Create Socket for TCP/IP
            clientSocket = new TcpClientSocket();
            clientSocket.DataProtocolHandler = new ASCIILengthPrefixXMLProtocolHandler(4);
            // Socket events go through the adapter into socketQueue, whose DataAvailableEvent
            // drives ThreadSocketMessage on the message thread.
            clientSocket.CallerIF = new ClientSocketAdapter(socketQueue);

            // Tries the first connection at once instead of waiting for the first timer tick.
            TryReconnecting(2);

            LPController.Instance.Initialise(configuration);
        }

        private void ThreadStop()
        {
			// The handler is detached before disposal so no new scan starts during shutdown.
			if (folderWatcher != null)
			{
				folderWatcher.Created -= OnCreated;
				folderWatcher.Dispose();
				folderWatcher = null;
			}

            if (clientSocket != null)
            {
                // Close socket
                try
                {
                    // Closes only a connected socket and swallows any close error, so shutdown
                    // still reaches the controller's Stop.
                    if (clientSocket.State == BaseSocket.ConnectionState.Connected)
                    {
                        clientSocket.Close();
                    }
                }
                catch { }
                clientSocket = null;
            }

			LPController.Instance.Stop();
        }

		/// <summary>
		/// Runs on a FileSystemWatcher thread, not the message thread. Any new .txt file starts a
		/// rescan of every .txt file in the folder; scans run one at a time, so each request is
		/// read once.
		/// </summary>
		private void OnCreated(object sender, FileSystemEventArgs arg)
		{
			lock (scanLock)
			{
				// Every .txt file is processed, not just the new one. For example, job1.txt leads
				// to reading FolderScan\job1.xml. The .xml is deleted even if reading it fails,
				// and the .txt is deleted even when no .xml exists. Requests sent from here reach
				// the MODTCP listener on the watcher thread, not the message thread.
				string[] filenames = Directory.GetFiles(configuration.FolderScan, ScanExtension);
				foreach (string filename in filenames)
				{
					string name = string.Format("{0}\\{1}.xml", configuration.FolderScan, Path.GetFileNameWithoutExtension(filename));
					if (File.Exists(name))
					{
						try
						{
							MODBusRequest request = (MODBusRequest)XmlHelper.Read(name, typeof(MODBusRequest));
							LPController.Instance.ProcessReceived(request);
						}
						catch
						{
						}
						try
						{
							File.Delete(name);
						}
						catch
						{
						}
					}
					try
					{
						File.Delete(filename);
					}
					catch
					{
					}
				}
			}
		}

		private void TryReconnecting(int id)
		{
			TryConnecting();
		}

		private void TryConnecting()
		{
			// Does nothing until ThreadStart has created the socket. It connects only while the
			// socket is disconnected and the backoff has elapsed.
			if (clientSocket != null && connectionTimeout != null)
			{
				if (clientSocket.State == BaseSocket.ConnectionState.Disconnected)
				{
					if (connectionTimeout.HasElapsed)
					{
						// Issue new connection request
						try
						{
							clientSocket.Connect(configuration.IPAddress, configuration.Port);
						}
						catch (Exception)
						{
							// A Connect that throws pushes the next attempt 10 seconds out;
							// failures reported later arrive as status messages instead.
							connectionTimeout.InitialiseFromSeconds(10);
						}
					}
				}
			}
		}

		private void ThreadSocketMessage(int id)
        {
			// Drains the queue until Dequeue returns null, so one signal handles any backlog.
			SocketMessage message = socketQueue.Dequeue();
			while (message != null)
			{
				if (message is StatusSocketMessage)
				{
					StatusSocketMessage statusMessage = message as StatusSocketMessage;

					statusMessage.UpdateSocketState();

					// Connect failures become warnings. Send and receive failures become errors
					// and close the socket. A remote close is reported as info and also closes the
					// socket. Other status types produce no message.
					string note = null;
					switch (statusMessage.Type)
					{
						case StatusSocketMessage.SocketStatusType.Connected:
							note = "Connected";
							LPController.Instance.ProcessConnectionInfo(note);
							break;
						case StatusSocketMessage.SocketStatusType.AddressResolutionFailed:
							note = "Address resolution failed : " + statusMessage.Reason;
							LPController.Instance.ProcessConnectionWarning(note);
							break;
						case StatusSocketMessage.SocketStatusType.ConnectFailed:
							note = "Connect failed : " + statusMessage.Reason;
							LPController.Instance.ProcessConnectionWarning(note);
							break;

						case StatusSocketMessage.SocketStatusType.ReceiveFailed:
							note = "Receive failed : " + statusMessage.Reason;
							LPController.Instance.ProcessConnectionFailure(note);
							// Remote connection unavailable - close and allow reconnection
							clientSocket.Close();
							LPController.Instance.ProcessConnectionClosed();
							break;
						case StatusSocketMessage.SocketStatusType.SendFailed:
							note = "Send failed : " + statusMessage.Reason;
							LPController.Instance.ProcessConnectionFailure(note);
							// Remote connection unavailable - close and allow reconnection
							clientSocket.Close();
							LPController.Instance.ProcessConnectionClosed();
							break;
						case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
							note = "Remote end point closed";
							LPController.Instance.ProcessConnectionInfo(note);
							// Remote connection unavailable - close and allow reconnection
							clientSocket.Close();
							LPController.Instance.ProcessConnectionClosed();
							break;
					}
					// Any status that leaves the socket disconnected sets a 5-second backoff,
					// overriding a pending 10-second one. Timer ticks before it elapses do
					// nothing; the first tick after it reconnects.
					if (((TcpClientSocket)statusMessage.Socket).State == BaseSocket.ConnectionState.Disconnected)
					{
						// Schedule reconnection in 5 seconds
						connectionTimeout.InitialiseFromSeconds(5);
					}
				}
				else if (message is DataReceivedSocketMessage)
				{
					DataReceivedSocketMessage data = message as DataReceivedSocketMessage;

					// The handler delivers the XML text; it is read as the request the controller
					// acts on, and text that is no MODBusRequest goes on as it is (and is ignored).
					object received = data.ReceivedData;
					try
					{
						received = XmlHelper.FromString(received as string, typeof(MODBusRequest));
					}
					catch
					{
					}
					LPController.Instance.ProcessReceived(received);
				}
				message = socketQueue.Dequeue();
			}
		}

        /// <summary>
        /// Drains actionQueue completely; an exception while routing one message is traced and the
        /// loop moves on to the next.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = actionQueue.Dequeue();

            while (message != null)
            {
                try
                {
                    // The dynamic cast makes overload resolution use the payload's runtime type
                    // rather than object.
                    router.Visit((dynamic)message.Payload);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Hardware Thread error routing message : " + e.Message);
                }

                message = actionQueue.Dequeue();
            }
        }

		/// <summary>
		/// Implements ICommsListener by passing straight to the same controller entry point used
		/// for socket and folder requests.
		/// </summary>
		public void Receive(object message)
		{
			LPController.Instance.ProcessReceived(message);
		}

        /// <summary>
        /// Called by LPMessageBusSolder.ProcessMessage. The queue exists from construction, so
        /// items enqueued before Start wait until the thread runs.
        /// </summary>
        public void Enqueue(GenericMessage item)
        {
            actionQueue.Enqueue(item);
        }
    }
}
