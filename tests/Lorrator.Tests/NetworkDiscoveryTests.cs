using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.MessageBus;
using Lorrator.Library.Network;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.NetworkDiscoveryProcessor.MessageBusIF;
using TP.Library.Sockets.Connectionless;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using Xunit;

namespace Lorrator.Tests
{
    /// <summary>
    /// The client side of discovery as the service discovery library does it: a UdpServer with the discovery handler on the reply
    /// port, broadcasting the request on the subnet of the test namespace's NIC (LORRATOR_TEST_NIC, set
    /// by tests/run). Outside that namespace the NIC is not found and nothing is sent.
    /// </summary>
    internal sealed class DiscoveryRequester : IDisposable
    {
        private readonly ThreadQueue<SocketMessage> queue = new ThreadQueue<SocketMessage>();
        private readonly UdpServer socket;
        private readonly ushort replyPort;

        public DiscoveryRequester(ushort replyPort)
        {
            string name = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC");
            Nic = NICHelper.IPv4List.FirstOrDefault(n => n.Name == name);
            Assert.True(Nic != null, "no test NIC '" + name + "': run the tests with bash tests/run");
            this.replyPort = replyPort;
            socket = new UdpServer("requester") { DataProtocolHandler = new NetworkDiscoveryProtocolHandler(), CallerIF = new ClientSocketAdapter(queue) };
            socket.Open(replyPort);
        }

        public IPv4NIC Nic { get; }

        public void Send(byte[] content, ushort port)
        {
            socket.Send(new NetworkDiscoveryMessage { Content = content, Port = port, Destination = Nic.BroadcastAddress });
        }

        /// <summary>
        /// Sends the request every half second, as the service discovery library repeats it, until a reply arrives or the time is up.
        /// </summary>
        public NetworkDiscoveryResponseMessage Discover(ushort port, int timeoutMs = 5000)
        {
            NetworkDiscoveryResponseMessage reply = null;
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (reply == null && DateTime.UtcNow < end)
            {
                Send(NetworkDiscoveryProtocolHandler.RequestPacket(replyPort), port);
                reply = Reply(500);
            }
            return reply;
        }

        public NetworkDiscoveryResponseMessage Reply(int timeoutMs)
        {
            NetworkDiscoveryResponseMessage reply = null;
            Wait.Until(() =>
            {
                for (var message = queue.Dequeue(); message != null && reply == null; message = queue.Dequeue())
                {
                    reply = (message as DataReceivedSocketMessage)?.ReceivedData as NetworkDiscoveryResponseMessage;
                }
                return reply != null;
            }, timeoutMs);
            return reply;
        }

        public void Dispose() => socket.Close();
    }

    [Collection("Network discovery processor")]
    public class NetworkDiscoveryTests
    {
        private static void WithDiscovery(ushort port, Action test)
        {
            var bus = new MessageContextSwitch(new MessageBusRouter());
            bus.Add(EvtAddress.Identifier, new RecordingPackage());
            // As the service configures it: Broadcast is always on.
            bus.Add(NetworkDiscoveryAddress.Identifier, new NetworkDiscoveryMessageBusSolder(new NetworkDiscoveryConfiguration
            {
                Port = port, Broadcast = true, NIC = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC"),
                StatusPort = (ushort)(port + 2), DatabaseServer = "dbserver", Database = "LPA"
            }));
            bus.Start();
            try
            {
                test();
            }
            finally
            {
                bus.Stop();
            }
        }

        [Fact]
        public void RequestGetsTheServerReply()
        {
            using (var requester = new DiscoveryRequester(41535))
            {
                WithDiscovery(41530, () =>
                {
                    var reply = requester.Discover(41530);

                    Assert.NotNull(reply);
                    Assert.Equal((ushort)41532, reply.StatusPort);
                    Assert.Equal("dbserver", reply.DatabaseServer);
                    Assert.Equal("LPA", reply.Database);
                    Assert.Equal(Environment.MachineName, reply.Server);
                    Assert.NotNull(NICHelper.IsAddressOnSubNet(new List<IPv4NIC> { requester.Nic }, IPAddress.Parse(reply.ServerAddress)));
                });
            }
        }

        [Fact]
        public void ServerOpensOnceItsPortIsFree()
        {
            using (var requester = new DiscoveryRequester(41537))
            {
                // Held without address reuse, which the server's socket would otherwise share.
                var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                holder.Bind(new IPEndPoint(IPAddress.Any, 41533));
                WithDiscovery(41533, () =>
                {
                    // The first open fails while the port is held; a later try, after its 10 s wait, opens it.
                    System.Threading.Thread.Sleep(1000);
                    holder.Close();

                    Assert.NotNull(requester.Discover(41533, 15000));
                });
            }
        }

        [Fact]
        public void OtherDatagramGetsNoReply()
        {
            using (var requester = new DiscoveryRequester(41539))
            {
                WithDiscovery(41536, () =>
                {
                    // The server is up: a request is answered.
                    Assert.NotNull(requester.Discover(41536));
                    // The broadcast request arrives more than once; its other replies are let through first.
                    while (requester.Reply(1000) != null) { }

                    requester.Send(Encoding.ASCII.GetBytes("Are you there?\0" + "41539"), 41536);

                    Assert.Null(requester.Reply(1500));
                });
            }
        }
    }
}
