/*
 * Adapts the base server connection for status clients. A closed connection is reported to
 * StatusController. Received data is dispatched with dynamic binding to a Process overload chosen
 * by its runtime type.
 */
namespace Lorrator.StatusProcessor.MessageBusIF
{
    using Lorrator.MODTCPLibrary.Network;
    using Lorrator.StatusProcessor.Control;
    using System.Net;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    internal class ServerClientConnection : BaseServerClientConnection
    {
        public ServerClientConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue, TP.Library.ProtocolHandlers.DataProtocolHandler dataProtocolHandler)
            : base(socket, serverQueue, dataProtocolHandler)
        {
        }

        protected override void NewClient()
        {
        }

        protected override void ConnectionClosed(EndPoint remoteEndPoint)
        {
            StatusController.Instance.ConnectionClosed(remoteEndPoint);
        }

        protected override void ProcessData(object receivedData)
        {
            Process((dynamic)receivedData);
        }

        /// <summary>
        /// This is the only Process overload, so every received message ends in FailConnection with
        /// its type name as the reason.
        /// </summary>
        internal void Process(object obj)
        {
            FailConnection("Unknown message", obj.GetType().ToString());
        }
    }
}
