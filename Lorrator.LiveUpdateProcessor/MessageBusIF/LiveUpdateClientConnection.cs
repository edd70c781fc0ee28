namespace Lorrator.LiveUpdateProcessor.MessageBusIF
{
    using Lorrator.MODTCPLibrary.Network;
    using TP.Library.ProtocolHandlers;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// One live update client; the protocol is one-way, so anything received fails the connection.
    /// </summary>
    internal class LiveUpdateClientConnection : BaseServerClientConnection
    {
        public LiveUpdateClientConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue, DataProtocolHandler dataProtocolHandler)
            : base(socket, serverQueue, dataProtocolHandler)
        {
        }

        protected override void ProcessData(object receivedData)
        {
            FailConnection(UnknownMessage, receivedData.GetType().ToString());
        }
    }
}
