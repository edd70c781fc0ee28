/*
 * Builds a DeviceStatus from a connection's device data plus the counts and battery flag gathered
 * during a download. Temperature and humidity are stored in hundredths, so a Temperaturex100 of
 * 2345 becomes 23.45. DeviceInfo must not be null.
 */
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class StatusHelper
    {
        internal static DeviceStatus CreateStatus(StateParams pars,int[] counts,bool batteryFailure)
        {
            DeviceStatus status = new DeviceStatus();
            status.ID = pars.Identifier;
            status.Counts = counts;
            status.LastResultTime = pars.DeviceInfo.LastResultDateTimeProcessed;
            status.CountAlarm = pars.DeviceInfo.CountAlarm;
            status.WaterAlarm = pars.DeviceInfo.WaterAlarm;
            status.TemperatureAlarm = pars.DeviceInfo.TemperatureAlarm;
            status.Temperature = ((double)pars.DeviceInfo.Temperaturex100) / 100.0;
            status.RH = ((double)pars.DeviceInfo.RHx100) / 100.0;
            status.BatteryFailure = batteryFailure;

            return status;
        }
    }
}
