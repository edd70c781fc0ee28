/*
 * Carries the startup settings that Configuration.Create turns into processor configuration.
 * Nullable ports mean "not given": a null UploadPort turns off both upload processors, and a null
 * HardwareInterfacePort falls back to DefaultPort. IPAddress may be empty, "Discover" or an
 * equipment address.
 */
using System;

namespace Lorrator.MODTCPInterfaceServiceLibrary
{
    public class StartupParameters
    {
        /// <summary>
        /// Used as the hardware interface port when HardwareInterfacePort is null.
        /// </summary>
        public const int DefaultPort = 502;

        public string ConfigFile { get; private set; }

        public string IPAddress { get; set; }

        public string ServerAddress { get; set; }

        public ushort ServerPort { get; set; }

        public string FolderScan { get; set; }

        public string ComPort { get; set; }

        public bool Start { get; set; }

        public Guid EquipmentID { get; set; }

        public ushort? HardwareInterfacePort { get; set; }

        public ushort? DataPort { get; set; }

        public ushort NetworkDiscoveryPort { get; set; }

        public ushort StatusPort { get; set; }

        public ushort? UploadPort { get; set; }

        public string UploadPath { get; set; }

        public bool HelpDisplayed { get; set; }

        public bool DisplayResponse { get; set; }

        public string DatabaseServer { get; set; }

        public string Database { get; set; }

        public string ThirdPartyInsert { get; set; }

        public string ThirdPartySelect { get; set; }

        public string NIC { get; set; }

        public int RTUReadTimeout { get; set; }

    }
}
