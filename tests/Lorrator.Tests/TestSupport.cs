using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.MessageBus;
using Lorrator.MODTCP.MODTCPProcessor.Control;
using Lorrator.MODTCP.MODTCPProcessor.MessageBusIF;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Factories;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.MODTCPLibrary.MessageBus;

namespace Lorrator.Tests
{
    /// <summary>
    /// A bus package that keeps every payload routed to it, for tests to wait on.
    /// </summary>
    internal class RecordingPackage : IMessagePackage
    {
        private readonly List<object> payloads = new List<object>();

        public int StopPriority => 0;

        public void ProcessMessage(GenericMessage message)
        {
            lock (payloads)
            {
                payloads.Add(message.Payload);
                Monitor.PulseAll(payloads);
            }
        }

        public void Start(IMessageContextSwitch messageContextSwitch) { }

        public void Stop() { }

        /// <summary>
        /// The payloads of type T received so far.
        /// </summary>
        public List<T> All<T>()
        {
            lock (payloads)
            {
                return payloads.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Waits until a payload of type T that matches arrives; null when none does in time.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match = null, int timeoutMs = 15000) where T : class
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (payloads)
            {
                while (true)
                {
                    T found = payloads.OfType<T>().FirstOrDefault(p => match == null || match(p));
                    TimeSpan left = end - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(payloads, left);
                }
            }
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time is up; returns its last value.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// The MODTCP processor on a bus as the service joins it, with recording packages at the event,
    /// status and database addresses, and the LP processor when one is given.
    /// </summary>
    internal class MODTCPProcessorOnBus : IDisposable
    {
        public readonly RecordingPackage Events = new RecordingPackage();
        public readonly RecordingPackage Status = new RecordingPackage();
        public readonly RecordingPackage Database = new RecordingPackage();
        private readonly MessageContextSwitch bus = new MessageContextSwitch(new MessageBusRouter(), "MODTCPBus");

        public MODTCPProcessorOnBus(List<NetworkDeviceInfo> deviceList = null, string comPort = null, IMessagePackage lpProcessor = null)
        {
            // The controller is a process-wide singleton: each processor here starts with a new one.
            typeof(MODTCPController).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            bus.Add(EvtAddress.Identifier, Events);
            bus.Add(StatusAddress.Identifier, Status);
            bus.Add(MODTCPAddress.Identifier, new MODTCPMessageBusSolder(new MODTCPConfiguration { DeviceList = deviceList, ComPort = comPort, RTUReadTimeout = 1000, FromConsole = true }));
            bus.Add(DatabaseAddress.Identifier, Database);
            if (lpProcessor != null)
            {
                bus.Add(LPAddress.Identifier, lpProcessor);
            }
            bus.Start();
        }

        public IMODTCPListener MODTCP { get { return MODTCPFactory.Listener(bus); } }

        public void Dispose()
        {
            bus.Stop();
        }
    }
}
