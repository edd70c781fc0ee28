/*
 * Pairs a device's status record with the progress percentage last broadcast for it.
 */
namespace Lorrator.StatusProcessor.Control
{
    using Lorrator.StatusLibrary.DataEntities;

    internal class ControllerDeviceInformation
    {
        public DeviceInformation DeviceInformation { get; set; }
        public double? PreviousTransmitPercentageComplete { get; set; }
    }
}
