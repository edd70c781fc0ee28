/*
 * Wraps one accepted ServerSocket as a client connection with its own Guid and remote endpoint.
 * Subclasses specialise it through the NewClient, ProcessData and ConnectionClosed hooks. The
 * constructor links the socket back to this object through UserData, installs the protocol handler
 * and a ServerSocketAdapter over the server queue, and then starts processing. An exception from
 * ProcessData, or a send-failed, receive-failed or remote-closed status, goes to FailConnection,
 * which traces and closes. Close moves the state to Failed; after that, received data is ignored
 * and later closes do nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using TP.Library.ProtocolHandlers;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.MODTCPLibrary.Network
{
   public class BaseServerClientConnection
   {
      /// <summary>
      /// Failed is the final state set by Close, and HasFailed tests for it.
      /// </summary>
      protected enum ClientConnectionState
      {
         Idle,
         Running,
         Failed
      }

      const String receiveFailed = "Received failed";
      protected const String InvalidReceived = "Invalid received";
      protected const String UnknownMessage = "Unknown message";

      const String sendFailed = "Send failed";
      const String remoteEndpointClosed = "Remote end pint closed";

      ServerSocket socket;

      public Guid Identifier { get; private set; }
      public EndPoint Remote { get; private set; }
      protected ClientConnectionState CurrentSocketState { get; private set; }

      public BaseServerClientConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue, DataProtocolHandler dataProtocolHandler)
      {
         CurrentSocketState = ClientConnectionState.Idle;
         // NewClient runs before Identifier, Remote and the socket field are set, so an override
         // cannot rely on them.
         NewClient();
         Identifier = Guid.NewGuid();
         // Remote is captured once here, and this is the value that Close later passes to
         // ConnectionClosed.
         Remote = socket.Socket.RemoteEndPoint;
         this.socket = socket;
         socket.UserData = this;
         socket.DataProtocolHandler = dataProtocolHandler;
         socket.CallerIF = new ServerSocketAdapter(serverQueue);
         // Processing starts last, after UserData, the handler and the adapter are in place.
         socket.StartProcessing();
      }

      /// <summary>
      /// Subclass hook that runs first in the constructor; empty by default.
      /// </summary>
      virtual protected void NewClient()
      { }

      /// <summary>
      /// Logs the reason and closes; a connection that has already failed is not closed again.
      /// </summary>
      void FailConnection(String reason)
      {
         System.Diagnostics.Trace.WriteLine("Connection failed : " + reason);
         Close();
      }

      protected void FailConnection(String reason, String failure)
      {
         // Joins both parts; ("Send failed", "timeout") traces "Connection failed : Send failed.
         // timeout.".
         FailConnection(String.Format("{0}. {1}.", reason, failure));
      }

      public void Close()
      {
         // Makes Close idempotent: a second call neither repeats ConnectionClosed nor closes the
         // socket again.
         if (HasFailed)
         {
            return;
         }
         // The hook runs before the socket closes and before the state changes, so HasFailed is
         // still false inside it.
         ConnectionClosed(Remote);
         socket.Close();
         CurrentSocketState = ClientConnectionState.Failed;
      }

      virtual protected void ConnectionClosed(EndPoint remoteEndPoint)
      {}

      /// <summary>
      /// Entry point for incoming data; data is ignored once the connection has failed.
      /// </summary>
      public void ProcessReceivedData(Object receivedData)
      {
         if (!HasFailed)
         {
            try
            {
               ProcessData(receivedData);
            }
            catch(Exception ex)
            {
               // An exception from a subclass's ProcessData closes the connection instead of
               // reaching the caller.
               FailConnection(receiveFailed, ex.Message);
            }
         }
      }

      virtual protected void ProcessData(Object receivedData)
      {}

      public void ProcessStatus(
         StatusSocketMessage.SocketStatusType status, String reason)
      {
         // Other status values fall through the switch with no effect.
         switch (status)
         {
            // send failed
            case StatusSocketMessage.SocketStatusType.SendFailed:
               FailConnection(sendFailed, reason);
               break;

            // receive exception
            case StatusSocketMessage.SocketStatusType.ReceiveFailed:
               FailConnection(receiveFailed, reason);
               break;

            // remote endpoint closed
            case StatusSocketMessage.SocketStatusType.RemoteEndPointClosed:
               // No detail string applies here, so the single-argument overload is used.
               FailConnection(remoteEndpointClosed);
               break;
         }
      }

      public bool HasFailed
      {
         get
         {
            return CurrentSocketState == ClientConnectionState.Failed;
         }
      }

      /// <summary>
      /// Null payloads are ignored and others go straight to the socket; the method is virtual so
      /// subclasses can change how they send.
      /// </summary>
      public virtual void Send(Object payload)
      {
         if (payload != null)
         {
            socket.Send(payload);
         }
      }
   }
}
