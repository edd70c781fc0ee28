using System;
using System.IO;
using System.Linq;
using Lorrator.HardwareDiscoveryProcessor.MessageBusIF;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.Library.MessageBus;
using Lorrator.Library.Network;
using Lorrator.LPASimulator.DataModel;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.MessageBus;
using Xunit;

namespace Lorrator.Tests
{
    /// <summary>
    /// Inside the test namespace: four simulated devices with the simulator's discovery thread, a
    /// NetworkDevices.xml beside the processor listing the third to use and the fourth to ignore,
    /// and a hardware discovery processor on the bus broadcasting on the NIC named by
    /// LORRATOR_TEST_NIC.
    /// </summary>
    public class HardwareDiscoveryFixture : IDisposable
    {
        private readonly MessageContextSwitch bus;
        private readonly string devicesFile;

        internal RecordingPackage MODTCP { get; } = new RecordingPackage();
        public uint[] SimulatedDevices { get; } = new uint[4];
        public string SimulatorAddress { get; }

        public HardwareDiscoveryFixture()
        {
            string nic = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC");
            var testNIC = NICHelper.IPv4List.FirstOrDefault(x => x.Name == nic);
            // Outside the test namespace nothing is started, so nothing is broadcast.
            Assert.True(testNIC != null, "run inside the test namespace (bash tests/run)");
            // The simulator names its devices by its first address on the prober's subnet.
            SimulatorAddress = NICHelper.IsAddressOnSubNet(NICHelper.IPv4List, testNIC.Address).Address.ToString();

            for (int i = 0; i < SimulatedDevices.Length; i++)
            {
                SimulatedDevices[i] = DeviceConnectionDataModel.Instance.AddDevice(3016, null);
            }

            devicesFile = Path.Combine(Path.GetDirectoryName(typeof(HardwareDiscoveryMessageBusSolder).Assembly.Location), "NetworkDevices.xml");
            string entry = "<IPAddressInfo><Ignore>{0}</Ignore><Hardware><Address>{1}</Address><DeviceID>{2}</DeviceID><Protocol>Simulator</Protocol></Hardware></IPAddressInfo>";
            File.WriteAllText(devicesFile,
                "<?xml version=\"1.0\"?><IPAddresses><UseAfterDetection>false</UseAfterDetection><IgnoreList>false</IgnoreList><IPAddressList>" +
                string.Format(entry, "false", SimulatorAddress, SimulatedDevices[2]) +
                string.Format(entry, "true", SimulatorAddress, SimulatedDevices[3]) +
                "</IPAddressList></IPAddresses>");

            DeviceDiscoveryDataModel.Instance.DeviceDiscoveryThread.Start();

            bus = new MessageContextSwitch(new MessageBusRouter());
            bus.Add(MODTCPAddress.Identifier, MODTCP);
            bus.Add(HardwareDiscoveryAddress.Identifier, new HardwareDiscoveryMessageBusSolder(new HardwareDiscoveryConfiguration { NIC = nic }));
            bus.Start();
        }

        public void Dispose()
        {
            bus?.Stop();
            DeviceDiscoveryDataModel.Instance.DeviceDiscoveryThread.Stop();
            File.Delete(devicesFile);
        }
    }

    public class HardwareDiscoveryTests : IClassFixture<HardwareDiscoveryFixture>
    {
        private readonly HardwareDiscoveryFixture fixture;

        public HardwareDiscoveryTests(HardwareDiscoveryFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Waits for the request for each of the first two devices, which the first probe rounds
        /// find, then gives the replies to all three rounds time to arrive.
        /// </summary>
        private void WaitForDiscovery()
        {
            foreach (uint device in fixture.SimulatedDevices.Take(2))
            {
                var request = fixture.MODTCP.WaitFor<MODBusConnectRequest>(x => x.DeviceID == device, 10000);
                Assert.NotNull(request);
                Assert.True(request.AutoDetected);
                Assert.Equal(fixture.SimulatorAddress, request.EquipmentAddress.ToString());
                Assert.Equal(DeviceProtocol.ProtocolType.Simulator, request.Protocol);
            }
            System.Threading.Thread.Sleep(1000);
        }

        [Fact]
        public void EachSimulatedDeviceIsRequestedOnceAfterTheFirstProbeRounds()
        {
            WaitForDiscovery();

            var requests = fixture.MODTCP.All<MODBusConnectRequest>();
            Assert.All(requests.GroupBy(x => x.EquipmentAddress + "/" + x.DeviceID), x => Assert.Single(x));
        }

        [Fact]
        public void AListedDeviceIsRequestedWithoutDiscoveryAndAnIgnoredOneIsNot()
        {
            var listed = fixture.MODTCP.WaitFor<MODBusConnectRequest>(x => x.DeviceID == fixture.SimulatedDevices[2], 2000);
            Assert.NotNull(listed);
            Assert.False(listed.AutoDetected);

            // Both listed devices are found by discovery too.
            WaitForDiscovery();

            var requests = fixture.MODTCP.All<MODBusConnectRequest>();
            Assert.Single(requests, x => x.DeviceID == fixture.SimulatedDevices[2]);
            Assert.DoesNotContain(requests, x => x.DeviceID == fixture.SimulatedDevices[3]);
        }
    }
}
