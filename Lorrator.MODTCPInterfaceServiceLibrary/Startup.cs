/*
 * Builds StartupParameters from the AppSettings text file rather than from command-line options.
 * Properties not copied here keep their defaults: HardwareInterfacePort and DataPort stay null and
 * DisplayResponse stays false. As a result, Configuration.Create falls back to port 502 for a
 * configured equipment address, and StartProcessors skips the data port message.
 */
using Lorrator.MODTCPLibrary.DataEntites.Configuration;

namespace Lorrator.MODTCPInterfaceServiceLibrary
{
    public class Startup 
    {
        public static StartupParameters FromConfig()
        {
            StartupParameters startupParameters = new StartupParameters();

            // Database.txt beside the assemblies gives the database and the third-party formats.
            AppSettings.Instance.ReadTextFile();

            startupParameters.ServerAddress = AppSettings.Instance.ServerAddress;
            startupParameters.ServerPort = AppSettings.Instance.ServerPort;
            startupParameters.NetworkDiscoveryPort = AppSettings.Instance.NetworkDiscoveryPort;
            // The status port is derived as two above the network discovery port, so 50000 gives
            // 50002. A discovery port of 0 gives status port 0, and StartProcessors then leaves
            // network discovery off the bus.
            if (startupParameters.NetworkDiscoveryPort != 0)
            {
                startupParameters.StatusPort = (ushort)(startupParameters.NetworkDiscoveryPort + 2);
            }
            else
            {
                startupParameters.StatusPort = 0;
            }
            startupParameters.UploadPort = AppSettings.Instance.UpLoadPort;
            startupParameters.UploadPath = AppSettings.Instance.UpLoadPath;
            startupParameters.FolderScan = AppSettings.Instance.FolderScan;
            startupParameters.IPAddress = AppSettings.Instance.EquipmentIPAddress;
            startupParameters.DatabaseServer = AppSettings.Instance.DatabaseServer;
            startupParameters.Database = AppSettings.Instance.Database;
            startupParameters.ThirdPartyInsert = AppSettings.Instance.InsertFormat;
            startupParameters.ThirdPartySelect = AppSettings.Instance.SelectFormat;
            startupParameters.NIC = AppSettings.Instance.NIC;
            startupParameters.RTUReadTimeout = AppSettings.Instance.RTUReadTimeout;

            return startupParameters;
        }
    }
}
