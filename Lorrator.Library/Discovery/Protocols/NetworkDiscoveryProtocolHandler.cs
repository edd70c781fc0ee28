/*
 * Implements the UDP discovery wire format on top of UdpProtocolHandler. ReceiveComplete reads a
 * NUL-terminated ASCII prefix from each datagram and turns the datagram into a typed message: the
 * request prefix gives a NetworkDiscoveryRequestMessage with an optional reply port, the response
 * prefix followed by XML gives a NetworkDiscoveryResponseMessage, and any other data gives a
 * NetworkDiscoveryInvalidRequestMessage. RequestPacket and ResponsePacket build the matching
 * outgoing bytes. Send sends a NetworkDiscoveryMessage to its destination, or broadcasts it when
 * there is none, turns a response message into packet bytes, and passes anything else straight to
 * the base class.
 */
using System;
using System.Linq;
using System.Text;
using TP.Library.ProtocolHandlers;
using System.Net;
using TP.Library.Sockets.Connectionless;
using TP.Library.Helpers;
using System.Net.Sockets;
using Lorrator.Library.Helpers;
using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.Library.Network;

namespace Lorrator.Library.Discovery.Protocols
{
    public class NetworkDiscoveryProtocolHandler : UdpProtocolHandler
    {
        /// <summary>
        /// Limited broadcast address, used by Send when a NetworkDiscoveryMessage has a null
        /// Destination.
        /// </summary>
        private IPAddress broadcast = IPAddress.Parse("255.255.255.255");

        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            // The base handler decides whether the datagram is complete; only then is
            // ReceivedData, as the base left it, replaced by a typed message, and the base's
            // result is returned unchanged.
            bool retValue = base.ReceiveComplete(bytesReceived, socket, callback, socketState);
            if (retValue)
            {
                DebugFileHelper.Write("NetworkDiscoveryProtocolHandler.ReceiveComplete - creating initial message.");
                if (ReceivedData is byte[])
                {
                    byte[] buffer = (byte[])ReceivedData;
                    // Any exception while decoding is swallowed, so a caller can still find the
                    // raw byte array in ReceivedData even when true is returned, for example when
                    // the XML at 564 fails.
                    try
                    {
                        // GetStringFromUDP moves index one past the NUL, so afterwards index
                        // points at the first byte of the body.
                        int index = 0;
                        string packetStart = GetStringFromUDP(buffer, ref index);
                        switch (packetStart)
                        {
                            case NetworkDiscoveryRequestMessage.PacketStart:    //  "Are you there LPA Server?":
                                ReceivedData = new NetworkDiscoveryRequestMessage() { RemoteEndPoint = RemoteEndPoint };
                                
                                ushort portNumber;
                                // Expected layout is the 25-character prefix, one NUL, then
                                // exactly five ASCII digits, as RequestPacket builds it: port 8080
                                // arrives as "08080" in a 31-byte datagram. Any other length, or
                                // digits that do not parse as a ushort (such as "70000"), leave
                                // AlternativeResponsePort null. ReceivedData has already been
                                // replaced, so the cast on the next line succeeds.
                                if(buffer.Length == packetStart.Length + 1 + 5 && ushort.TryParse( Encoding.ASCII.GetString( buffer, packetStart.Length + 1, 5 ), out portNumber ) )
                                {
                                    ((NetworkDiscoveryRequestMessage)ReceivedData).AlternativeResponsePort = portNumber;
                                }

                                break;
                            case NetworkDiscoveryResponseMessage.PacketStart:   // "I'm an LPA Server Host":
                                // The XML body is everything after the NUL: the prefix has 22
                                // characters, so the XML starts at index 23 and remLength is
                                // buffer.Length - 23. Without a NUL, index equals buffer.Length
                                // and remLength is 0.
                                int remLength = buffer.Length - index;
                                byte[] xmlData = new byte[remLength];

                                Array.Copy(buffer, index, xmlData, 0, remLength);

                                string xmlText = Encoding.ASCII.GetString(xmlData);
                                // A result of any other non-null type makes the cast throw, which
                                // the catch swallows, leaving the raw bytes in ReceivedData.
                                ReceivedData = (NetworkDiscoveryResponseMessage)XmlHelper.FromString(xmlText, typeof(NetworkDiscoveryResponseMessage));
                                break;
                            default:
                                // Received keeps the raw byte array, so the unrecognised content
                                // can still be inspected.
                                ReceivedData = new NetworkDiscoveryInvalidRequestMessage() { Received = ReceivedData };
                                break;
                        }
                    }
                    catch (Exception )
                    {
                    }
                }
                else
                {
                    // Data that the base did not deliver as a byte array is also wrapped as an
                    // invalid request.
                    ReceivedData = new NetworkDiscoveryInvalidRequestMessage() { Received = ReceivedData };
                }
            }

            return retValue;
        }

        /// <summary>
        /// Maps each byte to one char until a zero byte or the end of the buffer, and leaves index
        /// one past the NUL, or at buffer.Length when there is none: for "AB\0CD" it returns "AB"
        /// with index 3.
        /// </summary>
        private string GetStringFromUDP(byte[] buffer, ref int index)
        {
            StringBuilder builder = new StringBuilder();
            while (index < buffer.Length)
            {
                byte b = buffer[index++];
                if (b == 0) break;
                builder.Append((char)b);
            }

            return builder.ToString();
        }


        /// <summary>
        /// Both values are built on the first ResponsePacket call and reused by later calls.
        /// </summary>
        private static string computerName;
        private static byte[] packetStartBytes;
        public static byte[] ResponsePacket(NetworkDiscoveryResponseMessage message)
        {
            if (computerName == null)
            {
                computerName = Environment.MachineName;
            }

            // Overwrites any Server value the caller set, changing the message object that was
            // passed in.
            message.Server = computerName;

            if (packetStartBytes == null)
            {
                // The extra byte stays zero and acts as the NUL terminator that GetStringFromUDP
                // stops at: 22 characters give 23 bytes.
                packetStartBytes = new byte[NetworkDiscoveryResponseMessage.PacketStart.Length + 1];
                Array.Copy(Encoding.ASCII.GetBytes(NetworkDiscoveryResponseMessage.PacketStart), packetStartBytes, NetworkDiscoveryResponseMessage.PacketStart.Length);
            }

            // Encoding.ASCII turns any non-ASCII character in the XML into '?'.
            byte[] messageBuffer = Encoding.ASCII.GetBytes(XmlHelper.ToString(message));
            byte[] packetBytes = new byte[packetStartBytes.Length + messageBuffer.Length];

            Array.Copy(packetStartBytes, packetBytes, packetStartBytes.Length);
            Array.Copy(messageBuffer, 0, packetBytes, packetStartBytes.Length, messageBuffer.Length);

            return packetBytes;
        }

        /// <summary>
        /// Builds the request that ReceiveComplete decodes: the prefix, a NUL, then the port as
        /// five zero-padded digits, so 80 becomes "00080" and the packet is always 31 bytes.
        /// </summary>
        public static byte[] RequestPacket(ushort responsePort)
        {
            StringBuilder builder = new StringBuilder(NetworkDiscoveryRequestMessage.PacketStart);
            builder.Append("\0");
            builder.AppendFormat("{0:00000}", responsePort);

            string text = builder.ToString();

            return Encoding.ASCII.GetBytes(text);
        }

        public override void Send(object obj, IProtocolHandlerSend socket, AsyncCallback callback, object socketState)
        {
            // Content is sent as it stands, for example bytes from RequestPacket; this branch only
            // supplies the endpoint.
            if (obj is NetworkDiscoveryMessage)
            {
                NetworkDiscoveryMessage message = (NetworkDiscoveryMessage)obj;

                IPAddress destination;
                if (message.Destination == null)
                {
                    destination = broadcast;
                }
                else
                {
                    destination = message.Destination;
                }

                // The caller's socketState travels inside ConnectionLessInfo, so the base receives
                // info, not socketState, as its state argument.
                ConnectionLessInfo info = new ConnectionLessInfo()
                {
                    EndPoint = new IPEndPoint(destination, message.Port),
                    SocketState = socketState
                };

                base.Send(message.Content, socket, callback, info);
            }
            else if (obj is NetworkDiscoveryResponseMessage)
            {
                // Sent as a response packet, with message.Server set to this machine's name.
                base.Send(ResponsePacket(obj as NetworkDiscoveryResponseMessage), socket, callback, socketState);
            }
            else
            {
                // Any other object goes to the base unchanged, with no endpoint wrapper.
                base.Send(obj, socket, callback, socketState);
            }

        }
    }   //  class NetworkDiscoveryProtocolHandler :UdpProtocolHandler
}   //  namespace Lorrator.Library.Discovery.Protocols
