/*
 * Starts a network discovery processor on the test NIC and points a ServiceDiscoveryThread client
 * at its port, with the test class acting as every listener the client calls back. The client gets
 * its status talker and connection listener from DiscoveryStarting, then reports each server it
 * finds through DiscoveredServiceName and DiscoveredServer. Both callbacks fill their lists under
 * the one lock on replies. The test checks the first reply and that requests stop once a server is
 * found. It then checks that LostCommsToService makes the client ask again.
 */
using System;
using System.Collections.Generic;
using Lorrator.Library.Discovery.Protocols;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Controller;
using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.NetworkDiscoveryProcessor.MessageBusIF;
using Xunit;

namespace Lorrator.Tests
{
    /// <summary>
    /// The service discovery library's client, as the WPF apps start it, against a running network discovery
    /// processor on the test namespace's NIC (LORRATOR_TEST_NIC, set by tests/run).
    /// </summary>
    [Collection("Network discovery processor")]
    public class ServiceDiscoveryTests : IDiscoveryStartingListener, IStatusTalker, IConnectionListener
    {
        /// <summary>
        /// Filled on the client's thread and read on the test thread, so it is guarded by the lock
        /// on replies rather than by a lock of its own.
        /// </summary>
        private readonly List<string> names = new List<string>();
        private readonly List<NetworkDiscoveryResponseMessage> replies = new List<NetworkDiscoveryResponseMessage>();

        [Fact]
        public void ListenersGetTheServerAndLostCommsAsksAgain()
        {
            string nic = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC");
            // The status port 41572 and the database "LPA" set here are asserted on the reply, so
            // the reply must carry the server's own configuration.
            var server = new NetworkDiscoveryMessageBusSolder(new NetworkDiscoveryConfiguration
            {
                Port = 41570, Broadcast = true, NIC = nic, StatusPort = 41572, Database = "LPA"
            });
            // As the apps configure it, but on the test NIC instead of 255.255.255.255.
            var client = new ServiceDiscoveryThread(new ServiceDiscoveryConfiguration
            {
                Broadcast = false, NIC = nic, ListenPort = 41575, TransmitPort = 41570
            });
            client.DiscoveryStartingListener = this;
            Processor.Run(NetworkDiscoveryAddress.Identifier, server, (bus, events) =>
            {
                client.Start();
                try
                {
                    // Wait.Until returns false on timeout, so the assertion message explains a
                    // missing reply after up to 10 s.
                    Assert.True(Wait.Until(() => Count() >= 1, 10000), "no reply reached the listeners");
                    lock (replies)
                    {
                        Assert.Equal(Environment.MachineName, names[0]);
                        Assert.Equal(names[0], replies[0].Server);
                        Assert.Equal((ushort)41572, replies[0].StatusPort);
                        Assert.Equal("LPA", replies[0].Database);
                    }

                    // Once found, the request is no longer repeated (it was, every second, before).
                    int found = Count();
                    // 2.5 s spans more than two periods of the one-second repeat, so a client
                    // still repeating would add replies and change the count.
                    System.Threading.Thread.Sleep(2500);
                    Assert.Equal(found, Count());

                    ((IDiscoveryTalker)client).LostCommsToService();
                    // The count must rise above found, which shows the client sent a new request
                    // and the server answered it.
                    Assert.True(Wait.Until(() => Count() > found, 10000), "no new request after LostCommsToService");
                }
                finally
                {
                    // Stopped in finally so the client's thread and listen port 41575 are released
                    // even when an assertion fails.
                    client.Stop();
                }
            });
        }

        private int Count()
        {
            lock (replies)
            {
                return replies.Count;
            }
        }

        /// <summary>
        /// Hands back this both as the talker and as the connection listener, so both kinds of
        /// callback land in this class.
        /// </summary>
        IStatusTalker IDiscoveryStartingListener.DiscoveryStarting(out IConnectionListener connectionListener)
        {
            connectionListener = this;
            return this;
        }

        void IStatusTalker.DiscoveredServer(NetworkDiscoveryResponseMessage response)
        {
            lock (replies)
            {
                replies.Add(response);
            }
        }

        void IConnectionListener.DiscoveredServiceName(string server)
        {
            lock (replies)
            {
                names.Add(server);
            }
        }

        /// <summary>
        /// The connection state is not part of what this test checks.
        /// </summary>
        void IConnectionListener.ConnectedToService(bool connected)
        {
        }
    }
}
