/*
 * Keeps a registry of simulated devices keyed by serial number, and lets a connection hold one
 * device through a Guid. Two dictionaries map in each direction and are kept in step:
 * ReserveDevice adds a pair and ReleaseDevice removes it. UpdateSimulation uses that pairing to
 * advance the reserved device's test on each timer tick. Every method except DeviceCount locks
 * lookupMutex around its dictionary access. One shared instance is built when the type
 * initialises, and its constructor creates the connection thread.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using static Lorrator.Library.Hardware.HardwareLayout;
using Lorrator.Library.Helpers;
using Lorrator.LPASimulator.DeviceConnectionProcessor;
using Lorrator.LPASimulator.DeviceConnectionProcessor.Controller;
using Lorrator.StatusLibrary;
using System;
using System.Collections.Generic;

namespace Lorrator.LPASimulator.DataModel
{
    internal class DeviceConnectionDataModel
    {
        public DeviceConnectionThread DeviceConnectionThread { get; }

        internal ushort DeviceCount { get { return (ushort)simulatedDevices.Count; } }

        /// <summary>
        /// Created when the type initialises, so the constructor runs once and only one connection
        /// thread exists for the shared instance.
        /// </summary>
        private static DeviceConnectionDataModel instance = new DeviceConnectionDataModel();

        public static DeviceConnectionDataModel Instance { get { return instance; } }


        internal DeviceConnectionDataModel()
        {
            var config = new DeviceConnectionConfiguration() { Port = 10001 };

            DeviceConnectionThread = new DeviceConnectionThread(config);
        }

        /// <summary>
        /// Mirror of simulationToConnectionLookup: for each Guid here, the other map holds the
        /// reverse entry.
        /// </summary>
        private Dictionary<Guid, uint> connectionToSimulationLookup = new Dictionary<Guid, uint>();
        private Dictionary<uint, Guid> simulationToConnectionLookup = new Dictionary<uint, Guid>();
        private object lookupMutex = new object();
        private Dictionary<uint, DeviceSimulationModel> simulatedDevices = new Dictionary<uint, DeviceSimulationModel>();
        /// <summary>
        /// Serial numbers start at 1 and only increase, so a number is never handed out twice.
        /// </summary>
        private static uint nextSerialNumber = 1;

        /// <summary>
        /// Returns the new serial number. For example, the first call gives 1 and writes "REF 001"
        /// as the test reference; D3 pads to three digits, so serial 1234 gives "REF 1234".
        /// </summary>
        internal uint AddDevice(ushort versionNumber, IConnectionListener listener)
        {
            uint serialNumber;
            lock (lookupMutex)
            {
                serialNumber = nextSerialNumber++;
                var device = new DeviceSimulationModel(versionNumber, listener);
                device.SerialNumber = serialNumber;
                // Set after construction, so it replaces the constructor's default reference.
                device.TestReference = $"REF {serialNumber:D3}";
                simulatedDevices.Add(serialNumber, device);
            }
            return serialNumber;
        }

        /// <summary>
        /// Returns false and changes nothing when the serial number is unknown.
        /// </summary>
        internal bool SetVersion(uint serialNumber, ushort version)
        {
            bool found = false;
            DeviceSimulationModel device;
            lock (lookupMutex)
            {
                if (simulatedDevices.TryGetValue(serialNumber, out device))
                {
                    device.SetVersion(version);
                    found = true;
                }
            }
            return found;
        }


        /// <summary>
        /// Does nothing when the Guid holds no reservation or its device has gone.
        /// </summary>
        internal void UpdateSimulation(Guid associatedSimulation, int timerPeriodInMilliseconds)
        {
            DeviceSimulationModel device;
            uint serialNumber;
            lock (lookupMutex)
            {
                if (connectionToSimulationLookup.TryGetValue(associatedSimulation, out serialNumber) && simulatedDevices.TryGetValue(serialNumber, out device))
                {
                    device.UpdateTestPercentage(timerPeriodInMilliseconds);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown unit ID.
        /// </summary>
        internal DeviceSimulationModel GetDevice(uint unitID)
        {
            DeviceSimulationModel device;
            lock (lookupMutex)
            {
                if (!simulatedDevices.TryGetValue(unitID, out device))
                {
                    device = null;
                }
            }

            return device;
        }

        /// <summary>
        /// Returns a new Guid only when the device exists and is not yet reserved; otherwise it
        /// returns Guid.Empty. device.Reserved() still runs whenever the device exists, including
        /// when it was already reserved.
        /// </summary>
        internal Guid ReserveDevice(uint deviceID)
        {
            var id = Guid.Empty;
            // GetDevice takes the lock itself, so the device lookup finishes before this method
            // takes the lock.
            DeviceSimulationModel device = GetDevice(deviceID);
            if (device != null)
            {
                lock (lookupMutex)
                {
                    Guid alreadyReserved;
                    if (!simulationToConnectionLookup.TryGetValue(deviceID, out alreadyReserved))
                    {
                        id = Guid.NewGuid();
                        simulationToConnectionLookup[deviceID] = id;
                        connectionToSimulationLookup[id] = deviceID;
                    }
                }
                device.Reserved();
            }
            return id;
        }

        /// <summary>
        /// Guid.Empty is ignored, which is the value a connection holds until a reservation
        /// succeeds. An unknown Guid is also ignored, so a second release of the same Guid does
        /// nothing.
        /// </summary>
        internal void ReleaseDevice(Guid associated)
        {
            if (associated != Guid.Empty)
            {
                lock (lookupMutex)
                {
                    uint deviceID;
                    if (connectionToSimulationLookup.TryGetValue(associated, out deviceID))
                    {
                        connectionToSimulationLookup.Remove(associated);
                        simulationToConnectionLookup.Remove(deviceID);
                        DeviceSimulationModel device;
                        if (simulatedDevices.TryGetValue(deviceID, out device))
                        {
                            device.Released();
                        }
                    }
                }
            }
        }
    }
}
