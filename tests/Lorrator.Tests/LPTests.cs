using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.Library.MessageBus;
using Lorrator.MODTCP.LPProcessor.MessageBusIF;
using Lorrator.MODTCP.LPService.MessageBusIF;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using TP.Library.Helpers;
using Xunit;

namespace Lorrator.Tests
{
    public class LPServiceTests
    {
        /// <summary>
        /// The connections the service keeps (its thread's private list).
        /// </summary>
        private static int KeptConnections(LPServiceMessageBusSolder service)
        {
            object thread = typeof(LPServiceMessageBusSolder).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            var list = (ICollection)thread.GetType().GetField("clientConnections", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(thread);
            return list.Count;
        }

        /// <summary>
        /// Connects once the service listens (it starts listening on its own thread).
        /// </summary>
        private static TcpClient Connect(int port)
        {
            TcpClient client = null;
            Assert.True(Wait.Until(() =>
            {
                try { client = new TcpClient("127.0.0.1", port); } catch (SocketException) { }
                return client != null;
            }, 5000));
            return client;
        }

        [Fact]
        public void KeepsTwoClientsAndDropsAFailedOneOnItsTimer()
        {
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var service = new LPServiceMessageBusSolder(new LPServiceConfiguration { Port = 41640 });
            bus.Add(LPServiceAddress.Identifier, service);
            bus.Start();
            try
            {
                using (var first = Connect(41640))
                using (var second = Connect(41640))
                {
                    Assert.True(Wait.Until(() => KeptConnections(service) == 2, 5000));

                    first.Close();
                    Assert.True(Wait.Until(() => KeptConnections(service) == 1, 8000));
                    // The one left is still open: the service has not closed it.
                    Assert.False(second.Client.Poll(200000, SelectMode.SelectRead));
                }
            }
            finally
            {
                bus.Stop();
            }
        }
    }
}
