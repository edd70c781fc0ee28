/*
 * Starts and stops the MODTCP service's message bus. Start reads Devices.xml from the assembly
 * folder, then runs StartProcessors either on a new thread (service runs) or directly.
 * StartProcessors builds the configuration, registers each enabled processor under its bus
 * address, starts the bus, reports equipment and device details to the event listener, and queues
 * a test message to every address on the thread pool. The messageContextSwitch field is the shared
 * running state: StartProcessors refuses to run while it is set, and Stop clears it after joining
 * any startup thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Lorrator.MODTCPInterfaceServiceLibrary
{
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCP.LPProcessor.MessageBusIF;
    using Lorrator.MODTCP.LPService.MessageBusIF;
    using Lorrator.MODTCP.MODTCPProcessor.MessageBusIF;
    using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
    using MessageBusIF;
    using Lorrator.LiveUpdateProcessor.MessageBusIF;
    using Lorrator.Library.DataEntities.Configuration;
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.Library.MessageBus;
    using Lorrator.MODTCPLibrary.MessageBus;
    using Lorrator.Library.DataEntities.Messages.BusAddresses;
    using Lorrator.Library.DataEntities.Messages.MODBus;
    using Lorrator.NetworkDiscoveryProcessor.MessageBusIF;
    using Lorrator.StatusProcessor.MessageBusIF;
    using Lorrator.HardwareDiscoveryProcessor.MessageBusIF;
    using Lorrator.DatabaseProcessor.MessageBusIF;
    using Lorrator.UploadDiscoveryProcessor.MessageBusIF;
    using UploadProcessor.MessageBusIF;
    using Lorrator.Library.DataEntities.Messages.Events;

    public class MODTCPInterfaceService
    {
        /// <summary>
        /// Bundles Start's arguments so they can pass through the single object parameter of
        /// Thread.Start to ThreadRun.
        /// </summary>
        class ThreadRunParams
        {
            public string StartingDirectory;
            public RunType RunType;
            public StartupParameters StartupParameters;
            public IMessagePackage EventListener;
            public NetworkConfiguration NetworkConfiguration;
        };

        public const string HardwareCommandLineOption = "MODTCPPort";

        /// <summary>
        /// Non-null from the moment StartProcessors creates the bus until Stop. A second
        /// StartProcessors call throws while it is set.
        /// </summary>
        private MessageContextSwitch messageContextSwitch;
        /// <summary>
        /// Set only for FromService runs, and Stop joins it when present.
        /// </summary>
        private Thread runThread;

        /// <summary>
        /// Calls to this method are removed unless DEBUG is defined. It strips a trailing \Debug of
        /// six characters, so C:\bin\Debug becomes C:\bin, and other paths are left unchanged.
        /// </summary>
        [Conditional("DEBUG")]
        private void RemoveDebugPath(ref string location)
        {
            if (location.EndsWith(@"\Debug"))
            {
                location = location.Substring(0, location.Length - 6);
            }
        }

        /// <summary>
        /// Start components
        /// </summary>
        public void Start(RunType runType, StartupParameters startupParameters, IMessagePackage eventListener)
        {
            // Devices.xml is looked up beside the executing assembly, joined with a backslash. Its
            // result is passed on to Configuration.Create, which accepts a null configuration.
            string startingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string networkDevicesConfigFilename = startingDirectory + @"\Devices.xml";
            NetworkConfiguration networkConfig = NetworkConfiguration.Read(networkDevicesConfigFilename);

            // For FromService the startup runs on its own thread, so Start returns at once and
            // startup errors reach only the event listener through ThreadRun. The other run types
            // start synchronously, and any exception goes to the caller.
            if (runType == RunType.FromService)
            {

                runThread = new Thread(ThreadRun);
                ThreadRunParams parameters = new ThreadRunParams
                                                 {
                                                     StartingDirectory = startingDirectory,
                                                     RunType = runType,
                                                     StartupParameters = startupParameters,
                                                     EventListener = eventListener,
                                                     NetworkConfiguration = networkConfig
                                                 };
                runThread.Start(parameters);
            }
            else
            {
                StartProcessors(startingDirectory, runType, startupParameters, networkConfig, eventListener);
            }
        }

        /// <summary>
        /// An exception during service startup ends the thread and is reported to the event
        /// listener as an error.
        /// </summary>
        private void ThreadRun(object parameterObject)
        {
            ThreadRunParams parameters = parameterObject as ThreadRunParams;
            try
            {
                StartProcessors(parameters.StartingDirectory, parameters.RunType, parameters.StartupParameters, 
                                parameters.NetworkConfiguration, parameters.EventListener);
            }
            catch (Exception error)
            {
                // With no listener, a startup exception on this thread is dropped without any
                // report.
                if (parameters.EventListener != null)
                {
                    parameters.EventListener.ProcessMessage(new GenericMessage { Destination = new EvtAddress(), Payload = new EventErrorMessage { Text = "Start failed: " + error.Message } });
                }
            }
        }

        /// <summary>
        /// Registers processors only after the bus exists, and calls messageContextSwitch.Start
        /// only after every Add. Each processor is built from its section of the configuration, so
        /// the values Create chose decide what joins the bus.
        /// </summary>
        public void StartProcessors(string startingDirectory, RunType runType, StartupParameters startupParameters, 
                                    NetworkConfiguration networkConfig, IMessagePackage eventListener)
        {
            // The configuration is built before the running check. A second call throws "Already
            // Running" and leaves the existing bus untouched.
            MODTCPServiceConfiguration serviceConfig = Lorrator.MODTCPInterfaceServiceLibrary.Configuration.Create(startupParameters, networkConfig);

            if (messageContextSwitch != null)
            {
                throw new Exception("Already Running");
            }

            Console.WriteLine("RunType: " + runType);
            // Console runs mark the MODTCP configuration and print each fixed device with its
            // protocol, or a note that devices will be discovered.
            if (runType == RunType.FromConsole)
            {
                serviceConfig.MODTCPConfiguration.FromConsole = true;
                Console.WriteLine("Directory: " + startingDirectory);
                if (serviceConfig.MODTCPConfiguration == null)
                {
                    Console.WriteLine("No MOD TCP config port defined");
                }
                else
                {
                    if ((serviceConfig.MODTCPConfiguration.DeviceList != null) &&
                            (serviceConfig.MODTCPConfiguration.DeviceList.Count > 0))
                    {
                        foreach (NetworkDeviceInfo deviceInfo in serviceConfig.MODTCPConfiguration.DeviceList)
                        {
                            Console.WriteLine(String.Format("MOD TCP @ {0}:{1}", deviceInfo.Connection.Address, deviceInfo.Connection.Protocol.ToString()));
                        }
                    }
                    else
                    {
                        Console.WriteLine("MOD TCP Discovering devices(s)");
                    }
                }
            }
            
            // This goes straight to the listener because the bus does not exist yet.
            Information(eventListener, "Create message bus");

            messageContextSwitch = new MessageContextSwitch(new MessageBusRouter(), "MODTCPBus");

            // Registering the listener under the event address lets the EvtAddress messages routed
            // below reach it.
            if (eventListener != null)
            {
                messageContextSwitch.Add(EvtAddress.Identifier, eventListener);
            }

            // The status processor is added in every case, even when its port is 0.
            messageContextSwitch.Add(StatusAddress.Identifier, new StatusMessageBusSolder(serviceConfig.StatusConfiguration));

            // The MODTCP processor gets the upload folder only when Create produced an
            // UploadConfiguration, and the path is set before its solder is built from this
            // configuration.
            if (serviceConfig.UploadConfiguration != null)
            {
                serviceConfig.MODTCPConfiguration.Path = serviceConfig.UploadConfiguration.Path;
            }
            messageContextSwitch.Add(MODTCPAddress.Identifier, new MODTCPMessageBusSolder(serviceConfig.MODTCPConfiguration));

            // A zero port disables this processor. With FromConfig, a NetworkDiscoveryPort of 0
            // also makes StatusPort 0, yet the status processor above is still added.
            if ((serviceConfig.NetworkDiscoveryConfiguration != null) &&
                    (serviceConfig.NetworkDiscoveryConfiguration.Port != 0))
            {
                messageContextSwitch.Add(NetworkDiscoveryAddress.Identifier, new NetworkDiscoveryMessageBusSolder(serviceConfig.NetworkDiscoveryConfiguration));
            }
            else
            {
                Information(eventListener, "Network discovery disabled");
            }

            if ((serviceConfig.UploadDiscoveryConfiguration != null) && (serviceConfig.UploadDiscoveryConfiguration.Port != 0))
            {
                messageContextSwitch.Add(UploadDiscoveryAddress.Identifier, new UploadDiscoveryMessageBusSolder(serviceConfig.UploadDiscoveryConfiguration));
            }

            // The upload processor needs both a nonzero port and a path. Create sets both only
            // when the upload folder existed or could be created.
            if ((serviceConfig.UploadConfiguration != null) && (serviceConfig.UploadConfiguration.Port != 0) &&
                (!String.IsNullOrEmpty(serviceConfig.UploadConfiguration.Path)))
            {
                messageContextSwitch.Add(UploadAddress.Identifier, new UploadMessageBusSolder(serviceConfig.UploadConfiguration));
            }

            if ((serviceConfig.LPServiceConfiguration != null) && (serviceConfig.LPServiceConfiguration.Port != 0))
            {
                messageContextSwitch.Add(LPServiceAddress.Identifier, new LPServiceMessageBusSolder(serviceConfig.LPServiceConfiguration));
            }

            if ((serviceConfig.DataServiceConfiguration != null) && (serviceConfig.DataServiceConfiguration.IPAddress != "0.0.0.0"))
            {
                messageContextSwitch.Add(LPAddress.Identifier, new LPMessageBusSolder(serviceConfig.DataServiceConfiguration));
            }

            // Hardware discovery is added only when there is no fixed device. That happens when
            // IPAddress was "Discover", or when neither Devices.xml nor IPAddress gave an entry.
            if ((serviceConfig.MODTCPConfiguration.DeviceList == null) || (serviceConfig.MODTCPConfiguration.DeviceList.Count == 0))
            {
                messageContextSwitch.Add(HardwareDiscoveryAddress.Identifier, new HardwareDiscoveryMessageBusSolder(serviceConfig.HardwareDiscoveryConfiguration));
            }

            messageContextSwitch.Add(DatabaseAddress.Identifier, new DatabaseMessageBusSolder(serviceConfig.DatabaseConfiguration));

            // Create fixes the live update port at 50004, so this processor is added on every run.
            if ((serviceConfig.LiveUpdateConfiguration != null) && (serviceConfig.LiveUpdateConfiguration.Port != 0))
            {
                messageContextSwitch.Add(LiveUpdateAddress.Identifier, new LiveUpdateMessageBusSolder(serviceConfig.LiveUpdateConfiguration));
            }

            Information(eventListener, "Start components");

            messageContextSwitch.Start();
            
            messageContextSwitch.RouteMessage(new GenericMessage
            {
                Destination = new EvtAddress(),
                Payload = new EventDebugMessage
                {
                    Text = "Equip ID: " + serviceConfig.DataServiceConfiguration.EquipmentID.ToString()
                }
            });

            // Startup.FromConfig never sets DataPort, so this message appears only when the caller
            // fills DataPort itself.
            if (startupParameters.DataPort != null)
            {
                messageContextSwitch.RouteMessage(new GenericMessage
                {
                    Destination = new EvtAddress(),
                    Payload = new EventDebugMessage
                    {
                        Text = "Data Port : " + serviceConfig.DataServiceConfiguration.Port.ToString()
                    }
                });
            }

            // Devices are reported with the port recovered from the stored protocol. An address
            // given without a hardware port is therefore shown with the port that 502 maps to and
            // back.
            if ((serviceConfig.MODTCPConfiguration != null) && (serviceConfig.MODTCPConfiguration.DeviceList != null))
            {
                foreach (var deviceInfo in serviceConfig.MODTCPConfiguration.DeviceList)
                {
                    messageContextSwitch.RouteMessage(new GenericMessage
                                                      {
                                                          Destination = new EvtAddress(),
                                                          Payload = new EventInfoMessage
                                                                    {
                                                                        Text = String.Format("Device: {0}:{1}", deviceInfo.Connection.Address,
                                                                                             DeviceProtocol.Port(deviceInfo.Connection.Protocol))
                                                                    }
                                                      });
                }
            }

            // The test messages go out on a thread-pool thread, so StartProcessors returns without
            // waiting for them.
            ThreadPool.QueueUserWorkItem(TestMessageCallback, messageContextSwitch);
        }


        /// <summary>
        /// Sends one info event directly to the listener rather than over the bus, so it also works
        /// before the bus exists. It does nothing when the listener is null.
        /// </summary>
        private void Information(IMessagePackage eventListener, string text)
        {
            if (eventListener != null)
            {
                eventListener.ProcessMessage(new GenericMessage
                {
                    Destination = new LPServiceAddress(),
                    Payload = new EventInfoMessage
                    {
                        Text = text
                    }
                });
            }

        }


        /// <summary>
        /// Routes a single shared TestMessage instance to nine addresses, including some whose
        /// processors StartProcessors may not have added, such as upload or network discovery.
        /// </summary>
        private static void TestMessageCallback(Object stateInfo)
        {
            // This method definition must match the WaitCallback delegate;
            // that is, it must take an object argument and have a void 
            // return type.
            MessageContextSwitch messageBusSwitch = stateInfo as MessageContextSwitch;

            Lorrator.Library.DataEntities.Messages.Test.TestMessage test = new Lorrator.Library.DataEntities.Messages.Test.TestMessage
            {
                Message = "I'm alive"
            };
            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new LPAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new LPServiceAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new MODTCPAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new UploadAddress(),
                                              Payload = test
                                          });


            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new NetworkDiscoveryAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new UploadDiscoveryAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new DatabaseAddress(),
                                              Payload = test
                                          });

            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new LiveUpdateAddress(),
                                              Payload = test
                                          });


            messageBusSwitch.RouteMessage(new GenericMessage
                                          {
                                              Destination = new StatusAddress(),
                                              Payload = test
                                          });



        }

        /// <summary>
        /// Stop components
        /// </summary>
        public void Stop()
        {
            if (runThread != null)
            {
                // The startup thread finishes creating and starting the bus before it is stopped.
                runThread.Join();
            }
            // Clearing the field after stopping lets StartProcessors be called again on the same
            // instance.
            this.messageContextSwitch.Stop();
            this.messageContextSwitch = null;
        }

        /// <summary>
        /// FromService starts on a separate thread, and FromConsole also prints the directory and
        /// devices. FromDeskTop starts synchronously without that console output.
        /// </summary>
        public enum RunType
        {
            FromConsole,
            FromDeskTop,
            FromService
        };

    }
}
