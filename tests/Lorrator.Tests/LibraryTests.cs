/*
 * Covers library pieces one class at a time: message bus routing by address, discovery datagrams
 * parsed and sent through a UdpServer, the status protocol over a loopback TCP connection,
 * per-application settings in the current user's registry, and the upload helpers. Those helpers
 * turn device register words into results and results into CSV drop files. Socket tests send the
 * sockets' callbacks to a ThreadQueue through adapters and poll that queue with Wait.Until, each
 * test on its own loopback port. Record builds a device record word by word for the conversion
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.DataEntities.Messages.Discovery;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Helpers;
using Lorrator.Library.MessageBus;
using Lorrator.Library.Registry;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.StatusLibrary.DataEntities;
using Lorrator.StatusLibrary.Protocols;
using Lorrator.UploadLibrary;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using Xunit;

namespace Lorrator.Tests
{
    public class MessageBusTests
    {
        [Fact]
        public void MessageReachesThePackageRegisteredUnderItsAddressOnly()
        {
            // The bus is never started; the assertions right after RouteMessage rely on the
            // message reaching its package within the call.
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var modtcp = new RecordingPackage();
            var database = new RecordingPackage();
            bus.Add(MODTCPAddress.Identifier, modtcp);
            bus.Add(DatabaseAddress.Identifier, database);

            bus.RouteMessage(new GenericMessage { Destination = new MODTCPAddress(), Payload = "to modtcp" });
            bus.RouteMessage(new GenericMessage { Destination = new DatabaseAddress(), Payload = "to database" });
            // Nothing is registered at the live update address: the message is dropped.
            bus.RouteMessage(new GenericMessage { Destination = new LiveUpdateAddress(), Payload = "dropped" });

            // Each recorder holds only the payload routed to its own address.
            Assert.Equal(new[] { "to modtcp" }, modtcp.All<string>());
            Assert.Equal(new[] { "to database" }, database.All<string>());
        }
    }

    public class NetworkDiscoveryPacketTests
    {
        /// <summary>
        /// Sends the bytes to a UdpServer with the discovery handler on loopback and returns what it received.
        /// </summary>
        private static object ReceiveThroughHandler(byte[] packet, int port)
        {
            // The adapter puts the server's callbacks on this queue as SocketMessage objects,
            // where the test looks for the parsed data.
            var queue = new ThreadQueue<SocketMessage>();
            var server = new UdpServer("test") { DataProtocolHandler = new NetworkDiscoveryProtocolHandler(), CallerIF = new ClientSocketAdapter(queue) };
            server.Open(port);
            try
            {
                using (var client = new UdpClient())
                {
                    // Sent from a short-lived client to the server's port on loopback; the
                    // server's handler parses the datagram into a message object.
                    client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
                }
                object received = null;
                Assert.True(Wait.Until(() =>
                {
                    // Any message that is not received data is taken off the queue and ignored.
                    var message = queue.Dequeue();
                    if (message is DataReceivedSocketMessage data) received = data.ReceivedData;
                    return received != null;
                }, 5000));
                return received;
            }
            finally
            {
                server.Close();
            }
        }

        [Fact]
        public void RequestPacketParsesWithItsReplyPort()
        {
            // The request carries 50123 as the port the requester wants its answer on, read back
            // as AlternativeResponsePort.
            var request = ReceiveThroughHandler(NetworkDiscoveryProtocolHandler.RequestPacket(50123), 41501);

            var message = Assert.IsType<NetworkDiscoveryRequestMessage>(request);
            Assert.Equal((ushort)50123, message.AlternativeResponsePort);
            Assert.Equal(IPAddress.Loopback, message.RemoteEndPoint.Address);
        }

        [Fact]
        public void ResponsePacketParsesToItsValues()
        {
            var packet = NetworkDiscoveryProtocolHandler.ResponsePacket(new NetworkDiscoveryResponseMessage
            {
                StatusPort = 50007, ServerAddress = "127.0.0.1", DatabaseServer = "dbserver", Database = "LPA"
            });

            var message = Assert.IsType<NetworkDiscoveryResponseMessage>(ReceiveThroughHandler(packet, 41502));
            // Server is not set in the message given to ResponsePacket, yet the parsed packet
            // holds the local machine name, so building the packet fills it in.
            Assert.Equal(Environment.MachineName, message.Server);
            Assert.Equal((ushort)50007, message.StatusPort);
            Assert.Equal("127.0.0.1", message.ServerAddress);
            Assert.Equal("dbserver", message.DatabaseServer);
            Assert.Equal("LPA", message.Database);
        }

        [Fact]
        public void OtherDatagramIsAnInvalidRequest()
        {
            // Any other datagram, such as this text, parses to an invalid request instead of being
            // dropped.
            var received = ReceiveThroughHandler(System.Text.Encoding.ASCII.GetBytes("Hello\0"), 41503);

            Assert.IsType<NetworkDiscoveryInvalidRequestMessage>(received);
        }

        [Fact]
        public void ResponseMessageIsSentToTheRequesterAsAResponsePacket()
        {
            var queue = new ThreadQueue<SocketMessage>();
            var server = new UdpServer("test") { DataProtocolHandler = new NetworkDiscoveryProtocolHandler(), CallerIF = new ClientSocketAdapter(queue) };
            server.Open(41504);
            try
            {
                // Bound to an ephemeral loopback port, so it can receive the server's reply.
                using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    byte[] request = NetworkDiscoveryProtocolHandler.RequestPacket(50123);
                    client.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, 41504));
                    // Once the request has arrived, the server knows the requester's end point.
                    Assert.True(Wait.Until(() => queue.Dequeue() is DataReceivedSocketMessage, 5000));

                    // Send names no destination: the reply goes to the requester and arrives at
                    // the client's own socket, even though the request named port 50123.
                    server.Send(new NetworkDiscoveryResponseMessage { StatusPort = 50007, Database = "LPA" });

                    client.Client.ReceiveTimeout = 5000;
                    IPEndPoint from = null;
                    byte[] expected = NetworkDiscoveryProtocolHandler.ResponsePacket(new NetworkDiscoveryResponseMessage { StatusPort = 50007, Database = "LPA" });
                    // The datagram must equal the bytes ResponsePacket builds from the same
                    // values, including the machine name it adds.
                    Assert.Equal(expected, client.Receive(ref from));
                }
            }
            finally
            {
                server.Close();
            }
        }
    }

    public class StatusProtocolTests
    {
        private static T Next<T>(ThreadQueue<SocketMessage> queue) where T : SocketMessage
        {
            T found = null;
            // Passes over queue entries of other types until one of type T turns up or 5 s pass.
            Assert.True(Wait.Until(() => (found = queue.Dequeue() as T) != null, 5000), "no " + typeof(T).Name);
            return found;
        }

        [Fact]
        public void DeviceInformationCrossesALoopbackConnection()
        {
            var listenerQueue = new ThreadQueue<SocketMessage>();
            var serverQueue = new ThreadQueue<SocketMessage>();
            var clientQueue = new ThreadQueue<SocketMessage>();
            // The listener reports each accepted connection as a NewServerSocketMessage on its
            // queue.
            var listener = new ListenerSocket { Port = 41510, Backlog = 5, CallerIF = new ListenerSocketAdapter(listenerQueue) };
            listener.StartListeningV4();
            var client = new TcpClientSocket { DataProtocolHandler = new StatusProtocolHandler(), CallerIF = new ClientSocketAdapter(clientQueue) };
            try
            {
                client.Connect("127.0.0.1", 41510);
                ServerSocket server = Next<NewServerSocketMessage>(listenerQueue).ServerSocket;
                // Both ends use StatusProtocolHandler, so each side can parse what the other
                // sends; the accepted socket gets its handler and callbacks before it starts
                // processing.
                server.DataProtocolHandler = new StatusProtocolHandler();
                server.CallerIF = new ServerSocketAdapter(serverQueue);
                server.StartProcessing();
                // The client's first status message is applied with UpdateSocketState before its
                // State is expected to read Connected.
                Next<StatusSocketMessage>(clientQueue).UpdateSocketState();
                Assert.Equal(BaseSocket.ConnectionState.Connected, client.State);

                // What the server sends must arrive at the client as a DeviceInformation with the
                // same values; PreviousResults is an empty list.
                server.Send(new DeviceInformation
                {
                    FullInfo = new FullDeviceInfo { ID = "1234", Address = "127.0.0.1", State = DeviceState.ConnectionState.Connected, Counts = new[] { 5, 6 } },
                    PreviousResults = new List<StatusResult>()
                });

                var info = Assert.IsType<DeviceInformation>(Next<DataReceivedSocketMessage>(clientQueue).ReceivedData);
                Assert.Equal("1234", info.FullInfo.ID);
                Assert.Equal(DeviceState.ConnectionState.Connected, info.FullInfo.State);
                Assert.Equal(new[] { 5, 6 }, info.FullInfo.Counts);
            }
            finally
            {
                client.Close();
                listener.StopListeningV4();
            }
        }
    }

    public class CurrentUserRegistryTests
    {
        [Fact]
        public void SettingsGoUnderTheApplicationNameSetLast()
        {
            // Two unique application names, so separate runs never see each other's settings.
            string first = "test" + Guid.NewGuid().ToString("N"), second = "test" + Guid.NewGuid().ToString("N");
            try
            {
                ApplicationRegistry.Application = first;
                CurrentUserRegistry.SetString("Language", "de");
                ApplicationRegistry.Application = second;
                // With second as the application, the value written under first is not visible.
                Assert.Null(CurrentUserRegistry.GetString("Language"));

                ApplicationRegistry.Application = first;
                Assert.Equal("de", CurrentUserRegistry.GetString("Language"));
            }
            finally
            {
                // Under HKEY_CURRENT_USER the setting lives in SOFTWARE\Lorrator\ followed by the
                // application name; passing false keeps the delete from throwing when the key is
                // missing.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Lorrator\" + first, false);
            }
        }
    }

    public class UploadLibraryTests
    {
        /// <summary>
        /// Writes a 32-bit value as the device does: each word byte-swapped, the low half first.
        /// </summary>
        private static void Put32(List<ushort> words, uint value)
        {
            // Low word first, each word with its two bytes swapped: 0x00012345 becomes 0x4523,
            // then 0x0100.
            ushort low = (ushort)value, high = (ushort)(value >> 16);
            words.Add((ushort)((low >> 8) | (low << 8)));
            words.Add((ushort)((high >> 8) | (high << 8)));
        }

        internal static ushort[] Record(uint timestamp, uint testNumber, string reference, int[] counts, int rh, int temperature)
        {
            var words = new List<ushort>();
            // Word order: timestamp, test number, reference, the value 1, the eight counts, RH,
            // temperature, the value 2, then 120, 100 and 80; with eight counts that makes 42
            // words.
            Put32(words, timestamp);
            Put32(words, testNumber);
            // The reference fills 16 characters, padded with NUL and packed two per word with the
            // first character in the high byte, so it takes 8 words.
            string text = reference.PadRight(16, '\0');
            for (int i = 0; i < 16; i += 2) words.Add((ushort)((text[i] << 8) | text[i + 1]));
            Put32(words, 1);
            foreach (int count in counts) Put32(words, (uint)count);
            Put32(words, (uint)rh);
            Put32(words, (uint)temperature);
            Put32(words, 2);
            Put32(words, 120);
            Put32(words, 100);
            Put32(words, 80);
            return words.ToArray();
        }

        [Fact]
        public void ConvertReadsARecordAndStopsAtTheEnd()
        {
            uint time = TimestampHelper.Convert(new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc));
            // 70000 does not fit in 16 bits, so it checks that both words of a count are joined;
            // temperature 0x8000 is expected back as int.MinValue.
            var record = Record(time, 42, "REF-1", new[] { 131, 3, 1, 0, 0, 0, 0, 70000 }, 4550, 0x8000);
            // Four zero words after the record give the second Convert call something to read
            // beyond the record.
            var buffer = record.Concat(new ushort[4]).ToArray();
            int offset = 0;

            // Convert reads from offset and moves it past the record it returns.
            LogInfoUpload upload = LogInfoUploadHelper.Convert(buffer, ref offset, record.Length);

            Assert.Equal(time, upload.TimeStamp);
            Assert.Equal("REF-1", upload.Reference);
            Assert.Equal(42, upload.LogInfo.TestNumber);
            Assert.Equal(new[] { 131, 3, 1, 0, 0, 0, 0, 70000 }, upload.LogInfo.Count);
            Assert.Equal(4550, upload.LogInfo.RH);
            Assert.Equal(int.MinValue, upload.LogInfo.Temperature);
            Assert.Equal(120, upload.LogInfo.TestTime);
            // The offset now points just past the 42-word record.
            Assert.Equal(record.Length, offset);
            // A second call, starting at the zero padding, returns null.
            Assert.Null(LogInfoUploadHelper.Convert(buffer, ref offset, record.Length));
        }

        [Fact]
        public void GenerateCSVWritesTheDropFiles()
        {
            // Ends with a separator because file names are appended to the folder by plain
            // concatenation, as the paths below do.
            string folder = Path.Combine(Path.GetTempPath(), "lorrator-csv-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            var identifier = Guid.NewGuid();
            var results = new List<LogInfoUpload>
            {
                new LogInfoUpload
                {
                    Identifier = 1234, Reference = "REF", TimeStamp = TimestampHelper.Convert(new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc)),
                    LogInfo = new LogInfo { TestNumber = 7, Count = new[] { 131, 3, 1, 0, 0, 0, 0, 0 }, RH = 4550, Temperature = 2112 }
                },
                new LogInfoUpload
                {
                    Identifier = 1234, Reference = "EMPTY", TimeStamp = TimestampHelper.Convert(new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc)),
                    LogInfo = new LogInfo { TestNumber = 8, Count = new int[8], RH = int.MinValue, Temperature = int.MinValue }
                }
            };

            // Writes P followed by the identifier, with the extensions .csv, .cnt and .rdy, into
            // the folder.
            new UploadResults(folder).GenerateCSV(identifier, results, "P");

            string[] lines = File.ReadAllLines(folder + "P" + identifier + ".csv");
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("\"Machine\",\"TestNumber\"", lines[0]);
            // RH 4550 and temperature 2112 are written as 45.50 and 21.12, that is, hundredths
            // with two decimals, and the timestamp comes back as the same UTC time.
            Assert.Equal("1234,7,5,2024-03-04 05:06:07,REF,8/2/0,8,2,0,,131,3,1,0,0,0,0,0,45.50,21.12", lines[1]);
            // A result whose RH and temperature are int.MinValue ends with two empty quoted
            // fields.
            Assert.EndsWith(",\"\",\"\"", lines[2]);
            // The .cnt file holds the number of results written, here 2.
            Assert.Equal("2", File.ReadAllText(folder + "P" + identifier + ".cnt").Trim());
            Assert.True(File.Exists(folder + "P" + identifier + ".rdy"));
        }
    }
}
