/*
 * Wraps one TCP client socket together with the device details it serves. The constructor builds
 * the socket, hooks it to the shared socket message queue through an adapter and stores itself as
 * the socket's user data. Connect then picks the frame handler for the device's protocol and opens
 * the connection. Send acts only while the socket is in the Connected state, and Disconnect closes
 * the socket only in that state.
 */
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.Library.Simulator.ProtocolHandlers;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class FullConnectionInfo
    {
        public TcpClientSocket Client { get; private set; }
        public NetworkDeviceInfo DeviceInfo { get; private set; }

        public FullConnectionInfo(ConnectionInfo info, object userData, ThreadQueue<SocketMessage> socketQueue)
        {
            Client = new TcpClientSocket();
            Client.CallerIF = new ClientSocketAdapter(socketQueue);
            DeviceInfo = new NetworkDeviceInfo { Connection = info, UserData = userData };
            // The socket carries this object back in its user data, so code handling a socket
            // event can reach the device info from the socket alone.
            Client.UserData = this;
        }

        public void Connect()
        {
            // A fresh handler is made on every Connect, so no partial-frame state carries over
            // from an earlier connection; RTU and any protocol without its own case both get the
            // RTU handler.
            switch (DeviceInfo.Connection.Protocol)
            {
                case DeviceProtocol.ProtocolType.MODBus:
                    Client.DataProtocolHandler = new MODBusDataProtocolHandler();
                    break;
                case DeviceProtocol.ProtocolType.Simulator:
                    Client.DataProtocolHandler = new SimulatorProtocolHandler();
                    break;
                case DeviceProtocol.ProtocolType.RTU:
                default:
                    Client.DataProtocolHandler = new MODRTUDataProtocolHandler();
                    break;
            }
            Client.Connect(DeviceInfo.Connection.Address, DeviceProtocol.Port(DeviceInfo.Connection.Protocol));
        }

        /// <summary>
        /// Only the Disconnected state counts as disconnected; a socket that is still connecting
        /// is not.
        /// </summary>
        public bool Disconnected { get { return Client.State == BaseSocket.ConnectionState.Disconnected; } }

        /// <summary>
        /// A request given while the socket is not Connected, including while it is still
        /// connecting, is neither sent nor kept; the caller learns this only from the false result.
        /// </summary>
        public bool Send(MODBusRequest data)
        {
            bool result = false;
            if (Client.State == BaseSocket.ConnectionState.Connected)
            {
                Client.Send(data);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Close runs only on a connected socket, while Disconnect runs every time; the result says
        /// whether the socket was connected.
        /// </summary>
        public bool Disconnect()
        {
            bool result = false;
            if (Client.State == BaseSocket.ConnectionState.Connected)
            {
                Client.Close();
                result = true;
            }
            Client.Disconnect();
            return result;
        }

        public void Close()
        {
            Client.Close();
        }
    }
}
