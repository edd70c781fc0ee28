using System;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// Connection state update for one device.
    /// </summary>
    [Serializable]
    public class DeviceState : DeviceID
    {
        /// <summary>
        /// Enumaration connniection state
        /// </summary>
        public enum ConnectionState
        {
            Connected,
            Disconnected,
            Unusable
        }

        #region Properties

        /// <summary>
        /// Get or set the connection state
        /// </summary>
        public ConnectionState State { get; set; }

        #endregion
    }
}
