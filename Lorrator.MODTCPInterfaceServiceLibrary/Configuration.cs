/*
 * Turns the startup parameters and the optional Devices.xml device list into the
 * MODTCPServiceConfiguration that StartProcessors reads to decide which processors join the
 * message bus. Fixed values fill the parts the parameters do not cover. The MODTCP device list is
 * merged from the file and the IPAddress setting, and the upload sections appear only when an
 * upload port is given. When the upload folder can be used, the database processor is pointed at
 * it, and StartProcessors later gives the same path to the MODTCP processor. Null sections and
 * zero ports are how several processors are left off the bus.
 */
using System;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.MODTCPLibrary.DataEntites;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Timers;


namespace Lorrator.MODTCPInterfaceServiceLibrary
{
    class Configuration
    {
        /// <summary>
        /// startupParameters is dereferenced at once, so it must not be null. networkConfig may be
        /// null, or may have a null DeviceList; either case gives an empty device list before the
        /// IPAddress rules apply.
        /// </summary>
        internal static MODTCPServiceConfiguration Create(StartupParameters startupParameters, NetworkConfiguration networkConfig)
        {
            // Several values are fixed here rather than taken from the parameters: DriverVersion
            // 1, the database drop path, hardware discovery ports 0 and live update port 50004.
            // The data service and the LP service both get ServerPort, so a ServerPort of 0 turns
            // off the LP service in StartProcessors.
            MODTCPServiceConfiguration serviceConfig = new MODTCPServiceConfiguration
                                                               {   
                                                                   MODTCPConfiguration = new MODTCPLibrary.DataEntites.Configuration.MODTCPConfiguration
                                                                                        {   
                                                                                            ComPort = startupParameters.ComPort,
                                                                                            RTUReadTimeout = startupParameters.RTUReadTimeout
                                                                                        },

                                                                   DataServiceConfiguration = new DataServiceConfiguration
                                                                                              {
                                                                                                  IPAddress = startupParameters.ServerAddress,
                                                                                                  Port = (int)startupParameters.ServerPort,
                                                                                                  EquipmentID = startupParameters.EquipmentID,
                                                                                                  DisplayResponse = startupParameters.DisplayResponse,
                                                                                                  FolderScan = startupParameters.FolderScan,
                                                                                                  DriverVersion = 1

                                                                                              },

                                                                   LPServiceConfiguration = new LPServiceConfiguration
                                                                                              { 
                                                                                                  Port = (int)startupParameters.ServerPort
                                                                                              },
                                                                   DatabaseConfiguration = new DatabaseConfiguration
                                                                                              {
                                                                                                  Path = @"C:\LPAUpload\",
                                                                                                  SQLServer = startupParameters.DatabaseServer,
                                                                                                  SQLDatabase = startupParameters.Database,
                                                                                                  ThirdPartyInsert = startupParameters.ThirdPartyInsert,
                                                                                                  ThirdPartySelect = startupParameters.ThirdPartySelect
                                                                                              },
                                                                   HardwareDiscoveryConfiguration = new HardwareDiscoveryConfiguration
                                                                                                    {
                                                                                                        ReceivePort = 0,
                                                                                                        TransmitPort = 0,
                                                                                                        NIC = startupParameters.NIC
                                                                                                    },
                                                                    LiveUpdateConfiguration = new LiveUpdateConfiguration
                                                                                            {
                                                                                                Port = 50004
                                                                                            }
                                                                };

            // A new list is filled with AddRange, so adding the IPAddress entry below does not
            // change the list held by networkConfig.
            serviceConfig.MODTCPConfiguration.DeviceList = new List<NetworkDeviceInfo>();
            if ((networkConfig != null) && (networkConfig.DeviceList != null))
            {
                serviceConfig.MODTCPConfiguration.DeviceList.AddRange(networkConfig.DeviceList);
            }

            // IPAddress selects one of three cases. An empty value keeps only the Devices.xml
            // entries, and if there are none StartProcessors adds hardware discovery. The exact,
            // case-sensitive text "Discover" nulls the list, which also drops any Devices.xml
            // entries and forces hardware discovery. Any other value is added as one more device.
            if (!String.IsNullOrEmpty(startupParameters.IPAddress))
            {
                if (startupParameters.IPAddress == "Discover")
                {
                    serviceConfig.MODTCPConfiguration.DeviceList = null;
                }
                else
                {
                    int port;
                    // With no hardware interface port, DefaultPort 502 is used. Startup.FromConfig
                    // never sets HardwareInterfacePort, so a configured equipment address started
                    // through it is always mapped from 502.
                    if (startupParameters.HardwareInterfacePort == null)
                    {
                        port = StartupParameters.DefaultPort;
                    }
                    else
                    {
                        port = (int)startupParameters.HardwareInterfacePort;
                    }

                    DeviceProtocol.ProtocolType protocolType = DeviceProtocol.PortToProtocol(port);
                    NetworkDeviceInfo deviceInfo = new NetworkDeviceInfo();
                    // The protocol, not the port, is stored; the port is later recovered from the
                    // protocol for display. The instrument is Modbus unit 1, as the serial one is
                    // (0 would be a broadcast, which no instrument answers).
                    deviceInfo.Connection = new ConnectionInfo { Address = startupParameters.IPAddress, Protocol = protocolType, DeviceID = 1 };
                    serviceConfig.MODTCPConfiguration.DeviceList.Add(deviceInfo);
                }
            }

            // Network discovery shares the NIC and database settings. Its port comes straight from
            // the parameters, and a 0 there makes StartProcessors skip the processor. The status
            // section is built in every case, even with port 0.
            serviceConfig.NetworkDiscoveryConfiguration = new NetworkDiscoveryConfiguration
                                                                   {   
                                                                       Port = startupParameters.NetworkDiscoveryPort,
                                                                       Broadcast = true,
                                                                       NIC = startupParameters.NIC,
                                                                       StatusPort = startupParameters.StatusPort,
                                                                       Database = startupParameters.Database,
                                                                       DatabaseServer = startupParameters.DatabaseServer
                                                                   };

            serviceConfig.StatusConfiguration = new StatusConfiguration
                                                       {
                                                           Port = startupParameters.StatusPort
                                                       };

            // Both upload sections depend on UploadPort having a value. Without one,
            // UploadConfiguration stays null, and the database and MODTCP paths are left
            // unchanged.
            if (startupParameters.UploadPort != null)
            {
                serviceConfig.UploadDiscoveryConfiguration = new UploadDiscoveryConfiguration
                                                                      {   
                                                                          Port = (ushort) startupParameters.UploadPort,
                                                                          Broadcast = true,
                                                                          NIC = startupParameters.NIC
                                                                      };

                if (!String.IsNullOrEmpty(startupParameters.UploadPath))
                {
                    // Any exception while checking or creating the folder is swallowed.
                    // UploadConfiguration then stays null, so the upload processor is not added
                    // and the database keeps the fixed path, while upload discovery is still
                    // configured.
                    try
                    {
                        string path = startupParameters.UploadPath;
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        // The second check covers a CreateDirectory call that returned without the
                        // folder existing. Only a folder that exists gets an UploadConfiguration.
                        if (Directory.Exists(path))
                        {
                            // The stored path always ends in a backslash. For example, D:\Up
                            // becomes D:\Up\, and D:\Up\ is left as it is.
                            if (!path.EndsWith("\\"))
                            {
                                path += "\\";
                            }

                            // The upload port is three above the upload discovery port: 50001
                            // gives 50004. The sum is an int cast back to ushort, so 65535 wraps
                            // to 2.
                            serviceConfig.UploadConfiguration = new UploadConfiguration 
                                                                       {   
                                                                           Path = path,
                                                                           Port = (ushort) (serviceConfig.UploadDiscoveryConfiguration.Port + 3)
                                                                       };
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // The database processor's CSV drop files go to the upload folder when there is one (the
            // fixed C: path does not exist under Mono).
            if (serviceConfig.UploadConfiguration != null)
            {
                serviceConfig.DatabaseConfiguration.Path = serviceConfig.UploadConfiguration.Path;
            }

            // UploadDiscoveryConfiguration can be set while UploadConfiguration is null, when the
            // folder is missing or could not be created.
            return serviceConfig;
        }
    }
}
