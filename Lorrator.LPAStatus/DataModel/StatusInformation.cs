/*
 * Pairs a device's reported information with an optional time of its last percentage update.
 */
using Lorrator.StatusLibrary.DataEntities;
using System;

namespace Lorrator.LPAStatus.DataModel
{
    internal class StatusInformation
    {
        public DeviceInformation DeviceInfo { get; set; }

        public DateTime? PercentageUpdateTime { get; set; }
    }
}
