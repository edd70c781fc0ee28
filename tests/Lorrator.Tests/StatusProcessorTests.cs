/*
 * Starts a status message bus and a status server on a local port, connects TCP clients with
 * TestTcpClient, and checks which device frames each client receives. WithStatusProcessor builds
 * the bus, waits for the server's listening event, runs the test body and always stops the bus.
 * Device messages are published through StatusFactory and StatusUpdateFactory listeners on that
 * bus, and each client searches everything it has received for a matching frame. KeptConnections
 * reads the server's private connection list by reflection, so it can check that a closed client
 * is dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Factories;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.MessageBus;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.Factories;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.StatusLibrary;
using Lorrator.StatusLibrary.DataEntities;
using Lorrator.StatusLibrary.Protocols;
using Lorrator.StatusProcessor.MessageBusIF;
using TP.Library.ProtocolHandlers;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using Xunit;

namespace Lorrator.Tests
{
    /// <summary>
    /// A TCP client on 127.0.0.1 that keeps every message it receives.
    /// </summary>
    internal sealed class TestTcpClient : IDisposable
    {
        /// <summary>
        /// Filled by the socket through ClientSocketAdapter and emptied only by Drain, which runs
        /// on the test thread.
        /// </summary>
        private readonly ThreadQueue<SocketMessage> queue = new ThreadQueue<SocketMessage>();
        /// <summary>
        /// Every payload ever received, in arrival order. It is never cleared, so later searches
        /// also see older frames.
        /// </summary>
        private readonly List<object> received = new List<object>();
        private readonly TcpClientSocket socket;

        public TestTcpClient(int port, DataProtocolHandler handler)
        {
            // The adapter routes socket events into the queue rather than handling them on the
            // socket's thread.
            socket = new TcpClientSocket { DataProtocolHandler = handler, CallerIF = new ClientSocketAdapter(queue) };
            socket.Connect("127.0.0.1", port);
            // Drain runs inside the condition so that queued status messages are applied with
            // UpdateSocketState before State is read. The constructor fails the test if the client
            // is not connected within 5000 ms.
            Assert.True(Wait.Until(() => { Drain(); return socket.State == BaseSocket.ConnectionState.Connected; }, 5000), "not connected");
        }

        private void Drain()
        {
            // Dequeue returning null marks an empty queue and ends the loop. Data messages are
            // stored, and status messages update the socket state.
            for (var message = queue.Dequeue(); message != null; message = queue.Dequeue())
            {
                if (message is DataReceivedSocketMessage data) received.Add(data.ReceivedData);
                (message as StatusSocketMessage)?.UpdateSocketState();
            }
        }

        public void Send(object payload) => socket.Send(payload);

        /// <summary>
        /// Waits up to 5 s for a received message of type T that matches; null when none came.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match, int timeoutMs = 5000) where T : class
        {
            // Assigned inside the condition lambda, so the last successful search is what gets
            // returned.
            T found = null;
            Wait.Until(() =>
            {
                Drain();
                // Searches every payload received so far, not only new ones. A caller waiting for
                // a later state must therefore use a predicate that the earlier frames fail.
                found = received.OfType<T>().FirstOrDefault(match);
                return found != null;
            }, timeoutMs);
            return found;
        }

        public void Dispose() => socket.Close();
    }

    public class StatusProcessorTests
    {
        /// <summary>
        /// Runs a bus with the status processor on the port and an event recorder, as the service registers it.
        /// </summary>
        private static void WithStatusProcessor(int port, Action<IMessageContextSwitch, StatusMessageBusSolder> test)
        {
            // Registers the event recorder before the status solder and only then starts the bus.
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var events = new RecordingPackage();
            var solder = new StatusMessageBusSolder(new StatusConfiguration { Port = (ushort)port });
            bus.Add(EvtAddress.Identifier, events);
            bus.Add(StatusAddress.Identifier, solder);
            bus.Start();
            try
            {
                // Waits for the listening event so that clients do not try to connect before the
                // server accepts. The test is aborted if the event does not arrive within 5000 ms.
                Assert.NotNull(events.WaitFor<EventInfoMessage>(e => e.Text == "Status listening on port " + port, 5000));
                test(bus, solder);
            }
            finally
            {
                // In finally, so the bus is stopped even when an assertion inside the test throws.
                bus.Stop();
            }
        }

        /// <summary>
        /// The connections the status server keeps (its thread's private list).
        /// </summary>
        private static int KeptConnections(StatusMessageBusSolder solder)
        {
            // Both field names are private and read by reflection. If either is renamed, GetField
            // returns null and this throws a NullReferenceException instead of returning a count.
            object thread = typeof(StatusMessageBusSolder).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(solder);
            return ((ICollection)thread.GetType().GetField("clientConnections", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(thread)).Count;
        }

        private static DeviceInformation Device(TestTcpClient client, string id, Func<FullDeviceInfo, bool> match)
        {
            // Matches on the device ID first, then applies the caller's extra predicate to the
            // same FullDeviceInfo.
            return client.WaitFor<DeviceInformation>(d => d.FullInfo.ID == id && match(d.FullInfo));
        }

        [Fact]
        public void DeviceMessagesReachAClientAsFrames()
        {
            // Each test uses its own port, both for the server configuration and for the clients.
            WithStatusProcessor(41520, (bus, solder) =>
            {
                using (var client = new TestTcpClient(41520, new StatusProtocolHandler()))
                {
                    // The listener publishes device messages onto the bus. The solder then turns
                    // them into frames for the connected clients.
                    var status = StatusFactory.Listener(bus);
                    status.Device(new DeviceAddress { ID = "ST-1", Address = "10.0.0.5", TestDuration = 600 });
                    var added = Device(client, "ST-1", f => true);
                    Assert.NotNull(added);
                    Assert.Equal("10.0.0.5", added.FullInfo.Address);
                    Assert.Equal(600, added.FullInfo.TestDuration);

                    // The status after a download, as the MODTCP processor sends it for an idle device.
                    status.Device(new DeviceStatus
                    {
                        ID = "ST-1", LastResultTime = DateTime.UtcNow, Counts = new[] { 131, 3, 1, 0, 0, 0, 0, 0 },
                        CountAlarm = HardwareAlarm.AlarmType.High, Temperature = 21.5, RH = 45.25, BatteryFailure = true
                    });
                    // The predicate requires counts, so the frame sent earlier for the address
                    // alone is not matched again.
                    var counts = Device(client, "ST-1", f => f.Counts != null);
                    Assert.NotNull(counts);
                    Assert.Equal(new[] { 131, 3, 1, 0, 0, 0, 0, 0 }, counts.FullInfo.Counts);
                    // The CountAlarm sent in the status arrives in the frame as
                    // ContaminationAlarm.
                    Assert.Equal(HardwareAlarm.AlarmType.High, counts.FullInfo.ContaminationAlarm);
                    Assert.Equal(21.5, counts.FullInfo.Temperature);
                    Assert.Equal(45.25, counts.FullInfo.RH);
                    Assert.True(counts.FullInfo.BatteryFailure);

                    status.Device(new DeviceTesting { ID = "ST-1", PercentageComplete = 42.5 });
                    Assert.NotNull(Device(client, "ST-1", f => f.PercentageComplete == 42.5));

                    status.Device(new DeviceState { ID = "ST-1", State = DeviceState.ConnectionState.Disconnected });
                    var closed = Device(client, "ST-1", f => f.State == DeviceState.ConnectionState.Disconnected);
                    Assert.NotNull(closed);
                    Assert.NotNull(closed.DisconnectedTime);
                    // After the disconnect, PercentageComplete is expected to be 0 rather than the
                    // 42.5 sent before, and DisconnectedTime is expected to be set.
                    Assert.Equal(0, closed.FullInfo.PercentageComplete);

                    // Results take a different route: they go through the status-update listener
                    // and arrive as a StatusCollection frame, not as a DeviceInformation frame.
                    StatusUpdateFactory.Listener(bus).ProcessNewResults(new StatusCollection
                    {
                        ID = "ST-1",
                        Results = new List<StatusResult> { new StatusResult { TestNumber = 7, Reference = "R7", Count = new[] { 5, 6 } } }
                    });
                    var results = client.WaitFor<StatusCollection>(c => c.ID == "ST-1");
                    Assert.NotNull(results);
                    Assert.Equal(7, results.Results.Single().TestNumber);
                    Assert.Equal("R7", results.Results.Single().Reference);
                }
            });
        }

        [Fact]
        public void LaterClientGetsTheKnownDevices()
        {
            // Checks that a client connecting after the device messages were sent still receives
            // the device's latest known state, with no new message sent.
            WithStatusProcessor(41521, (bus, solder) =>
            {
                var status = StatusFactory.Listener(bus);
                using (var first = new TestTcpClient(41521, new StatusProtocolHandler()))
                {
                    status.Device(new DeviceAddress { ID = "ST-2", Address = "10.0.0.6", TestDuration = 300 });
                    status.Device(new DeviceTesting { ID = "ST-2", PercentageComplete = 12 });
                    Assert.NotNull(Device(first, "ST-2", f => f.PercentageComplete == 12));
                }

                using (var later = new TestTcpClient(41521, new StatusProtocolHandler()))
                {
                    // The later client receives the address from the first message and the 12
                    // percent from the testing message, merged into one device record.
                    var known = Device(later, "ST-2", f => true);
                    Assert.NotNull(known);
                    Assert.Equal("10.0.0.6", known.FullInfo.Address);
                    Assert.Equal(12, known.FullInfo.PercentageComplete);
                }
            });
        }

        [Fact]
        public void ClosedClientDoesNotStopTheOthers()
        {
            WithStatusProcessor(41522, (bus, solder) =>
            {
                var status = StatusFactory.Listener(bus);
                using (var staying = new TestTcpClient(41522, new StatusProtocolHandler()))
                {
                    // Not in a using block, because it is disposed partway through while the other
                    // client stays open.
                    var leaving = new TestTcpClient(41522, new StatusProtocolHandler());
                    status.Device(new DeviceAddress { ID = "ST-3", Address = "10.0.0.7" });
                    // Both clients must have the device before one of them leaves, so both
                    // connections are known to be established.
                    Assert.NotNull(Device(leaving, "ST-3", f => true));
                    Assert.NotNull(Device(staying, "ST-3", f => true));
                    leaving.Dispose();
                    // The closed connection is dropped.
                    Assert.True(Wait.Until(() => KeptConnections(solder) == 1, 5000), "the closed connection is still kept");

                    // Three further updates (10, 20 and 30 percent) must each reach the remaining
                    // client. This shows that sending still works after one connection was
                    // removed.
                    for (int step = 1; step <= 3; step++)
                    {
                        status.Device(new DeviceTesting { ID = "ST-3", PercentageComplete = step * 10 });
                        Assert.NotNull(Device(staying, "ST-3", f => f.PercentageComplete == step * 10));
                    }
                }
            });
        }
    }
}
