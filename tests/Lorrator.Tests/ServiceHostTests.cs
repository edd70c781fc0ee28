/*
 * Tests the service host in three ways. Configuration.Create builds a MODTCPServiceConfiguration
 * from startup parameters and a device list, and Program.Parameters reads command-line options. A
 * whole service is also started against the simulator. That run uses fixed ports and process
 * singletons, so its class sits in a collection that runs alone, shares SimulatorFixture's
 * simulator and clears the MODTCPController instance first. Its order matters: start the
 * processors, wait for each to report alive and for a device result, try a second start, then stop
 * on a side thread and prove every port can be bound again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.LPASimulator.DataModel;
using Lorrator.MODTCP.MODTCPProcessor.Control;
using Lorrator.MODTCPInterfaceServiceLibrary;
using Xunit;
using Service = Lorrator.MODTCPInterfaceServiceLibrary.MODTCPInterfaceService;

namespace Lorrator.Tests
{
    public class ServiceHostTests
    {
        [Fact]
        public void CreateDerivesThePortsDiscoverClearsTheDevicesAndTheUploadFolderIsMade()
        {
            // Fields not set below, such as NetworkDiscoveryPort, keep whatever FromConfig gives,
            // and the asserts compare against those values.
            StartupParameters startup = Startup.FromConfig();
            // With "Discover" as the address, Create leaves MODTCPConfiguration.DeviceList null,
            // even though the device list holds one device.
            startup.IPAddress = "Discover";
            startup.UploadPort = 6100;
            // A new folder name each run; Create must make it, as the Directory.Exists assert
            // checks.
            startup.UploadPath = Path.Combine(Path.GetTempPath(), "lorrator-upload-" + Guid.NewGuid().ToString("N"));
            var devices = new NetworkConfiguration
            {
                DeviceList = new List<NetworkDeviceInfo> { new NetworkDeviceInfo { Connection = new ConnectionInfo { Address = "127.0.0.1" } } }
            };

            MODTCPServiceConfiguration config = Configuration.Create(startup, devices);

            // The status port is derived as NetworkDiscoveryPort + 2 and the upload port as
            // UploadPort + 3, so 6100 gives 6103.
            Assert.Equal(startup.NetworkDiscoveryPort + 2, config.StatusConfiguration.Port);
            Assert.Null(config.MODTCPConfiguration.DeviceList);
            Assert.Equal(6103, config.UploadConfiguration.Port);
            Assert.True(Directory.Exists(startup.UploadPath));
            // The upload path gains a trailing backslash, and the database configuration reuses
            // that same path.
            Assert.Equal(startup.UploadPath + "\\", config.UploadConfiguration.Path);
            Assert.Equal(config.UploadConfiguration.Path, config.DatabaseConfiguration.Path);

            // A device given by address is added to the file's devices and polled as Modbus unit 1.
            startup.IPAddress = "127.0.0.2";
            startup.HardwareInterfacePort = 10001;
            // Called again with the same one-device list and a real address, the result holds two
            // devices: the list's own first, then 127.0.0.2.
            config = Configuration.Create(startup, devices);
            Assert.Equal(2, config.MODTCPConfiguration.DeviceList.Count);
            Assert.Equal("127.0.0.2", config.MODTCPConfiguration.DeviceList[1].Connection.Address);
            Assert.Equal(DeviceProtocol.ProtocolType.RTU, config.MODTCPConfiguration.DeviceList[1].Connection.Protocol);
            Assert.Equal(1u, config.MODTCPConfiguration.DeviceList[1].Connection.DeviceID);
            // A non-recursive delete, which works only while the folder Create made is still
            // empty.
            Directory.Delete(startup.UploadPath);
        }

        [Fact]
        public void CommandLineOptionsLandInTheStartupParameters()
        {
            Guid id = Guid.NewGuid();

            // Options come as name/value pairs, except -DisplayResponse, which takes no value and
            // sets a flag.
            StartupParameters startup = Lorrator.MODTCPInterfaceService.Program.Parameters(new[]
            {
                "-EquipmentID", id.ToString(), "-ComPort", "/dev/ttyS7", "-MODTCPPort", "10001", "-DataPort", "7000", "-DisplayResponse"
            });

            Assert.Equal(id, startup.EquipmentID);
            Assert.Equal("/dev/ttyS7", startup.ComPort);
            // The ports land in ushort fields, so values must fit in 0 to 65535.
            Assert.Equal((ushort)10001, startup.HardwareInterfacePort);
            Assert.Equal((ushort)7000, startup.DataPort);
            Assert.True(startup.DisplayResponse);
        }

        [Fact]
        public void ABadOptionValueDoesNotEndTheHost()
        {
            // Record.Exception returns null when nothing escapes, so Parameters must absorb the
            // bad Guid and the bad port without throwing.
            Assert.Null(Record.Exception(() => Lorrator.MODTCPInterfaceService.Program.Parameters(new[] { "-EquipmentID", "x", "-DataPort", "port" })));
        }
    }

    /// <summary>
    /// The whole service runs alone: its processors' controllers are process singletons and the
    /// simulator's port is fixed.
    /// </summary>
    [CollectionDefinition("Whole service", DisableParallelization = true)]
    public class WholeServiceCollection
    {
    }

    [Collection("Whole service")]
    public class ServiceStartTests : IClassFixture<SimulatorFixture>
    {
        /// <summary>
        /// The derived ports follow from these: the status port is 10162 and the upload TCP port is
        /// 10173.
        /// </summary>
        private const ushort ServerPort = 10150, NetworkDiscoveryPort = 10160, UploadPort = 10170;

        /// <summary>
        /// xUnit makes a new class instance for each test, so each run gets its own temporary
        /// folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lorrator-service-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void EveryProcessorAnswersTheDeviceIsPolledAndStopEndsThemAll()
        {
            // The simulator's serial number becomes the DeviceID in the device file. A 4 s test
            // lets a result arrive within the 15 s wait below.
            uint serialNumber = DeviceConnectionDataModel.Instance.AddDevice(3016, null);
            DeviceConnectionDataModel.Instance.GetDevice(serialNumber).TestDuration = 4;
            Directory.CreateDirectory(folder);
            string devices = Path.Combine(folder, "Devices.xml");
            // The device file is written by hand and read back through NetworkConfiguration.Read,
            // so the service sees exactly this one Simulator-protocol device.
            File.WriteAllText(devices, "<NetworkConfiguration><DeviceList><NetworkDeviceInfo><Connection><Address>127.0.0.1</Address>" +
                "<DeviceID>" + serialNumber + "</DeviceID><Protocol>Simulator</Protocol><ReadTimeout>1000</ReadTimeout></Connection></NetworkDeviceInfo></DeviceList></NetworkConfiguration>");
            // Earlier tests leave their connections in the MODTCP controller, a process singleton.
            typeof(MODTCPController).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // StatusPort follows the same + 2 rule that Create applies, so the freed-port check
            // below can use NetworkDiscoveryPort + 2.
            var startup = new StartupParameters
            {
                ServerAddress = "127.0.0.1", ServerPort = ServerPort, NetworkDiscoveryPort = NetworkDiscoveryPort, StatusPort = NetworkDiscoveryPort + 2,
                UploadPort = UploadPort, UploadPath = Path.Combine(folder, "upload"), DatabaseServer = Path.Combine(folder, "server"), Database = "LPA",
                NIC = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC"), RTUReadTimeout = 1000,
            };
            // Collects the events the processors raise; All and WaitFor search what has arrived so
            // far.
            var events = new RecordingPackage();
            var service = new Service();

            service.StartProcessors(folder, Service.RunType.FromConsole, startup, NetworkConfiguration.Read(devices), events);

            // LP, LP service, MODTCP, upload, network discovery, upload discovery, database, live update, status.
            Assert.True(Wait.Until(() => events.All<EventDebugMessage>().Select(e => e.Text).Where(t => t.EndsWith("received test message: I'm alive")).Distinct().Count() == 9, 5000));
            // An info message ending with the device's serial number shows the service read that
            // device's result; the 15 s limit covers the 4 s test.
            Assert.NotNull(events.WaitFor<EventInfoMessage>(e => e.Text.EndsWith("from Device " + serialNumber + "."), 15000));
            // The stored result is also written as CSV drop files in the upload folder.
            Assert.True(Wait.Until(() => Directory.GetFiles(startup.UploadPath, "*.rdy").Length > 0, 5000));
            // A start as a service fails on its own thread while the bus runs, and says so.
            service.Start(Service.RunType.FromService, startup, events);
            // The failure arrives as an event and not as an exception, so it is awaited among the
            // recorded events.
            Assert.NotNull(events.WaitFor<EventErrorMessage>(e => e.Text.EndsWith("Already Running"), 5000));

            // Stop runs on its own thread so Join can bound it at 10 s; a hang then fails the
            // assert instead of blocking the test run.
            var stopping = new Thread(service.Stop);
            stopping.Start();
            Assert.True(stopping.Join(10000));
            // Starting a listener throws if any processor still holds the port. These are the
            // server port, status 10162, upload 10173 and 50004.
            foreach (int port in new[] { ServerPort, NetworkDiscoveryPort + 2, UploadPort + 3, 50004 })
            {
                var listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                listener.Stop();
            }
            // The UDP ports of network discovery and upload discovery must also be free, or the
            // UdpClient constructor throws.
            foreach (int port in new[] { NetworkDiscoveryPort, UploadPort })
            {
                new UdpClient(port).Close();
            }
            // Recursive, since the run leaves device, upload and database files in the folder.
            Directory.Delete(folder, true);
        }
    }
}
