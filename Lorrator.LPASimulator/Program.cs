/*
 * Runs the simulator from the console. It parses the command line, registers the requested number
 * of devices, each with its own printing listener, starts the connection and discovery threads,
 * and shuts them down after Enter. The listener classes below only write what they receive to the
 * console.
 */
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.LPASimulator.DataModel;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using System;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Lorrator.Tests")]

namespace Lorrator.LPASimulator
{
    /// <summary>
    /// Console start of the simulator: adds the devices, starts the connection and discovery
    /// threads, and stops them when Enter is pressed.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Returns 1 when the command line cannot be parsed, and 0 after showing help or after a
        /// normal stop.
        /// </summary>
        private static int Main(string[] args)
        {
            if (!CommandLine.Instance.Parse(args))
            {
                return 1;
            }
            if (CommandLine.Instance.HelpDisplayed)
            {
                return 0;
            }

            var connectionModel = DeviceConnectionDataModel.Instance;
            for (int i = 0; i < CommandLine.Instance.Devices; i++)
            {
                var listener = new ConsoleConnectionListener();
                // AddDevice returns each device's serial number, which the listener keeps for
                // labelling its output.
                listener.SerialNumber = connectionModel.AddDevice(CommandLine.Instance.Version, listener);
                Console.WriteLine("Device {0}: firmware version {1}", listener.SerialNumber, CommandLine.Instance.Version);
            }

            // The event listener is set before Start, so events raised while the thread starts are
            // printed too.
            connectionModel.DeviceConnectionThread.EventListener = new ConsoleEventListener();
            connectionModel.DeviceConnectionThread.Start();
            DeviceDiscoveryDataModel.Instance.DeviceDiscoveryThread.Start();

            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();

            // The shutdown flag is set first, so it is already set while both threads stop;
            // discovery is stopped before the connections.
            ShutdownHelper.ShuttingDown = true;
            DeviceDiscoveryDataModel.Instance.DeviceDiscoveryThread.Stop();
            connectionModel.DeviceConnectionThread.Stop();
            return 0;
        }
    }

    /// <summary>
    /// Prints what one device reports; the percentage only when it reaches the next tenth.
    /// </summary>
    internal class ConsoleConnectionListener : IConnectionListener
    {
        /// <summary>
        /// Starting at -1 means the first percentage is always printed, because 0 / 10 is 0, which
        /// differs from -1.
        /// </summary>
        private int lastTenth = -1;

        public uint SerialNumber { get; set; }

        public void Released()
        {
            Console.WriteLine("Device {0}: released", SerialNumber);
        }

        public void Reserved()
        {
            Console.WriteLine("Device {0}: reserved", SerialNumber);
        }

        public void Percentage(int percentage)
        {
            // Integer division groups percentages into tenths. For example, the sequence 0, 5, 9,
            // 10, 15, 23 prints 0, 10 and 23. Falling back to a lower tenth prints again, since
            // only inequality is checked.
            if (percentage / 10 != lastTenth)
            {
                lastTenth = percentage / 10;
                Console.WriteLine("Device {0}: {1} %", SerialNumber, percentage);
            }
        }

        public void Counts(int[] counts)
        {
            Console.WriteLine("Device {0}: counts {1}", SerialNumber, string.Join(" ", counts));
        }
    }

    /// <summary>
    /// Prints the events of the simulator's threads.
    /// </summary>
    internal class ConsoleEventListener : IEventListener
    {
        public void ProcessDebug(EventDebugMessage message)
        {
            Console.WriteLine("Debug: {0}", message.Text);
        }

        public void ProcessInfo(EventInfoMessage message)
        {
            Console.WriteLine("Info: {0}", message.Text);
        }

        public void ProcessError(EventErrorMessage message)
        {
            Console.WriteLine("Error: {0}", message.Text);
        }
    }
}
