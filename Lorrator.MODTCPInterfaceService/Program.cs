/*
 * Parses the command line, lays its values over the configuration file's startup values and runs
 * the interface service in the console until Enter is pressed. Parameters must run first, because
 * Main reads CommandLineParameters.HelpDisplayed and PauseOnExit only after Parse has filled them.
 * When help was shown no service is started, but the pause-on-exit prompt is honoured in either
 * case.
 */
using System;

namespace Lorrator.MODTCPInterfaceService
{
    using Lorrator.Library.CommandLine;
    using Lorrator.Library.DataEntities.Configuration;
    using Lorrator.MODTCPInterfaceServiceLibrary;
    using Lorrator.MODTCPInterfaceServiceLibrary.MessageBusIF;

    /// <summary>
    /// Console host of the interface service: starts the bus and its processors from the
    /// configuration file and the command line, prints their events and stops on Enter.
    /// </summary>
    static class Program
    {
        private const string ServiceName = "MODTCPInterfaceService";

        static void Main(string[] args)
        {
            StartupParameters startupParameters = Parameters(args);

            if (!CommandLineParameters.HelpDisplayed)
            {
                ServiceLibraryMessageSolder eventListener = new ServiceLibraryMessageSolder(new ServiceConfiguration
                                                                                            {
                                                                                                RunningAsConsole = true,
                                                                                                Name = ServiceName
                                                                                            });
                MODTCPInterfaceService service = new MODTCPInterfaceService();
                service.Start(MODTCPInterfaceService.RunType.FromConsole, startupParameters, eventListener);

                Console.WriteLine("Press Enter to stop");
                Console.ReadLine();
                // Stop runs only after ReadLine returns, so the service and its processors live
                // for as long as the console waits for Enter.
                service.Stop();
            }

            if (CommandLineParameters.PauseOnExit)
            {
                Console.WriteLine("Press Enter to exit");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// The configuration file's values plus the ones only the command line gives.
        /// </summary>
        internal static StartupParameters Parameters(string[] args)
        {
            // Parse runs before FromConfig so that the CommandLineParameters values copied below
            // are already set.
            CommandLineParameters.Parse(MODTCPInterfaceService.HardwareCommandLineOption, args);

            StartupParameters startupParameters = Startup.FromConfig();
            // These six values are always taken from the command line and overwrite whatever
            // FromConfig returned for them, without any check.
            startupParameters.EquipmentID = CommandLineParameters.EquipmentID;
            startupParameters.ComPort = CommandLineParameters.ComPort;
            startupParameters.HardwareInterfacePort = CommandLineParameters.HardwareInterfacePort;
            startupParameters.DataPort = CommandLineParameters.DataPort;
            startupParameters.DisplayResponse = CommandLineParameters.DisplayResponse;
            startupParameters.HelpDisplayed = CommandLineParameters.HelpDisplayed;
            return startupParameters;
        }
    }
}
