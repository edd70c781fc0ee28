/*
 * Tests the two LP packages. LPServiceMessageBusSolder accepts LP units on a TCP port and keeps
 * their connections. LPMessageBusSolder takes MODBus read requests, either from an LP service link
 * or from request files in a scanned folder, and forwards them to the MODTCP address. Processor
 * tests poll a simulated device through MODTCPProcessorOnBus and find the device's answer in the
 * debug events, where the LP processor shows each response as XML when DisplayResponse is on. File
 * tests write a request .xml, then a matching .txt marker, and expect both files to be gone once
 * the request has been handled.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.MessageBus;
using Lorrator.LPASimulator.DataModel;
using Lorrator.MODTCP.LPProcessor.MessageBusIF;
using Lorrator.MODTCP.LPService.MessageBusIF;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.StatusLibrary.DataEntities;
using TP.Library.Helpers;
using Xunit;
using static Lorrator.Library.Hardware.HardwareLayout;

namespace Lorrator.Tests
{
    /// <summary>
    /// The LP service keeping the LP units that connect to it on TCP.
    /// </summary>
    public class LPServiceTests
    {
        /// <summary>
        /// The connections the service keeps (its thread's private list).
        /// </summary>
        private static int KeptConnections(LPServiceMessageBusSolder service)
        {
            // Reads the service's private thread field, then that object's private
            // clientConnections collection, by reflection; renaming either field breaks this
            // helper.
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
            // Retries the connect until the listener accepts it or 5 s pass; a refused connect
            // throws SocketException and is simply tried again.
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
            // Each test has its own fixed port, here 41640, so the listeners of different tests do
            // not clash.
            var service = new LPServiceMessageBusSolder(new LPServiceConfiguration { Port = 41640 });
            bus.Add(LPServiceAddress.Identifier, service);
            bus.Start();
            try
            {
                using (var first = Connect(41640))
                using (var second = Connect(41640))
                {
                    // Both accepted connections must be in the kept list before one of them is
                    // closed.
                    Assert.True(Wait.Until(() => KeptConnections(service) == 2, 5000));

                    // The service drops the failed connection on its timer, hence the longer 8 s
                    // wait for the list to shrink to one.
                    first.Close();
                    Assert.True(Wait.Until(() => KeptConnections(service) == 1, 8000));
                    // The one left is still open: the service has not closed it.
                    Assert.False(second.Client.Poll(200000, SelectMode.SelectRead));
                }
            }
            finally
            {
                // The bus is stopped even when an assertion fails.
                bus.Stop();
            }
        }
    }

    /// <summary>
    /// The LP processor on a bus with the MODTCP processor polling a device of the
    /// simulator: requests from an LP service over TCP or from files in the scanned folder.
    /// </summary>
    [Collection("Simulator on TCP 10001")]
    public class LPProcessorTests : IClassFixture<SimulatorFixture>
    {
        /// <summary>
        /// The port the LP processor connects to as its LP service; the first test listens on it,
        /// while the folder tests configure it with nothing listening.
        /// </summary>
        private const int LPServicePort = 41641;

        /// <summary>
        /// Adds a simulated device and has the processor connect to it and read it once.
        /// </summary>
        private static uint PolledDevice(MODTCPProcessorOnBus processor)
        {
            // AddDevice gives back the serial number of the new simulated device, which runs at
            // firmware MinimumVersion.
            uint serialNumber = DeviceConnectionDataModel.Instance.AddDevice(MinimumVersion, null);
            // Database availability is sent first, then a simulator-protocol connect request on
            // loopback; the device counts as polled once the status recorder sees a DeviceAddress
            // with its serial number.
            processor.MODTCP.ProcessDatabaseAvailable(new MODBusDatabaseAvailable());
            processor.MODTCP.ProcessConnectRequest(new MODBusConnectRequest { EquipmentAddress = IPAddress.Loopback, DeviceID = serialNumber, Protocol = DeviceProtocol.ProtocolType.Simulator });
            Assert.NotNull(processor.Status.WaitFor<DeviceAddress>(a => a.ID == serialNumber.ToString(), 5000));
            return serialNumber;
        }

        private static MODBusRequest ReadRequest(uint serialNumber, ushort transactionID)
        {
            // Reads six holding registers from 0; UnitID keeps only the low byte of the serial
            // number.
            return new MODBusRequest { Address = "127.0.0.1", TransactionID = transactionID, Read = true, Type = Function.HoldingRegisters, Start = 0, Quantity = 6, UnitID = (byte)serialNumber };
        }

        /// <summary>
        /// The response the LP processor shows as XML in a debug event (DisplayResponse on).
        /// </summary>
        private static MODBusResponse ShownResponse(RecordingPackage events, ushort transactionID)
        {
            // Any debug text that contains a MODBusResponse element is parsed back into the
            // response object; other events give null and are passed over.
            Func<EventDebugMessage, MODBusResponse> response = e => e.Text.Contains("<MODBusResponse") ? (MODBusResponse)XmlHelper.FromString(e.Text, typeof(MODBusResponse)) : null;
            // Waits up to 5 s for the response with this transaction ID, so responses to other
            // requests do not count.
            EventDebugMessage shown = events.WaitFor<EventDebugMessage>(e => response(e) != null && response(e).TransactionID == transactionID, 5000);
            Assert.NotNull(shown);
            return response(shown);
        }

        private static void AssertSimulatorValues(MODBusResponse response, uint serialNumber)
        {
            Assert.True(response.Read);
            // The firmware register must hold the version the device was added with.
            Assert.Equal(MinimumVersion, response.Values[(int)RegisterOffset.FirmwareVersion]);
            // The serial number spans two registers, high word first: serial 0x00012345 would read
            // as 0x0001 and 0x2345, then be shifted and or-ed back together.
            Assert.Equal(serialNumber, ((uint)response.Values[(int)RegisterOffset.SerialNumber] << 16) | response.Values[(int)RegisterOffset.SerialNumber + 1]);
        }

        private static string NewFolder()
        {
            // A new, empty folder for each test, so the file counts below see only this test's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "lpscan" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void RequestFromTheLPServiceComesBackAsTheInstrumentsResponse()
        {
            var lpService = new TcpListener(IPAddress.Loopback, LPServicePort);
            // The listener is started before the processor is created, so the processor's connect
            // finds something listening.
            lpService.Start();
            var lp = new LPMessageBusSolder(new DataServiceConfiguration { IPAddress = "127.0.0.1", Port = LPServicePort, DisplayResponse = true });
            try
            {
                using (var processor = new MODTCPProcessorOnBus(lpProcessor: lp))
                {
                    uint serialNumber = PolledDevice(processor);
                    // Pending turns true once the processor's connection is waiting on the
                    // listener.
                    Assert.True(Wait.Until(lpService.Pending, 5000), "the LP processor did not connect");
                    using (TcpClient unit = lpService.AcceptTcpClient())
                    {
                        // The LP service's framing on this link: 4 ASCII length digits, then the XML.
                        byte[] body = Encoding.UTF8.GetBytes(XmlHelper.ToString(ReadRequest(serialNumber, 901)));
                        // The prefix is the body's UTF-8 byte count as exactly four digits: a
                        // 350-byte body is sent as 0350 followed by the body.
                        byte[] frame = Encoding.ASCII.GetBytes(body.Length.ToString("D4"));
                        unit.GetStream().Write(frame, 0, frame.Length);
                        unit.GetStream().Write(body, 0, body.Length);

                        // Transaction 901 ties the shown response to this request.
                        AssertSimulatorValues(ShownResponse(processor.Events, 901), serialNumber);
                    }
                }
            }
            finally
            {
                lpService.Stop();
            }
        }

        [Fact]
        public void RequestFilePairIsPerformedAndBothFilesRemoved()
        {
            string folder = NewFolder();
            var lp = new LPMessageBusSolder(new DataServiceConfiguration { IPAddress = "127.0.0.1", Port = LPServicePort, FolderScan = folder, DisplayResponse = true });
            using (var processor = new MODTCPProcessorOnBus(lpProcessor: lp))
            {
                uint serialNumber = PolledDevice(processor);
                // The request is written before its .txt marker, so when the marker appears the
                // request is already complete.
                File.WriteAllText(Path.Combine(folder, "read.xml"), XmlHelper.ToString(ReadRequest(serialNumber, 902)));
                File.WriteAllText(Path.Combine(folder, "read.txt"), string.Empty);

                AssertSimulatorValues(ShownResponse(processor.Events, 902), serialNumber);
                // Both files are removed after the request is handled, which an empty folder
                // within 5 s shows.
                Assert.True(Wait.Until(() => Directory.GetFiles(folder).Length == 0, 5000));
            }
        }

        [Fact]
        public void RequestFileThatIsNoRequestIsRemovedWithItsMarkerAndNothingIsSent()
        {
            string folder = NewFolder();
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var modtcp = new RecordingPackage();
            bus.Add(MODTCPAddress.Identifier, modtcp);
            bus.Add(LPAddress.Identifier, new LPMessageBusSolder(new DataServiceConfiguration { IPAddress = "127.0.0.1", Port = LPServicePort, FolderScan = folder }));
            bus.Start();
            try
            {
                // Unclosed XML with a non-numeric Start, which cannot be read as a MODBusRequest.
                File.WriteAllText(Path.Combine(folder, "bad.xml"), "<MODBusRequest><Start>x</Start>");
                File.WriteAllText(Path.Combine(folder, "bad.txt"), string.Empty);

                // The request is forwarded before the files are deleted, so none can follow.
                Assert.True(Wait.Until(() => Directory.GetFiles(folder).Length == 0, 5000));
                // Nothing at all may have reached the MODTCP address.
                Assert.Empty(modtcp.All<object>());
            }
            finally
            {
                bus.Stop();
            }
        }

        /// <summary>
        /// Records each message after a pause, so that a folder scan forwarding it takes a while and
        /// the scans of markers that appear together overlap.
        /// </summary>
        private class SlowPackage : IMessagePackage
        {
            /// <summary>
            /// The inner recorder keeps each message once its pause is over.
            /// </summary>
            public readonly RecordingPackage Recorded = new RecordingPackage();

            public int StopPriority => 0;

            public void ProcessMessage(GenericMessage message)
            {
                Thread.Sleep(200);
                Recorded.ProcessMessage(message);
            }

            public void Start(IMessageContextSwitch messageContextSwitch) { }

            public void Stop() { }
        }

        [Fact]
        public void RequestFilePairsMarkedTogetherAreEachSentOnce()
        {
            string folder = NewFolder();
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var modtcp = new SlowPackage();
            bus.Add(MODTCPAddress.Identifier, modtcp);
            bus.Add(LPAddress.Identifier, new LPMessageBusSolder(new DataServiceConfiguration { IPAddress = "127.0.0.1", Port = LPServicePort, FolderScan = folder }));
            bus.Start();
            try
            {
                // Three rounds of three requests, each marked as soon as all three are written.
                for (ushort round = 0; round < 9; round += 3)
                {
                    Thread.Sleep(500);
                    // Transaction IDs are round + id, so rounds 0, 3 and 6 give 1–3, 4–6 and 7–9,
                    // while the same three file names are reused each round.
                    for (ushort id = 1; id <= 3; id++)
                    {
                        File.WriteAllText(Path.Combine(folder, "read" + id + ".xml"), XmlHelper.ToString(ReadRequest(1, (ushort)(round + id))));
                    }
                    for (ushort id = 1; id <= 3; id++)
                    {
                        // All three markers follow the three requests, so they appear close
                        // together and their scans overlap.
                        File.WriteAllText(Path.Combine(folder, "read" + id + ".txt"), string.Empty);
                    }
                    // The next round starts only after this round's files are gone, which lets it
                    // reuse the names.
                    Assert.True(Wait.Until(() => Directory.GetFiles(folder).Length == 0, 5000));
                }

                // A last pause lets the slow package finish recording before the IDs are compared.
                Thread.Sleep(500);
                // The sorted IDs must be exactly 1 to 9: a missing ID means a lost request, and a
                // repeated one means a request sent twice.
                Assert.Equal(Enumerable.Range(1, 9).Select(t => (ushort)t), modtcp.Recorded.All<MODBusRequest>().Select(r => r.TransactionID).OrderBy(t => t));
            }
            finally
            {
                bus.Stop();
            }
        }
    }
}
